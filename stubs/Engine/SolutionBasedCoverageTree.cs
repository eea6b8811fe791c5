// Stand-in for the coverage engine's solution-based coverage tree contract (JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree).
namespace JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree
{
  public class SolutionFolderNode
  {
    public string ParentId { get; set; }
    public string Id { get; set; }
    public string Name { get; set; }
  }

  public class ProjectNode
  {
    public string ParentId { get; set; }
    public string Id { get; set; }
    public string Name { get; set; }
    public string AssemblyName { get; set; }
    public string OutputFilePath { get; set; }
  }

  public class SolutionNodeChangedEventArgs<TNode>
  {
    public SolutionNodeChangedEventArgs(string id, TNode node)
    {
      Id = id;
      Node = node;
    }

    public string Id { get; }
    public TNode Node { get; }
  }
}
