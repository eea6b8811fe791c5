/*
 * Describes the solution tree for the coverage tree. Traversal walks the tree through two visitor
 * callbacks, one for solution folder nodes and one for project nodes. Change signals carry node
 * event args, while removal signals carry only a string.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree;

namespace JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface
{
  public interface ISolutionStructureProvider
  {
    void TraverseSolutionTree(
      Action<SolutionFolderNode> visitSolutionFolderNode, Action<ProjectNode> visitProjectNode);

    ISignal<SolutionNodeChangedEventArgs<SolutionFolderNode>> SolutionFolderNodeChanged { get; }
    ISignal<SolutionNodeChangedEventArgs<ProjectNode>> ProjectNodeChanged { get; }
    
    ISignal<string> SolutionFolderNodeRemoved { get; }
    ISignal<string> ProjectNodeRemoved { get; }
  }
}
