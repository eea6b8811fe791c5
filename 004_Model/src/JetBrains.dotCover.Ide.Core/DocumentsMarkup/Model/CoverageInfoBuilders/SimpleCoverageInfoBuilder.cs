/*
 * Builds a coverage details collection for one document asynchronously. BuildCoverageInfoAsync
 * must be called under the shell's reentrancy guard. It pulls the statements coverage provider
 * from the snapshot container and queries it for the document's path on the fair thread pool under
 * the given lifetime. It then wraps the resulting method coverage in a
 * SimpleCoverageDetailsCollection on the shell task scheduler. Faults from the query are logged by
 * a separate continuation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Util.Threading;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders
{
  [SolutionComponent]
  internal class SimpleCoverageInfoBuilder : IDocumentStatementsCoverageInfoBuilder
  {
    private readonly ILogger myLogger;
    private readonly IShellLocks myShellLocks;

    public SimpleCoverageInfoBuilder(ILogger logger, IShellLocks shellLocks)
    {
      myLogger = logger;
      myShellLocks = shellLocks;
    }

    public virtual Task<IStatementsCoverageDetailsCollection> BuildCoverageInfoAsync(Lifetime lifetime,
      FileSystemPath documentFilePath, ILightContainer coverageSnapshotContainer)
    {
      myShellLocks.ReentrancyGuard.AssertGuarded();

      var statementsCoverageProvider = coverageSnapshotContainer.GetComponent<IDocumentStatementsCoverageProvider>();

      var getMethodsCoverageTask = GetDocumentMethodsCoverageAsync(lifetime, documentFilePath, statementsCoverageProvider);
      // The returned continuation runs only on successful completion, so a faulted or canceled
      // query yields a canceled task for the caller. The exception itself surfaces only through
      // this logging continuation.
      getMethodsCoverageTask.ContinueWith(t => myLogger.LogAggregatedException(t.Exception),
        TaskContinuationOptions.OnlyOnFaulted);
      return getMethodsCoverageTask.ContinueWith(
        getTask => (IStatementsCoverageDetailsCollection)new SimpleCoverageDetailsCollection(getTask.Result),
        CancellationToken.None,
        TaskContinuationOptions.OnlyOnRanToCompletion,
        myShellLocks.Tasks.Scheduler);
    }

    private Task<IEnumerable<MethodCoverageInfo>> GetDocumentMethodsCoverageAsync(Lifetime lifetime, FileSystemPath documentFilePath,
      IDocumentStatementsCoverageProvider coverageProvider)
    {
      var synchronizedContainerLifetime = new SynchronizedLifetime(lifetime,
        SynchronizedLifetime.TerminationThreadAffinity.DifferentThread);
      return myShellLocks.Tasks.StartNew(lifetime, Scheduling.FairThreadPool, () =>
      {
        var methodsCoverageInfo = synchronizedContainerLifetime.ExecuteIfNotTerminated(() => 
            coverageProvider.GetStatementsCoverage(documentFilePath.FullPath));
        // A null from the provider call is turned into OperationCanceledException, so the
        // completion-only continuation never builds a collection from it.
        if (methodsCoverageInfo == null)
          throw new OperationCanceledException();
        return methodsCoverageInfo;
      });
    }
  }
}
