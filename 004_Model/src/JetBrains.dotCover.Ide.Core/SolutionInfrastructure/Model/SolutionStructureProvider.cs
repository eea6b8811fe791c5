/*
 * Reports a solution's tree of solution folders and user-view projects to listeners, both on
 * demand and as changes happen. TraverseSolutionTree walks it depth-first from the top-level
 * projects under a read lock and passes a node for each folder or project to the matching
 * callback. For incremental updates, the constructor subscribes to the change manager, and a
 * nested visitor turns project-model deltas for this solution into "changed" or "removed" signals.
 * Those events are keyed by the item's old persistent id. All four signals and the subscription
 * are bound to the lifetime passed to the constructor.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.changes;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Properties.CSharp;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model
{
  [SolutionComponent]
  public class SolutionStructureProvider : ISolutionStructureProvider
  {
    private readonly ISolution mySolution;
    private readonly IShellLocks myShellLocks;

    public SolutionStructureProvider
    (
      [NotNull] Lifetime lifetime,
      [NotNull] ISolution solution,
      [NotNull] IShellLocks shellLocks,
      [NotNull] ChangeManager changeManager
    )
    {
      // lifetime and changeManager are rejected when null here; shellLocks is checked as it is
      // assigned below.
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if(changeManager == null) throw new ArgumentNullException("changeManager");

      mySolution = solution;
      myShellLocks = shellLocks ?? throw new ArgumentNullException("shellLocks");

      // The signals are created before the change subscription below, so the visitor always has
      // them to fire.
      SolutionFolderNodeChanged = 
        new Signal<SolutionNodeChangedEventArgs<SolutionFolderNode>>(lifetime, 
          "SolutionStructureProvider.SolutionFolderNodeChanged");
      
      ProjectNodeChanged = 
        new Signal<SolutionNodeChangedEventArgs<ProjectNode>>(lifetime, 
          "SolutionStructureProvider.ProjectNodeChanged");
      
      SolutionFolderNodeRemoved = new Signal<string>(lifetime, 
          "SolutionStructureProvider.SolutionFolderNodeRemoved");
      
      ProjectNodeRemoved = 
        new Signal<string>(lifetime, 
          "SolutionStructureProvider.ProjectNodeRemoved");

      // A change batch is visited only when it holds a ProjectModelChange for this solution; other
      // batches are ignored.
      changeManager.Changed2.Advise(lifetime, args =>
      {
        ProjectModelChange change;
        if ((change = args.ChangeMap.GetChange<ProjectModelChange>(solution)) != null)
          change.Accept(new ProjectModelChangeVisitor(this));
      });
    }

    public void TraverseSolutionTree(Action<SolutionFolderNode> visitSolutionFolderNode, Action<ProjectNode> visitProjectNode)
    {
      // The read lock is held for the whole walk, so every callback also runs under it.
      using (myShellLocks.UsingReadLock())
        foreach (var project in mySolution.GetTopLevelProjects())
          VisitProjectRec(project, visitSolutionFolderNode, visitProjectNode);
    }

    public ISignal<SolutionNodeChangedEventArgs<SolutionFolderNode>> SolutionFolderNodeChanged { get; }
    public ISignal<SolutionNodeChangedEventArgs<ProjectNode>> ProjectNodeChanged { get; }
    public ISignal<string> SolutionFolderNodeRemoved { get; }
    public ISignal<string> ProjectNodeRemoved { get; }


    /// <summary>
    /// The walk is pre-order, so a parent folder is reported before its children. An item that is
    /// neither a user-view project nor a solution folder is not reported, but its sub-projects are
    /// still visited.
    /// </summary>
    private static void VisitProjectRec(IProject project, Action<SolutionFolderNode> visitSolutionFolderNode, Action<ProjectNode> visitProjectNode)
    {
      // An item that passes the user-view check is reported as a project even if it would also
      // pass the folder check.
      if (IsProjectFromUserView(project))
        visitProjectNode(CreateProjectNode(project));
      else if (IsSolutionFolder(project))
        visitSolutionFolderNode(CreateSolutionFolderNode(project));

      foreach (var subProject in project.GetSubItems().OfType<IProject>())
        VisitProjectRec(subProject, visitSolutionFolderNode, visitProjectNode);
    }

    private static string GetProjectParentId(IProject project)
    {
      // This is null for items that have no parent folder, such as top-level projects.
      return project.ParentFolder?.GetPersistentID();
    }

    private static bool IsProjectFromUserView(IProject project)
    {
      return project.IsProjectFromUserView();
    }

    private static ProjectNode CreateProjectNode(IProject project)
    {
      // The assembly name and output path are both taken for the project's current target
      // framework.
      var targetFrameworkId = project.GetCurrentTargetFrameworkId();

      return new ProjectNode
      {
        ParentId = GetProjectParentId(project),
        Id = project.GetPersistentID(),
        Name = project.Name,
        AssemblyName = project.GetOutputAssemblyName(targetFrameworkId),
        OutputFilePath = project.GetOutputFilePath(targetFrameworkId).FullPath
      };
    }
    
    private static bool IsSolutionFolder(IProject project)
    {
      return project.ProjectProperties.ProjectKind == ProjectKind.SOLUTION_FOLDER;
    }

    private static SolutionFolderNode CreateSolutionFolderNode(IProject project)
    {
      return new SolutionFolderNode
      {
        ParentId = GetProjectParentId(project),
        Id = project.GetPersistentID(),
        Name = project.Name
      };
    }

    private class ProjectModelChangeVisitor : RecursiveProjectModelChangeDeltaVisitor
    {
      private readonly SolutionStructureProvider mySolutionStructureProvider;

      public ProjectModelChangeVisitor(SolutionStructureProvider solutionStructureProvider)
      {
        mySolutionStructureProvider = solutionStructureProvider;
      }

      /// <summary>
      /// Only deltas whose item is an IProject fire signals, and the same user-view-then-folder
      /// precedence as the traversal applies. Removal fires only the old persistent id. Add,
      /// move-in and property changes fire the old id together with a node rebuilt from the
      /// project's current state.
      /// </summary>
      public override void VisitItemDelta(ProjectItemChange change)
      {
        IProject project;
        if ((project = change.ProjectItem as IProject) != null)
        {
          if (change.IsRemoved)
          {
            if (IsProjectFromUserView(project))
              mySolutionStructureProvider.ProjectNodeRemoved.Fire(change.OldPersistentId);
            else if (IsSolutionFolder(project))
              mySolutionStructureProvider.SolutionFolderNodeRemoved.Fire(change.OldPersistentId);
          }
          else if (change.IsMovedIn || change.IsAdded || change.IsPropertiesChanged) 
          {
            if (IsProjectFromUserView(project))
              mySolutionStructureProvider.ProjectNodeChanged.Fire(
                new SolutionNodeChangedEventArgs<ProjectNode>(change.OldPersistentId, CreateProjectNode(project)));
                
            else if (IsSolutionFolder(project))
              mySolutionStructureProvider.SolutionFolderNodeChanged.Fire(
                new SolutionNodeChangedEventArgs<SolutionFolderNode>(change.OldPersistentId, CreateSolutionFolderNode(project)));
          }
        }

        // Calling the base method keeps the recursion going into nested item deltas, such as
        // projects inside a changed folder.
        base.VisitItemDelta(change);
      }

      /// <summary>
      /// These empty overrides replace the base handling for assembly, assembly-file, SDK-reference
      /// and project-reference deltas, so none of them reaches the signals.
      /// </summary>
      public override void VisitAssemblyDelta(AssemblyChange assemblyChange)
      {
      }

      public override void VisitAssemblyFileDelta(AssemblyFileChange change)
      {
      }
      public override void VisitSdkReferenceDelta(ProjectSdkReferenceChange projectSdkReferenceChange)
      {
      }

      public override void VisitProjectReferenceDelta(ProjectReferenceChange change)
      {
      }
    }

  }
}
