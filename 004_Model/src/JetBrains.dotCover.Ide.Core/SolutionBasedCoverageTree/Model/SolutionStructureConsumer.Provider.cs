/*
 * Connects a SolutionStructureConsumer to a structure provider for a given lifetime.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;

namespace JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model
{
    internal partial class SolutionStructureConsumer
    {
        public void SetSolutionStructureProvider(Lifetime lifetime, ISolutionStructureProvider solutionStructureProvider)
        {
            // Builds the whole node set first, then listens for folder and project changes until
            // the lifetime ends.
            CreateAllSolutionNodes(solutionStructureProvider);
            solutionStructureProvider.SolutionFolderNodeChanged.Advise(lifetime, onSolutionFolderNodeChanged);
            solutionStructureProvider.ProjectNodeChanged.Advise(lifetime, onProjectNodeChanged);
        }
    }
}
