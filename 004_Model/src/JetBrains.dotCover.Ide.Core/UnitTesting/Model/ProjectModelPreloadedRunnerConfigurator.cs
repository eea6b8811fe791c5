/*
 * Tells the preloaded runner pool which runner executables the solution's test projects need and
 * signals when that may have changed. Once initial test exploration finishes, changes to platform
 * settings, added or removed test elements, and project additions, removals, property or target
 * framework changes each fire ReconfigurationRequired. CreateConfigurations picks projects that
 * have test elements and an out-of-process run strategy supporting preloading. For each .NET
 * Framework target of those projects, it resolves the runner executable and returns one
 * configuration per distinct executable.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.changes;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.Metadata.Access;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.ReSharper.UnitTestFramework.Initialization;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  public class ProjectModelPreloadedRunnerConfigurator : IPreloadedRunnerConfigurator
  {
#region Dependencies

    [NotNull] private readonly ISolution mySolution;
    [NotNull] private readonly IUnitTestingSettings myUnitTestingSettings;
    [NotNull] private readonly IUnitTestElementRepository myUnitTestElementRepository;
    [NotNull] private readonly ITaskRunner myTaskRunner;
    [NotNull] private readonly ILogger myLogger;

    [NotNull] private readonly IHostProvider myCoverageHostProvider;

#endregion

    public ProjectModelPreloadedRunnerConfigurator(
      Lifetime lifetime,
      ISolution solution,
      ChangeManager changeManager,
      IUnitTestingSettings unitTestingSettings,
      [NotNull] IUnitTestElementManager unitTestElementManager,
      [NotNull] IUnitTestElementRepository unitTestElementRepository,
      [NotNull] IInitialExplorationTask initialExplorationTask,
      [NotNull] ITaskRunner taskRunner,
      [NotNull] UnitTestHost unitTestHost,
      [NotNull] IThreading threading,
      [NotNull] ILogger logger)
    {
      mySolution = solution;
      myUnitTestingSettings = unitTestingSettings;
      myUnitTestElementRepository = unitTestElementRepository;
      myTaskRunner = taskRunner;
      myLogger = logger;

      // Run strategies are requested for this coverage host, so only projects it can run out of
      // process with preloading are counted.
      myCoverageHostProvider = unitTestHost.GetProvider(CoverageHostProviderConstants.ProviderId);

      ReconfigurationRequired = new SimpleSignal(lifetime, "ProjectModelPreloadedRunnerConfigurator.ReconfigurationRequired");
      // Nothing is signalled or subscribed until initial exploration completes, so test elements
      // exist before the first configuration list is built.
      initialExplorationTask.Task.ContinueWith(t =>
      {
        // The solution may have closed while exploration was running.
        if (lifetime.IsTerminated)
          return;

        ReconfigurationRequired.Fire();

        unitTestingSettings.Session.PlatformVersion.Change.Advise_NoAcknowledgement(lifetime, () => ReconfigurationRequired.Fire());
        unitTestingSettings.Session.PlatformType.Change.Advise_NoAcknowledgement(lifetime, () => ReconfigurationRequired.Fire());
        unitTestElementManager.UnitTestElementsCreated.FlowInto(lifetime, ReconfigurationRequired);
        unitTestElementManager.UnitTestElementsRemoved.FlowInto(lifetime, ReconfigurationRequired);

        changeManager.Changed2.Advise(lifetime, (ChangeEventArgs args) =>
        {
          var change = args.ChangeMap.GetChange<ProjectModelChange>(solution);
          // Opening and closing the whole solution is skipped; only edits to an open solution
          // count.
          if (change == null || change.IsOpeningSolution || change.IsClosingSolution)
            return;

          var reconfigurationRequired = false;
          change.VisitDeltasRecursively(delta =>
          {
            // Only project-level deltas matter, since they can change which runner executables are
            // needed.
            if (delta.ProjectModelElement is IProject)
              if (delta.IsAdded || delta.IsRemoved || delta.IsPropertiesChanged || delta.IsTargetFrameworkChanged)
                reconfigurationRequired = true;
          });

          if (reconfigurationRequired)
          {
            ReconfigurationRequired.Fire();
          }
        });
      }, threading.Tasks.GuardedMainThreadScheduler);

      ReconfigurationRequired.LogFirings(lifetime, logger);
    }

    /// <summary>
    /// Builds under a read lock, because the project model and test element repository are read
    /// while they may change elsewhere.
    /// </summary>
    public IEnumerable<PreloadedCoverageTaskRunnerConfiguration> CreateConfigurations()
    {
      var executablePaths = new JetHashSet<FileSystemPath>();
      var topLevelPlatformType = myUnitTestingSettings.Session.PlatformType.Value;

      using (ReadLockCookie.Create())
      {
        var projects = new List<IProject>();
        foreach (var project in mySolution.GetAllProjects())
        {
          // Projects without any test element need no runner.
          var unitTestElement = myUnitTestElementRepository.GetBy(project).FirstOrDefault();
          if (unitTestElement == null)
          {
            continue;
          }

          if (!project.IsValid())
          {
            continue;
          }

          var strategy = unitTestElement.GetRunStrategy(myCoverageHostProvider);
          // Only out-of-process strategies that report preloading support are counted; all other
          // projects are skipped.
          if (!(strategy is IOutOfProcessUnitTestRunStrategy ps) || !ps.SupportsPreloading())
          {
            continue;
          }

          projects.Add(project);
        }

        // No suitable projects yields an empty list, which makes the pool kill all its runners.
        if (projects.Count == 0)
          return EmptyList<PreloadedCoverageTaskRunnerConfiguration>.Instance;

        var targetPlatformCalculator = new SimpleTargetPlatformCalculator();
        foreach (var project in projects)
        {
          var netFxIds = new List<TargetFrameworkId>();

          using (ReadLockCookie.Create())
          {
            if (project.IsValid())
            {
              // Only .NET Framework targets are used; a project with only other targets adds no
              // executable.
              netFxIds.AddRange(project.TargetFrameworkIds.Where(id => id.IsNetFramework));
            }
            else
            {
              continue;
            }
          }

          foreach (var netFxId in netFxIds)
          {
            var platformVersion = PlatformVersionCalculator.GetPlatformVersion(myUnitTestingSettings, project, netFxId);
            var targetPlatform = TargetPlatformCalculator.GetTargetPlatform(topLevelPlatformType, project, netFxId, targetPlatformCalculator);

            // The set removes duplicates: two projects both resolving to the same executable, for
            // example two x86 net472 projects, give one path and so one runner.
            executablePaths.Add(myTaskRunner.GetExecutablePath(platformVersion, targetPlatform));
          }
        }
      }

      myLogger.Verbose("Runners will be used: {0}", executablePaths.Select((FileSystemPath path) => path.Name).AggregateString("; "));

      // Each configuration holds only the path; configurations with equal paths compare as equal,
      // which is how the pool matches them.
      return executablePaths.Select((FileSystemPath path) => new PreloadedCoverageTaskRunnerConfiguration { RunnerPath = path });
    }

    /// <summary>
    /// Contributes no settings to configurations built from a path alone.
    /// </summary>
    public void AdjustConfiguration(PreloadedCoverageTaskRunnerConfiguration configuration)
    {
    }

    public ISimpleSignal ReconfigurationRequired { get; }

    class SimpleTargetPlatformCalculator : ITargetPlatformCalculator
    {
      /// <summary>
      /// Derives the platform from the project's output file; an invalid project gives an empty
      /// path, which is then passed on to GetTargetPlatform.
      /// </summary>
      public TargetPlatform GetTargetPlatform(IProject project, TargetFrameworkId targetFrameworkId)
      {
        FileSystemPath path;
        using (ReadLockCookie.Create())
        {
          path = project.IsValid() ? project.GetOutputFilePath(targetFrameworkId) : FileSystemPath.Empty;
        }
        return path.GetTargetPlatform(false);
      }
    }
  }
}
