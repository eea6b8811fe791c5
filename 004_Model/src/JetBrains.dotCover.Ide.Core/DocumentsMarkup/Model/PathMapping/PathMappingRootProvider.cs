/*
 * Computes a common source root for the open solution and pushes it to registered consumers. While
 * the snapshot file mapping setting is on for an open solution, a background task gathers the full
 * paths of compile-action files. It runs HitBasedRootFinder over them and publishes the result.
 * When the setting turns off or the solution closes, the root is reset to null. The consumer list
 * and the current root are guarded by the same lock, and new consumers get the current root on
 * registration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.PathMapping;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.PathMapping
{
  [ShellComponent]
  internal class PathMappingRootProvider
  {
    private readonly IShellLocks myShellLocks;
    /// <summary>
    /// Also serves as the lock object for itself and for myPathMappingRoot.
    /// </summary>
    private readonly ICollection<IPathMappingRootConsumer> myPathMappingRootConsumers;

    private string myPathMappingRoot;

    public PathMappingRootProvider([NotNull] ILogger logger,
      [NotNull] Lifetime lifetime,
      [NotNull] ISolutionStateTracker solutionStateTracker,
      [NotNull] ISettingsStore settingsStore,
      [NotNull] IShellLocks shellLocks)
    {
      if (logger == null) throw new ArgumentNullException("logger");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (solutionStateTracker == null) throw new ArgumentNullException("solutionStateTracker");
      if (settingsStore == null) throw new ArgumentNullException("settingsStore");
      if (shellLocks == null) throw new ArgumentNullException("shellLocks");

      myShellLocks = shellLocks;
      myPathMappingRootConsumers = new List<IPathMappingRootConsumer>();

      var mappingEnabled = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide)
        .GetValueProperty(lifetime, (GeneralSettingsKey key) => key.EnableSnapshotFilesMapping);
      solutionStateTracker.AfterSolutionOpened.Advise(lifetime, solution =>
      {
        // Each time the setting becomes true within the solution's lifetime, a fresh mapping
        // lifetime starts a new root search, and its end resets the root.
        mappingEnabled.WhenTrue(solution.GetLifetime(), mappingLifetime =>
        {
          mappingLifetime.AddAction(() => SetPathMappingRoot(null));
          var rootTask = shellLocks.Tasks.StartNew(mappingLifetime, Scheduling.FairThreadPool, () =>
          {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            IEnumerable<string> result = GetAllSourcesInSolution(solution);
            string foundRoot = HitBasedRootFinder.FindRoot(result);
            // The elapsed time covers both collecting the files and finding the root.
            logger.Info("Found solution root: {0} for {1} ms", foundRoot, stopwatch.ElapsedMilliseconds);
            return foundRoot;
          });
          rootTask.ContinueWith(t => logger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
          rootTask.ContinueWith(t =>
          {
            // Results arriving after the mapping lifetime has been terminated are dropped.
            // SetPathMappingRoot takes the same lock again, which Monitor allows on the same
            // thread.
            lock (myPathMappingRootConsumers)
              if (!mappingLifetime.IsTerminated)
                SetPathMappingRoot(t.Result);
          }, TaskContinuationOptions.OnlyOnRanToCompletion);
        });
      });
    }

    private IEnumerable<string> GetAllSourcesInSolution(ISolution solution)
    {
      using (myShellLocks.UsingReadLock())
      {
        if (!solution.IsValid())
          return EmptyArray<string>.Instance;

        // ToArray runs the query while the read lock is still held; a lazy sequence would
        // enumerate the project model after the lock is released.
        return solution.GetTopLevelProjects()
          .SelectMany(project => project.GetAllProjectFiles())
          .Where(file => file.Properties.GetBuildActions().Any(pair => pair.Second.IsCompile()))
          .Select(file => file.Location.FullPath)
          .ToArray();
      }
    }

    public void RegisterPathMappingRootConsumer(Lifetime lifetime, IPathMappingRootConsumer consumer)
    {
      lifetime.AddBracket(
        () =>
        {
          lock (myPathMappingRootConsumers)
          {
            myPathMappingRootConsumers.Add(consumer);
          }
        },
        () =>
        {
          lock (myPathMappingRootConsumers)
          {
            myPathMappingRootConsumers.Remove(consumer);
          }
        });
      // A root published between adding the consumer and this push reaches the consumer twice, so
      // consumers can see repeated calls with the same value.
      lock (myPathMappingRootConsumers)
      {
        if (myPathMappingRoot != null)
          consumer.SetPathMappingRoot(myPathMappingRoot);
      }
    }

    private void SetPathMappingRoot(string pathMappingRoot)
    {
      lock (myPathMappingRootConsumers)
      {
        myPathMappingRoot = pathMappingRoot;
        foreach (var consumer in myPathMappingRootConsumers)
          consumer.SetPathMappingRoot(pathMappingRoot);
      }
    }
  }
}
