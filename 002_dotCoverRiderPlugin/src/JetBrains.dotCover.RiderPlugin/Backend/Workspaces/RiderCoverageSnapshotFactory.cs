/*
 * Exposes one coverage snapshot to the Rider frontend by building its RD model and wiring it to
 * components resolved from the snapshot's light container. Frontend requests for the tree root,
 * for whether a node has children and for a node's children are answered by tasks on the main
 * guarded scheduler, which read the structure and details providers under a synchronized lifetime.
 * Workspace signals are relayed as tree events, navigation requests go to the navigation service,
 * and the highlighting flag is bound to the snapshot's highlighting state. Every subscription and
 * binding lasts as long as the snapshot lifetime passed in.
 */
using System;
using System.Linq;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.CoverageTree.Model.Interface;
using JetBrains.dotCover.Shared.CoverageTree;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace.Contract.CoverageAnalysis;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.ReSharper.Host.Features.Icons;
using JetBrains.ReSharper.Host.Features.Services;
using JetBrains.UI.Icons;
using JetBrains.Util.Threading;
using JetBrains.Platform.RdFramework;
using JetBrains.Platform.RdFramework.Tasks;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface;

namespace JetBrains.dotCover.RiderPlugin.Backend.Workspaces
{
  [SolutionComponent]
  internal class RiderCoverageSnapshotFactory
  {
    private readonly ICoverageNodeIconProvider myCoverageNodeIconProvider;
    private readonly IconHost myIconHost;
    private readonly IShellLocks myShellLocks;

    public RiderCoverageSnapshotFactory(ICoverageNodeIconProvider coverageNodeIconProvider,
                                        IconHost iconHost, IShellLocks shellLocks)
    {
      myCoverageNodeIconProvider = coverageNodeIconProvider;
      myIconHost = iconHost;
      myShellLocks = shellLocks;
    }

    public RdDotCoverSnapshot CreateRiderSnapshot(Lifetime snapshotLifetime, ILightContainer snapshotContainer)
    {
      var riderSnapshot = new RdDotCoverSnapshot();

      BindRiderCoverageTreeToContainer(snapshotLifetime, riderSnapshot.CoverageTree, snapshotContainer);
      BindRiderConfigurationToContainer(snapshotLifetime, riderSnapshot.Configuration, snapshotContainer);

      return riderSnapshot;
    }

    private void BindRiderCoverageTreeToContainer(Lifetime lifetime,
      RdDotCoverCoverageTreeViewModel riderCoverageTree, ILightContainer snapshotContainer)
    {
      var coverageTreeStructureProvider = snapshotContainer.GetComponent<ICoverageTreeStructureProvider>();
      var coverageDetailsProvider = snapshotContainer.GetComponent<ICoverageDetailsProvider>();
      var coverageTreeSignalsProvider = snapshotContainer.GetComponent<ICoverageTreeSignalsProvider>();
      var workspaceSignalReceiver = snapshotContainer.GetComponent<IWorkspaceSignalReceiver>();
      var coverageTreeNavigationService = snapshotContainer.GetComponent<ICoverageTreeNavigationService>();

      // Wraps the snapshot lifetime so each provider read below either runs before termination or
      // is skipped, rather than running against a container that is being torn down.
      var synchronizedContainerLifetime = new SynchronizedLifetime(lifetime);

      riderCoverageTree.GetRoot.Set((lt, _) =>
        myShellLocks.Tasks.StartNew(lt, Scheduling.MainGuard, () =>
        {
          var rootNode = synchronizedContainerLifetime.ExecuteIfNotTerminated(() =>
            {
              var rootInfo = coverageTreeStructureProvider.GetRootNodeInfo();
              var rootCoverageDetails = coverageDetailsProvider.GetRootDetails();
              return CreateRiderCoverageNode(rootInfo, rootCoverageDetails);
            });

          // A skipped read yields no node, so the request ends as canceled instead of returning an
          // empty root.
          return rootNode ?? throw new OperationCanceledException();
        }));

      riderCoverageTree.HasChildren.Set((lt, nodeId) =>
        myShellLocks.Tasks.StartNew(lt, Scheduling.MainGuard, () =>
          synchronizedContainerLifetime.ExecuteIfNotTerminated(() =>
          {
            // Node ids travel to the frontend as plain ints taken from Id.Value and are wrapped
            // back into CoverageNodeId on each request.
            var coverageNodeId = new CoverageNodeId(nodeId);
            var info = coverageTreeStructureProvider.GetNodeInfo(coverageNodeId);
            return info.HasChildren;
          })));

      riderCoverageTree.GetChildren.Set((lt, nodeId) =>
        myShellLocks.Tasks.StartNew(lt, Scheduling.MainGuard, () =>
        {
          var childCoverageNodes = synchronizedContainerLifetime.ExecuteIfNotTerminated(() =>
          {
            var coverageNodeId = new CoverageNodeId(nodeId);
            // Both lists are materialized so details can be read by index: child i's info is
            // paired with details[i], e.g. the third child takes childCoverageDetails[2], which
            // relies on both providers listing the children in the same order.
            var childInfos = coverageTreeStructureProvider.GetChildInfos(coverageNodeId).ToList();
            var childCoverageDetails = coverageDetailsProvider.GetChildDetails(coverageNodeId).ToList();
            return childInfos.Select((childNodeInfo, i) =>
              CreateRiderCoverageNode(childNodeInfo, childCoverageDetails[i])).ToList();
          });

          return childCoverageNodes ?? throw new OperationCanceledException();
        }));

      // Both signals carry no data; the frontend is only told, with RdVoid as the payload, that
      // the tree structure or the per-node figures changed.
      coverageTreeSignalsProvider.GetStructureChangedSignalId().Advise(lifetime, workspaceSignalReceiver,
        () => riderCoverageTree.TreeStructureChanged.Fire(RdVoid.Instance));

      coverageTreeSignalsProvider.GetDetailsChangedSignalId().Advise(lifetime, workspaceSignalReceiver,
        () => riderCoverageTree.TreeDataChanged.Fire(RdVoid.Instance));

      riderCoverageTree.Navigate.Advise(lifetime, (int nodeId) =>
        {
          var coverageNodeId = new CoverageNodeId(nodeId);
          // Any popup shown while locating the node is anchored at the centre of Rider's main
          // window; the returned task is not awaited, so the handler returns at once.
          var popupContextSource =
            new PopupWindowContextSource(lt => RiderMainWindowCenteredPopupWindowContextStub.Instance);

          coverageTreeNavigationService.TryLocateCoverageNodeInCodeAsync(coverageNodeId, popupContextSource);
        });
    }

    /// <summary>
    /// The uncovered count sent to the frontend is derived as total minus covered, e.g. 40 total
    /// statements with 30 covered gives 10; the icon is chosen from the node kind and modifier and
    /// converted by IconHost into a form the model can carry.
    /// </summary>
    private RdDotCoverCoverageNode CreateRiderCoverageNode(NodeInfo coverageNodeInfo,
      CoverageDetails coverageDetails)
    {
      var fullPresentableName = coverageNodeInfo.FullPresentableName;
      var iconId = myCoverageNodeIconProvider.GetIcon(coverageNodeInfo.Kind, coverageNodeInfo.Modifier);
      var icon = myIconHost.Transform(iconId);
      return new RdDotCoverCoverageNode(coverageNodeInfo.Id.Value, fullPresentableName, icon,
        coverageDetails.CoveragePercent, coverageDetails.TotalStatements,
        coverageDetails.TotalStatements - coverageDetails.CoveredStatements);
    }

    private void BindRiderConfigurationToContainer(Lifetime lifetime,
      RdDotCoverSnapshotConfigurationViewModel riderConfiguration, ILightContainer snapshotContainer)
    {
      // The binder links the highlighting state in the snapshot container with the model property
      // for the snapshot lifetime; the two names serve only as identifiers for the binder and the
      // binding.
      var binder = new RdFreeThreadedBinder(lifetime, myShellLocks, nameof(RiderCoverageSnapshotFactory) + ".ConfigurationBinder");
      var highlightingState = snapshotContainer.GetComponent<ISnapshotHighlightingState>();

      binder.Bind(highlightingState.HighlightingEnabled, riderConfiguration.HighlightingEnabled,
        nameof(RiderCoverageSnapshotFactory) + "." + nameof(riderConfiguration.HighlightingEnabled));
    }
  }
}
