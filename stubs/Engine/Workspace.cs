// Stand-in for the coverage engine's workspaces (JetBrains.dotCover.Workspace, Core.Workspaces, Contract.WorkspaceCore):
// in-process local workspaces with their context and registry, and the cumulative snapshot that a workspace opens with a
// container of the snapshot's client components.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IdeShell;
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;
using JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree;
using JetBrains.dotCover.Workspace.Contract.WorkspaceCore;
using JetBrains.Util;

namespace JetBrains.dotCover.Shared.LightContainer
{
  public interface ILightContainer
  {
    T GetComponent<T>();
  }
}

namespace JetBrains.dotCover.Shared.TypedContext
{
  public static class TypedContextExtensions
  {
    public static bool HasValue<T>(this IWorkspaceContext context) => context.Values.OfType<T>().Any();
  }
}

namespace JetBrains.dotCover.Shared.Logging
{
  public static class LoggingExtensions
  {
    public static void LogAggregatedException(this ILogger logger, AggregateException exception, bool unused = false)
    {
      foreach (var inner in exception?.Flatten().InnerExceptions ?? Enumerable.Empty<Exception>()) logger.Error(inner);
    }
  }
}

namespace JetBrains.dotCover.Workspace
{
  public interface IWorkspace : ILightContainer
  {
    bool HasCommunicationIssues();
    IProperty<ILightContainer> SnapshotContainer { get; }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class SnapshotClientModelComponentAttribute : Attribute { }
}

namespace JetBrains.dotCover.Workspace.Contract.Infrastructure
{
  public class ProgressId { }

  public static class NullProgressId
  {
    public static readonly ProgressId Instance = new ProgressId();
  }
}

namespace JetBrains.dotCover.Workspace.Contract.WorkspaceCore
{
  public enum SnapshotPersistenceMode
  {
    KeepInMemory,
    KeepOnDisk,
  }

  public interface IWorkspaceSnapshotManager
  {
    void SetSnapshotPersistenceMode(SnapshotPersistenceMode mode);
    Task OpenOrCreateCumulativeSnapshotAsync(string path, ProgressId progress);
  }
}

namespace JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree
{
  public interface ISolutionBasedCoverageTreeConfigurator
  {
    void BeginUpdateSolutionStructure();
    void EndUpdateSolutionStructure();
    void CreateOrUpdateSolutionFolderNode(string id, SolutionFolderNode node);
    void CreateOrUpdateProjectNode(string id, ProjectNode node);
  }

  /// <summary>The solution's folders and projects that the snapshot's coverage tree is grouped by.</summary>
  public class SolutionBasedCoverageTreeConfigurator : ISolutionBasedCoverageTreeConfigurator
  {
    private bool myUpdating;

    public Dictionary<string, SolutionFolderNode> Folders { get; } = new Dictionary<string, SolutionFolderNode>();
    public Dictionary<string, ProjectNode> Projects { get; } = new Dictionary<string, ProjectNode>();

    public void BeginUpdateSolutionStructure() => myUpdating = true;

    public void EndUpdateSolutionStructure()
    {
      myUpdating = false;
      Log.Write("coverage tree", "solution structure: " + Folders.Count + " folders, " + Projects.Count + " projects");
    }

    public void CreateOrUpdateSolutionFolderNode(string id, SolutionFolderNode node)
    {
      Folders[id] = node;
      if (!myUpdating) Log.Write("coverage tree", "folder " + node.Name);
    }

    public void CreateOrUpdateProjectNode(string id, ProjectNode node)
    {
      Projects[id] = node;
      if (!myUpdating) Log.Write("coverage tree", "project " + node.Name + " (" + node.AssemblyName + ")");
    }
  }
}

namespace JetBrains.dotCover.Core.Workspaces.Model.Interface
{
  public interface IWorkspaceContext
  {
    IReadOnlyList<object> Values { get; }
  }

  public interface IWorkspaceFactory<TWorkspace> where TWorkspace : class, IWorkspace
  {
    bool CreateWorkspace(IEnumerable<object> context, out LifetimeDefinition lifetimeDefinition, out TWorkspace workspace);
  }

  public interface ILocalWorkspace : IWorkspace { }

  public interface ILocalWorkspaceFactory : IWorkspaceFactory<ILocalWorkspace> { }

  public interface IWorkspacesRegistry
  {
    IReadonlyCollectionEvents<IWorkspace> Workspaces { get; }
  }

  [ShellComponent]
  public class WorkspacesRegistry : IWorkspacesRegistry
  {
    private readonly CollectionEvents<IWorkspace> myWorkspaces;
    public WorkspacesRegistry(Lifetime lifetime) { myWorkspaces = new CollectionEvents<IWorkspace>(lifetime, "WorkspacesRegistry.Workspaces"); }
    public IReadonlyCollectionEvents<IWorkspace> Workspaces => myWorkspaces;
    internal void Add(Lifetime lifetime, IWorkspace workspace) => myWorkspaces.Add(lifetime, workspace);
  }

  /// <summary>Creates workspaces in this process, each with its own components.</summary>
  [ShellComponent]
  public class LocalWorkspaceFactory : ILocalWorkspaceFactory
  {
    private readonly Lifetime myLifetime;
    private readonly Shell myShell;
    private readonly WorkspacesRegistry myRegistry;

    public LocalWorkspaceFactory(Lifetime lifetime, Shell shell, WorkspacesRegistry registry)
    {
      myLifetime = lifetime;
      myShell = shell;
      myRegistry = registry;
    }

    public bool CreateWorkspace(IEnumerable<object> context, out LifetimeDefinition lifetimeDefinition, out ILocalWorkspace workspace)
    {
      lifetimeDefinition = Lifetimes.Define(myLifetime);
      workspace = new LocalWorkspace(myShell, lifetimeDefinition.Lifetime, context.ToList());
      myRegistry.Add(lifetimeDefinition.Lifetime, workspace);
      Log.Write("workspace", "local workspace created");
      lifetimeDefinition.Lifetime.AddAction(() => Log.Write("workspace", "local workspace closed"));
      return true;
    }
  }

  internal class LocalWorkspace : ILocalWorkspace, IWorkspaceContext
  {
    private readonly ComponentContainer myComponents;

    public LocalWorkspace(Shell shell, Lifetime lifetime, IReadOnlyList<object> context)
    {
      Values = context;
      SnapshotContainer = new Property<ILightContainer>(lifetime, "Workspace.SnapshotContainer");
      myComponents = new ComponentContainer(shell.Components, lifetime, new Type[0], this,
        new WorkspaceSnapshotManager(shell, lifetime, this));
    }

    public IReadOnlyList<object> Values { get; }
    public IProperty<ILightContainer> SnapshotContainer { get; }
    public ComponentContainer Components => myComponents;
    public bool HasCommunicationIssues() => false;
    public T GetComponent<T>() => myComponents.GetComponent<T>();
  }

  /// <summary>Opens the cumulative snapshot file (creating it when missing) and starts the snapshot's client components.</summary>
  internal class WorkspaceSnapshotManager : IWorkspaceSnapshotManager
  {
    private readonly Shell myShell;
    private readonly Lifetime myLifetime;
    private readonly LocalWorkspace myWorkspace;

    public WorkspaceSnapshotManager(Shell shell, Lifetime lifetime, LocalWorkspace workspace)
    {
      myShell = shell;
      myLifetime = lifetime;
      myWorkspace = workspace;
    }

    public SnapshotPersistenceMode PersistenceMode { get; private set; }

    public void SetSnapshotPersistenceMode(SnapshotPersistenceMode mode) => PersistenceMode = mode;

    public Task OpenOrCreateCumulativeSnapshotAsync(string path, ProgressId progress)
    {
      var tasks = myShell.Components.GetComponent<IShellLocks>().Tasks;
      return tasks.Factory.StartNew(() =>
      {
        if (!File.Exists(path)) File.WriteAllText(path, "<Snapshot />");
        Log.Write("workspace", "cumulative snapshot opened: " + Path.GetFileName(path));
      }).ContinueWith(_ =>
      {
        var definition = Lifetimes.Define(myLifetime);
        var container = new ComponentContainer(myWorkspace.Components, definition.Lifetime,
          ComponentContainer.SelectTypes(myShell.Assemblies, typeof(SnapshotClientModelComponentAttribute)), new SolutionBasedCoverageTreeConfigurator());
        container.CreateAll();
        myWorkspace.SnapshotContainer.SetValue(definition.Lifetime, container);
      }, tasks.GuardedMainThreadScheduler);
    }
  }
}
