/*
 * Copies the solution's folder and project structure into the coverage-tree configurator. The
 * constructor registers this instance with the consumers registry for its lifetime, and
 * SolutionStructureProviderRegistrar then passes each registered consumer the solution's structure
 * provider. A full rebuild walks the whole solution tree inside one Begin/End update bracket. The
 * change handlers instead forward a single folder or project node, keyed by its id, without a
 * bracket.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree;
using System;

namespace JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model
{
    [SnapshotClientModelComponent]
    internal partial class SolutionStructureConsumer : ISolutionStructureConsumer
    {
        private readonly ISolutionBasedCoverageTreeConfigurator mySolutionBasedCoverageTreeConfigurator;

        public SolutionStructureConsumer([NotNull] Lifetime lifetime, 
            [NotNull] ISolutionBasedCoverageTreeConfigurator solutionBasedCoverageTreeConfigurator, 
            [NotNull] ISolutionStructureConsumersRegistry solutionStructureConsumersRegistry)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            mySolutionBasedCoverageTreeConfigurator = solutionBasedCoverageTreeConfigurator ?? throw new ArgumentNullException(nameof(solutionBasedCoverageTreeConfigurator));
            // The registration is removed when this lifetime ends, so the consumer stops receiving
            // providers.
            solutionStructureConsumersRegistry.RegisterConsumer(lifetime, this);
        }

        void CreateAllSolutionNodes(ISolutionStructureProvider solutionStructureProvider)
        {
            mySolutionBasedCoverageTreeConfigurator.BeginUpdateSolutionStructure();
            try
            {
                // The first callback receives solution folder nodes and the second receives
                // project nodes. Each node is passed together with its Id as the key.
                solutionStructureProvider.TraverseSolutionTree(
                    // 1 parameter = SolutionFolderNode 
                    node =>
                        {
                            mySolutionBasedCoverageTreeConfigurator.CreateOrUpdateSolutionFolderNode(node.Id, node);
                        },
                    // 2 parameter = ProjectNode
                    node =>
                        {
                            mySolutionBasedCoverageTreeConfigurator.CreateOrUpdateProjectNode(node.Id, node);
                        });
            }
            finally
            {
                // Runs in finally so the update bracket is always closed, even if the traversal or
                // a node callback throws.
                mySolutionBasedCoverageTreeConfigurator.EndUpdateSolutionStructure();
            }
        }

        void onSolutionFolderNodeChanged(SolutionNodeChangedEventArgs<SolutionFolderNode> args)
        {
            mySolutionBasedCoverageTreeConfigurator.CreateOrUpdateSolutionFolderNode(args.Id, args.Node);
        }

        void onProjectNodeChanged(SolutionNodeChangedEventArgs<ProjectNode> args)
        {
            mySolutionBasedCoverageTreeConfigurator.CreateOrUpdateProjectNode(args.Id, args.Node);
        }
    }
}
