/*
 * Marks unit tests outdated when the PSI reports edits to members whose names match them. Changed
 * member names are gathered per project file in a shared map, and a grouping event calls
 * OnPsiChangesDetected once the 200 ms window passes. That handler takes the collected batch and,
 * on a free-threaded task, marks each matching test and its descendants outdated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.dotCover.DataAccess.Sessions.Interchange;
using JetBrains.dotCover.Workspace.Contract;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection
{
  [SolutionComponent]
  public class PsiTestMethodBodyChangeDetector
  {
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly ILogger myLogger;
    [NotNull] private readonly IUnitTestElementRepository myRepository;
    private readonly IUnitTestResultManager myResultManager;
    private readonly IThreading myThreading;

    /// <summary>
    /// Pending changed member names, keyed by project file. A fresh map replaces it each time a
    /// batch is taken.
    /// </summary>
    private OneToSetMap<IProjectFile, string> myUnprocessedChangedMethodNames;

    public PsiTestMethodBodyChangeDetector(
      [NotNull] Lifetime lifetime,
      [NotNull] ILogger logger,
      [NotNull] IPsiChangesNotifier notifier,
      [NotNull] IUnitTestElementRepository repository,
      [NotNull] IUnitTestResultManager resultManager,
      [NotNull] IThreading threading)
    {
      myLifetime = lifetime;
      myLogger = logger;
      myRepository = repository;
      myResultManager = resultManager;
      myThreading = threading;

      myUnprocessedChangedMethodNames = new OneToSetMap<IProjectFile, string>();
      var groupingPsiChangeDetectedEvent = threading.CreateGroupingEvent(
        lifetime, "PsiTestMethodBodyChangeDetector.PsiChangeDetected",
        TimeSpan.FromMilliseconds(200), OnPsiChangesDetected);
      notifier.Advice(lifetime, change =>
      {
        // The event fires only when AddRange returns true, so a change that adds nothing new
        // schedules no extra batch.
        if (myUnprocessedChangedMethodNames.AddRange(
          change.ProjectFile, change.ChangedCodeInfo.Select(_ => _.TypeMemberName)))
          groupingPsiChangeDetectedEvent.FireIncomingDontProlongate();
      });
    }

    private void OnPsiChangesDetected()
    {
      // Swapping in an empty map sends changes that arrive during processing to the next batch,
      // not the one being iterated.
      var changedMethodNames = myUnprocessedChangedMethodNames;
      myUnprocessedChangedMethodNames = new OneToSetMap<IProjectFile, string>();
      myThreading.Tasks.StartNew(myLifetime, Scheduling.FreeThreaded, () => {
        foreach (var f in changedMethodNames.Keys)
        {
          var projectFileMethodNames = changedMethodNames[f];
          var unitTestElements = myRepository.GetBy(f);
          // Matching is by short name only. A changed member "Foo" in file f hits any test element
          // of f whose ShortName is "Foo".
          var affectedUnitTestElements =
            unitTestElements.Where(e => projectFileMethodNames.Contains(e.ShortName)).ToList();
          foreach (var affectedUnitTestElement in affectedUnitTestElements)
          {
            myLogger.Trace("Test {0} outdated", affectedUnitTestElement.ShortName);
            // The depth-first walk over Children marks the matched element and its whole subtree
            // outdated.
            affectedUnitTestElement.Dfs(e => e.Children, e => myResultManager.MarkOutdated(e));
          }
        }
      });
    }
  }
}
