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
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.dotCover.Workspace.Contract.WorkspaceCore;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.Util;
using System.Xml.Linq;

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
      // a cancelled operation is no error
      foreach (var inner in exception?.Flatten().InnerExceptions ?? Enumerable.Empty<Exception>())
        if (!(inner is OperationCanceledException)) logger.Error(inner);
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

  public interface IWorkspaceProgressTracker
  {
    ProgressId CreateProgressId(out Action removeProgress);
    ProgressId CreateProgressId(Lifetime lifetime, Application.Progress.IProgressIndicator progress);
  }

  /// <summary>A workspace's id, as the front end names it.</summary>
  public class WorkspaceId
  {
    private readonly int myValue;
    public WorkspaceId(int value) { myValue = value; }
    public override string ToString() => "workspace" + myValue;
  }

}

namespace JetBrains.dotCover.Workspace.Contract.UnitTesting
{
  /// <summary>The tests whose covered code changed in the assemblies built since their coverage was recorded.</summary>
  public interface IOutdatedTestsProvider
  {
    Task<IEnumerable<UnitTestSessionTestId>> GetOutdatedTestsAsync();
  }

  public class UnitTestSessionTestId
  {
    public UnitTestSessionTestId(string sessionId, UnitTestPersistentElementId elementId)
    {
      SessionId = sessionId;
      ElementId = elementId;
    }

    public string SessionId { get; }
    public UnitTestPersistentElementId ElementId { get; }
    public UnitTestPersistentElementId PersistentElementId => ElementId;
    public override bool Equals(object obj) => obj is UnitTestSessionTestId other && other.SessionId == SessionId && Equals(other.ElementId, ElementId);
    public override int GetHashCode() => SessionId.GetHashCode() * 31 + ElementId.GetHashCode();
  }

  public interface IUnitTestSessionsManager
  {
    Task ProcessSnapshotsAsync(ProgressId progress, IList<string> snapshotFiles, string sessionId,
      IReadOnlyDictionary<string, IReadOnlyCollection<UnitTestPersistentElementId>> groupNamesToElementIds);
    Task WaitForAnalysisFinishedAsync(string sessionId);
  }

  public interface ICumulativeSnapshotUpdater
  {
    Task AddDataFromAssembliesAsync(ProgressId progress, IList<string> assemblies, CoverageFilterSet filters, AttributeFilterSet attributeFilters, bool removeUnmatchedModules);
    Task RemoveInvalidSessionsDataAsync(ProgressId progress, IList<string> validSessionIds);
    Task RemoveElementsDataAsync(ProgressId progress, string sessionId, IReadOnlyCollection<UnitTestPersistentElementId> elementIds);
    Task RemoveSessionDataAsync(ProgressId progress, string sessionId);
    Task ClearAsync(ProgressId progress);
    Task WhenIdle();
  }

  /// <summary>Which tests the coverage tree counts: all, a session's, or some tests of a session.</summary>
  public interface IUnitTestsCoverageTreeConfigurator
  {
    Task SetTotalGroupAsActiveAsync();
    Task SetUnitTestSessionTotalGroupAsActiveAsync(string sessionId);
    Task SetActiveElementsAsync(string sessionId, IEnumerable<UnitTestPersistentElementId> elementIds);
  }

  public interface ITestCoverageDataStatusChecker
  {
    bool CoverageDataIsUpToDate(UnitTestSessionTestId testId);
    WorkspaceSignalId GetCoverageDataChangedSignalId();
  }
}

namespace JetBrains.dotCover.Workspace.Contract.CoverageTree
{
  public class CoverageNodeId
  {
    public CoverageNodeId(int value) { Value = value; }
    public int Value { get; }
    public override bool Equals(object obj) => obj is CoverageNodeId other && other.Value == Value;
    public override int GetHashCode() => Value;
    public override string ToString() => "#" + Value;
  }

  public class CoverageTreeNode
  {
    public CoverageTreeNode(string path, string name, Shared.CoverageTree.CoverageNodeKind kind)
    {
      Path = path;
      Name = name;
      Kind = kind;
    }

    public CoverageNodeId Id { get; set; }
    public string Path { get; }
    public string Name { get; }
    public Shared.CoverageTree.CoverageNodeKind Kind { get; }
    public Shared.CoverageTree.CoverageNodeModifier Modifier { get; set; }
    public int Covered { get; set; }
    public int Total { get; set; }
    public List<CoverageTreeNode> Children { get; } = new List<CoverageTreeNode>();
  }

  public class NodeInfo
  {
    public NodeInfo(CoverageTreeNode node)
    {
      Id = node.Id;
      FullPresentableName = node.Name;
      Kind = node.Kind;
      HasChildren = node.Children.Count > 0;
      Modifier = node.Modifier;
    }

    public CoverageNodeId Id { get; }
    public string FullPresentableName { get; }
    public Shared.CoverageTree.CoverageNodeKind Kind { get; }
    public Shared.CoverageTree.CoverageNodeModifier Modifier { get; }
    public bool HasChildren { get; }
  }

  public interface ICoverageTreeStructureProvider
  {
    NodeInfo GetRootNodeInfo();
    NodeInfo GetNodeInfo(CoverageNodeId id);
    IEnumerable<NodeInfo> GetChildInfos(CoverageNodeId id);
  }

  public interface ICoverageTreeSignalsProvider
  {
    WorkspaceSignalId GetStructureChangedSignalId();
    WorkspaceSignalId GetDetailsChangedSignalId();
  }
}

namespace JetBrains.dotCover.Workspace.Contract.CoverageAnalysis
{
  public class CoverageDetails
  {
    public CoverageDetails(int coveredStatements, int totalStatements)
    {
      CoveredStatements = coveredStatements;
      TotalStatements = totalStatements;
    }

    public int CoveredStatements { get; }
    public int TotalStatements { get; }
    public int CoveragePercent => TotalStatements == 0 ? 0 : CoveredStatements * 100 / TotalStatements;
  }

  public interface ICoverageDetailsProvider
  {
    CoverageDetails GetRootDetails();
    IEnumerable<CoverageDetails> GetChildDetails(CoverageTree.CoverageNodeId id);
  }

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

  public interface IWorkspaceSignalReceiver { }

  /// <summary>A workspace signal: the IDE receives it on the main thread.</summary>
  public class WorkspaceSignalId
  {
    private readonly ISimpleSignal mySignal;
    public WorkspaceSignalId(ISimpleSignal signal) { mySignal = signal; }

    public void Advise(Lifetime lifetime, IWorkspaceSignalReceiver receiver, Action handler) =>
      mySignal.Advise(lifetime, () => IdeShell.Idle.Post(() =>
      {
        if (!lifetime.IsTerminated) handler();
      }));
  }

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
    private int myLastId;

    /// <summary>The next workspace's number: they count from 1 again once none is open.</summary>
    internal int TakeId() => myLastId = myWorkspaces.Any() ? myLastId + 1 : 1;
  }

  /// <summary>Creates workspaces in this process, each with its own components.</summary>
  [ShellComponent]
  public class LocalWorkspaceFactory : ILocalWorkspaceFactory
  {
    private readonly Lifetime myLifetime;
    private readonly Shell myShell;
    private readonly WorkspacesRegistry myRegistry;
    private readonly JetBrains.dotCover.Core.Workspaces.Model.External.IWorkspaceHostProcessParameters myHostParameters;
    private readonly Interface.External.Satellite.IAdjustableWorkspaceInitializationTimeoutProvider myTimeouts;

    public LocalWorkspaceFactory(Lifetime lifetime, Shell shell, WorkspacesRegistry registry, JetBrains.dotCover.Core.Workspaces.Model.External.IWorkspaceHostProcessParameters hostParameters,
      Interface.External.Satellite.IAdjustableWorkspaceInitializationTimeoutProvider timeouts)
    {
      myLifetime = lifetime;
      myShell = shell;
      myRegistry = registry;
      myHostParameters = hostParameters;
      myTimeouts = timeouts;
    }

    /// <summary>Starts the workspace host (here: in this process) with its parameters, and tells the timeout provider how long it took.</summary>
    public bool CreateWorkspace(IEnumerable<object> context, out LifetimeDefinition lifetimeDefinition, out ILocalWorkspace workspace)
    {
      // In this stub, the timeout is only written to the log and never waited on. dotCover waits
      // at most this long for its workspace host process to start.
      var timeout = myTimeouts.GetTimeout();
      var started = System.Diagnostics.Stopwatch.StartNew();
      lifetimeDefinition = Lifetimes.Define(myLifetime);
      workspace = new LocalWorkspace(myShell, lifetimeDefinition.Lifetime, context.ToList(), new WorkspaceId(myRegistry.TakeId()));
      myRegistry.Add(lifetimeDefinition.Lifetime, workspace);
      var period = (int) started.ElapsedMilliseconds;
      Log.Write("workspace", "host started (debug mode " + (myHostParameters.DebugModeEnabled ? "on" : "off") + ", log level " +
        (myHostParameters.LogLevel?.ToString() ?? "none") + ", timeout " + timeout + " ms), initialized in " + period + " ms");
      myTimeouts.AdjustOnWorkspaceInitialized(period);
      Log.Write("workspace", "local workspace created");
      lifetimeDefinition.Lifetime.AddAction(() => Log.Write("workspace", "local workspace closed"));
      return true;
    }
  }

  internal class LocalWorkspace : ILocalWorkspace, IWorkspaceContext
  {
    private readonly ComponentContainer myComponents;

    public LocalWorkspace(Shell shell, Lifetime lifetime, IReadOnlyList<object> context, WorkspaceId id)
    {
      Values = context;
      SnapshotContainer = new Property<ILightContainer>(lifetime, "Workspace.SnapshotContainer");
      myComponents = new ComponentContainer(shell.Components, lifetime, new Type[0], this,
        new WorkspaceSnapshotManager(shell, lifetime, this), id);
    }

    public IReadOnlyList<object> Values { get; }
    public IProperty<ILightContainer> SnapshotContainer { get; }
    public ComponentContainer Components => myComponents;
    /// <summary>
    /// Always false in this stub, because the workspace lives in the IDE's own process. dotCover's
    /// workspace uses this to report a lost connection to its separate host process.
    /// </summary>
    public bool HasCommunicationIssues() => false;
    public T GetComponent<T>() => myComponents.GetComponent<T>();
  }

  /// <summary>The cumulative snapshot: the statements of the solution's modules and, per session and test, the statements
  /// that the test executed; kept in the snapshot file after each change.</summary>
  internal class CumulativeSnapshot
  {
    public CumulativeSnapshot(string path)
    {
      Path = path;
      if (!File.Exists(path) || new FileInfo(path).Length == 0) return;
      var root = XDocument.Load(path).Root;
      foreach (var module in root.Elements("Module"))
      {
        Modules[(string) module.Attribute("Name")] = module.Elements("Statement").Select(StatementRecord.Read).ToList();
        if (module.Attribute("Built") != null) Built[(string) module.Attribute("Name")] = (DateTime) module.Attribute("Built");
      }
      foreach (var file in root.Elements("File")) Checksums[(string) file.Attribute("Path")] = (string) file.Attribute("Md5");
      foreach (var test in root.Elements("Test"))
        Tests[new UnitTestSessionTestId((string) test.Attribute("Session"), UnitTestPersistentElementId.Parse((string) test.Attribute("Id")))] =
          new HashSet<string>(test.Elements("Hit").Select(hit => (string) hit.Attribute("Key")));
    }

    public string Path { get; }
    public Dictionary<string, List<StatementRecord>> Modules { get; } = new Dictionary<string, List<StatementRecord>>();
    /// <summary>The write time of each module's assembly when its statements were last read from it.</summary>
    public Dictionary<string, DateTime> Built { get; } = new Dictionary<string, DateTime>();
    public Dictionary<UnitTestSessionTestId, HashSet<string>> Tests { get; } = new Dictionary<UnitTestSessionTestId, HashSet<string>>();

    /// <summary>The tests that covered a method whose code changed in a rebuilt module, until they are covered again.</summary>
    public HashSet<UnitTestSessionTestId> Outdated { get; } = new HashSet<UnitTestSessionTestId>();

    /// <summary>Replaces a module's statements with those of its new build: the hits on a method whose code is the same follow it
    /// to its new place; the tests that covered a method that changed or is gone are outdated, and keep its hits by statement
    /// index as its coverage before the build.</summary>
    public void Replace(string module, List<StatementRecord> statements)
    {
      if (Modules.TryGetValue(module, out var old))
      {
        var added = statements.ToLookup(statement => statement.MethodKey);
        var moved = new Dictionary<string, string>();
        var changed = new Dictionary<string, string>();
        foreach (var method in old.GroupBy(statement => statement.MethodKey))
        {
          var now = added[method.Key].ToList();
          if (now.Select(statement => statement.Text).SequenceEqual(method.Select(statement => statement.Text)))
            for (var i = 0; i < now.Count; i++) moved[method.ElementAt(i).Key] = now[i].Key;
          else
            for (var i = 0; i < method.Count(); i++) changed[method.ElementAt(i).Key] = StatementRecord.PreviousHit(method.ElementAt(i).MethodPath, i);
        }
        foreach (var test in Tests)
        {
          if (test.Value.Overlaps(changed.Keys)) Outdated.Add(test.Key);
          var hits = test.Value.Select(hit => moved.TryGetValue(hit, out var key) || changed.TryGetValue(hit, out key) ? key : hit).ToList();
          test.Value.Clear();
          test.Value.UnionWith(hits);
        }
      }
      Modules[module] = statements;
      RecordChecksums(statements);
    }

    /// <summary>Each source file's MD5 checksum when its statements were read (as a PDB records it at build time).</summary>
    public Dictionary<string, string> Checksums { get; } = new Dictionary<string, string>();

    public void RecordChecksums(IEnumerable<StatementRecord> statements)
    {
      foreach (var file in statements.Select(statement => statement.File).Distinct().Where(File.Exists))
        using (var md5 = System.Security.Cryptography.MD5.Create())
          Checksums[file] = string.Concat(md5.ComputeHash(File.ReadAllBytes(file)).Select(value => value.ToString("x2")));
    }

    public void Save() => new XDocument(new XElement("CumulativeSnapshot",
      Modules.Select(module => new XElement("Module", new XAttribute("Name", module.Key), Built.TryGetValue(module.Key, out var built) ? new XAttribute("Built", built) : null,
        module.Value.Select(statement => statement.Write()))),
      Checksums.Select(file => new XElement("File", new XAttribute("Path", file.Key), new XAttribute("Md5", file.Value))),
      Tests.Select(test => new XElement("Test", new XAttribute("Session", test.Key.SessionId), new XAttribute("Id", test.Key.ElementId.ToString()),
        test.Value.Select(key => new XElement("Hit", new XAttribute("Key", key))))))).Save(Path);
  }

  internal class StatementRecord
  {
    public string Module, Namespace, Type, Method, File, Range, Text;
    public Shared.CoverageTree.CoverageNodeModifier TypeModifier, MethodModifier;
    public string Key => Module + "|" + File + "|" + Range;
    public string MethodKey => Namespace + "." + Type + "." + Method;
    /// <summary>The path of its method's coverage tree node.</summary>
    public string MethodPath => Module + "/" + Namespace + "/" + Type + "/" + Method;
    /// <summary>The hit that a test keeps of a statement of a method that changed since it ran, by the statement's index.</summary>
    public static string PreviousHit(string methodPath, int index) => methodPath + "#" + index;

    public static StatementRecord Read(XElement element) => new StatementRecord
    {
      Module = (string) element.Attribute("Module"), Namespace = (string) element.Attribute("Namespace"), Type = (string) element.Attribute("Type"),
      Method = (string) element.Attribute("Method"), File = (string) element.Attribute("File"), Range = (string) element.Attribute("Range"),
      Text = (string) element.Attribute("Text") ?? "",
      TypeModifier = (Shared.CoverageTree.CoverageNodeModifier) ((int?) element.Attribute("TypeModifier") ?? 0),
      MethodModifier = (Shared.CoverageTree.CoverageNodeModifier) ((int?) element.Attribute("MethodModifier") ?? 0),
    };

    public static StatementRecord Of(IdeShell.Execution.StatementInfo statement) => new StatementRecord
    {
      Module = statement.Unit.Module, Namespace = statement.Unit.Namespace, Type = statement.Unit.Type, Method = statement.Unit.Method, File = statement.File,
      Range = statement.StartLine + ":" + statement.StartColumn + "-" + statement.EndLine + ":" + statement.EndColumn, Text = statement.Text,
      TypeModifier = statement.Unit.TypeModifier, MethodModifier = statement.Unit.MethodModifier,
    };

    public XElement Write() => new XElement("Statement", new XAttribute("Module", Module), new XAttribute("Namespace", Namespace),
      new XAttribute("Type", Type), new XAttribute("Method", Method), new XAttribute("File", File), new XAttribute("Range", Range), new XAttribute("Text", Text),
      new XAttribute("TypeModifier", (int) TypeModifier), new XAttribute("MethodModifier", (int) MethodModifier));
  }

  /// <summary>The workspace's side of coverage: it opens the cumulative snapshot and keeps it up to date with the solution's
  /// assemblies and the snapshots of cover runs.</summary>
  internal class WorkspaceSnapshotManager : IWorkspaceSnapshotManager, IUnitTestSessionsManager, ICumulativeSnapshotUpdater, IWorkspaceProgressTracker,
    IOutdatedTestsProvider
  {
    private readonly Shell myShell;
    private readonly Lifetime myLifetime;
    private readonly LocalWorkspace myWorkspace;
    private readonly SimpleSignal myChanged;
    private readonly TaskCompletionSource<CumulativeSnapshot> mySnapshot = new TaskCompletionSource<CumulativeSnapshot>();

    public WorkspaceSnapshotManager(Shell shell, Lifetime lifetime, LocalWorkspace workspace)
    {
      myShell = shell;
      myLifetime = lifetime;
      myWorkspace = workspace;
      myChanged = new SimpleSignal(lifetime, "CumulativeSnapshot.CoverageDataChanged");
    }

    public SnapshotPersistenceMode PersistenceMode { get; private set; }

    public void SetSnapshotPersistenceMode(SnapshotPersistenceMode mode) => PersistenceMode = mode;

    public Task OpenOrCreateCumulativeSnapshotAsync(string path, ProgressId progress)
    {
      var tasks = myShell.Components.GetComponent<IShellLocks>().Tasks;
      return tasks.Factory.StartNew(() =>
      {
        CumulativeSnapshot snapshot;
        try { snapshot = new CumulativeSnapshot(path); }
        catch (Exception e)
        {
          // the engine's operations on a snapshot that can't be read fail with its error
          mySnapshot.TrySetException(new InvalidOperationException("Cannot read the cumulative snapshot: " + e.Message));
          throw;
        }
        snapshot.Save();
        mySnapshot.TrySetResult(snapshot);
        Log.Write("workspace", "cumulative snapshot opened: " + System.IO.Path.GetFileName(path) + " (" + snapshot.Modules.Count + " modules, " + snapshot.Tests.Count + " tests)");
      }).ContinueWith(opened =>
      {
        if (opened.Exception != null) throw opened.Exception.InnerException;
        var definition = Lifetimes.Define(myLifetime);
        var configurator = new SolutionBasedCoverageTreeConfigurator();
        var coverage = new SnapshotCoverage(this, myChanged, configurator);
        var container = new ComponentContainer(myWorkspace.Components, definition.Lifetime,
          ComponentContainer.SelectTypes(myShell.Assemblies, typeof(SnapshotClientModelComponentAttribute)),
          configurator, coverage, new SnapshotDocumentsMarkup(this, coverage), new ContainerInitializer());
        container.CreateAll();
        myWorkspace.SnapshotContainer.SetValue(definition.Lifetime, container);
      }, tasks.GuardedMainThreadScheduler);
    }

    /// <summary>The open snapshot; an operation that comes before the snapshot is open waits for it, as the engine queues it.</summary>
    internal CumulativeSnapshot Snapshot
    {
      get
      {
        try
        {
          return mySnapshot.Task.Wait(TimeSpan.FromMinutes(1)) ? mySnapshot.Task.Result : throw new InvalidOperationException("No cumulative snapshot is open");
        }
        catch (AggregateException e)
        {
          throw e.InnerException;
        }
      }
    }

    private Task Change(string what, Action<CumulativeSnapshot> change, bool rangesChanged = false)
    {
      var snapshot = Snapshot;
      lock (snapshot)
      {
        change(snapshot);
        snapshot.Save();
      }
      Log.Write("workspace", what);
      myChanged.Fire();
      if (rangesChanged) RangesChanged.Fire();
      return Task.FromResult(true);
    }

    /// <summary>Fires when the statements' ranges of the sources were read again.</summary>
    internal SimpleSignal RangesChanged { get; } = new SimpleSignal(EternalLifetime.Instance, "CumulativeSnapshot.RangesChanged");

    /// <summary>Resolves when no operation is running (they run as they are asked here).</summary>
    public Task WhenIdle() => Task.FromResult(true);

    /// <summary>
    /// In this stub, both overloads give a bare ProgressId tied to nothing: removeProgress does
    /// nothing, and the lifetime and progress indicator are ignored, so no progress is shown.
    /// dotCover's tracker reports an operation's progress through them.
    /// </summary>
    public ProgressId CreateProgressId(out Action removeProgress)
    {
      removeProgress = () => { };
      return new ProgressId();
    }

    public ProgressId CreateProgressId(Lifetime lifetime, Application.Progress.IProgressIndicator progress) => new ProgressId();

    /// <summary>Drops all coverage data: the tests' and the modules'.</summary>
    public Task ClearAsync(ProgressId progress) => Change("coverage data dropped", snapshot =>
    {
      snapshot.Tests.Clear();
      snapshot.Modules.Clear();
    });

    public Task ProcessSnapshotsAsync(ProgressId progress, IList<string> snapshotFiles, string sessionId,
      IReadOnlyDictionary<string, IReadOnlyCollection<UnitTestPersistentElementId>> groupNamesToElementIds)
    {
      var documents = snapshotFiles.Select(XDocument.Load).ToList();
      return Change("coverage of " + documents.Sum(document => document.Root.Elements("Group").Count()) + " test(s) stored", snapshot =>
      {
        foreach (var root in documents.Select(document => document.Root))
        {
          var statements = root.Elements("Statement").ToDictionary(element => (string) element.Attribute("Index"), StatementRecord.Read);
          foreach (var module in statements.Values.GroupBy(statement => statement.Module).Where(module => !snapshot.Modules.ContainsKey(module.Key)))
          {
            snapshot.Modules[module.Key] = module.ToList();
            snapshot.RecordChecksums(module);
          }
          foreach (var group in root.Elements("Group"))
          {
            var name = (string) group.Attribute("Name");
            var ids = groupNamesToElementIds.TryGetValue(name, out var mapped) ? mapped : new[] { UnitTestPersistentElementId.Parse(name) }.Where(id => id != null).ToList();
            var hits = ((string) group.Attribute("Hits")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(index => statements[index].Key);
            foreach (var id in ids)
            {
              snapshot.Tests[new UnitTestSessionTestId(sessionId, id)] = new HashSet<string>(hits);
              snapshot.Outdated.Remove(new UnitTestSessionTestId(sessionId, id));
            }
          }
        }
      });
    }

    public Task<IEnumerable<UnitTestSessionTestId>> GetOutdatedTestsAsync()
    {
      var snapshot = Snapshot;
      lock (snapshot) return Task.FromResult<IEnumerable<UnitTestSessionTestId>>(snapshot.Outdated.ToList());
    }

    /// <summary>
    /// In this stub, this only waits, through Snapshot, for the snapshot to be open, because each
    /// change is applied in full before Change returns. dotCover's manager waits here for a
    /// session's analysis to finish.
    /// </summary>
    public Task WaitForAnalysisFinishedAsync(string sessionId) => Task.FromResult(Snapshot);

    public Task AddDataFromAssembliesAsync(ProgressId progress, IList<string> assemblies, CoverageFilterSet filters, AttributeFilterSet attributeFilters, bool removeUnmatchedModules)
    {
      var configuration = new Core.ProfilerLauncher.Model.CoverageConfiguration();
      configuration.SetFilters(filters);
      configuration.SetAttributeFilters(attributeFilters);
      var projects = myShell.Solution?.Projects ?? new List<Project>();
      var built = new Dictionary<Project, DateTime>();
      foreach (var path in assemblies)
      {
        var project = projects.FirstOrDefault(candidate => candidate.TargetFrameworkIds.Any(framework => candidate.GetOutputFilePath(framework).FullPath == path));
        if (project != null && !built.ContainsKey(project)) built[project] = File.GetLastWriteTimeUtc(path);
      }
      // a module is read again only when its assembly was written anew since it was last read: a failed build writes none
      var modules = built.Keys.Where(project => !(Snapshot.Modules.ContainsKey(project.AssemblyName) && Snapshot.Built.TryGetValue(project.AssemblyName, out var time) && time == built[project]))
        .ToDictionary(project => project, project => IdeShell.Execution.Roslyn.Statements(project.ToSourceProject()).Where(statement => configuration.Admits(statement.Unit))
          .Select(StatementRecord.Of).ToList());
      return Change("modules: " + (modules.Count == 0 ? "none built" : string.Join(", ", modules.Keys.Select(project => project.AssemblyName))), snapshot =>
      {
        if (removeUnmatchedModules)
          foreach (var module in snapshot.Modules.Keys.Except(built.Keys.Select(project => project.AssemblyName)).ToList()) snapshot.Modules.Remove(module);
        foreach (var module in modules)
        {
          snapshot.Replace(module.Key.AssemblyName, module.Value);
          snapshot.Built[module.Key.AssemblyName] = built[module.Key];
        }
      }, rangesChanged: true);
    }

    public Task RemoveInvalidSessionsDataAsync(ProgressId progress, IList<string> validSessionIds) =>
      RemoveTests("data of sessions that are gone removed", test => !validSessionIds.Contains(test.SessionId));

    public Task RemoveElementsDataAsync(ProgressId progress, string sessionId, IReadOnlyCollection<UnitTestPersistentElementId> elementIds) =>
      RemoveTests("data of " + elementIds.Count + " test(s) removed", test => test.SessionId == sessionId && elementIds.Contains(test.ElementId));

    public Task RemoveSessionDataAsync(ProgressId progress, string sessionId) =>
      RemoveTests("data of a closed session removed", test => test.SessionId == sessionId);

    private Task RemoveTests(string what, Func<UnitTestSessionTestId, bool> remove)
    {
      if (!Snapshot.Tests.Keys.Any(remove)) return Task.FromResult(false);
      return Change(what, snapshot =>
      {
        foreach (var test in snapshot.Tests.Keys.Where(remove).ToList()) snapshot.Tests.Remove(test);
      });
    }
  }

  internal class ContainerInitializer : Shared.LightContainer.IContainerInitializer
  {
    public bool IsInitialized => true;
  }

  /// <summary>The open snapshot's coverage: which tests have data, and the coverage tree of its modules, grouped by the
  /// solution's folders and projects, counting the tests that the active group names.</summary>
  public class SnapshotCoverage : ITestCoverageDataStatusChecker, IWorkspaceSignalReceiver, JetBrains.dotCover.Workspace.Contract.SnapshotCore.ISnapshotLocationProvider,
    ICoverageFiltersFactory, ICoverageTreeStructureProvider, ICoverageTreeSignalsProvider, JetBrains.dotCover.Workspace.Contract.CoverageAnalysis.ICoverageDetailsProvider,
    IUnitTestsCoverageTreeConfigurator, JetBrains.dotCover.Workspace.Contract.SnapshotCore.ISnapshotSaver,
    JetBrains.dotCover.Workspace.Contract.SourceCodeMapping.ISourceCodeToCoverageTreeMapper,
    JetBrains.dotCover.Workspace.Contract.CoverageTreeReverseCoverage.ICoverageTreeReverseCoverageProvider
  {
    private readonly WorkspaceSnapshotManager myManager;
    private readonly ISimpleSignal myChanged;
    private readonly SimpleSignal myDetailsChanged;
    private readonly SolutionBasedCoverageTreeConfigurator mySolutionStructure;
    private readonly Dictionary<string, int> myIds = new Dictionary<string, int>();
    private Func<UnitTestSessionTestId, bool> myActiveTests = _ => true;

    internal SnapshotCoverage(WorkspaceSnapshotManager manager, ISimpleSignal changed, SolutionBasedCoverageTreeConfigurator solutionStructure)
    {
      myManager = manager;
      myChanged = changed;
      mySolutionStructure = solutionStructure;
      myDetailsChanged = new SimpleSignal(EternalLifetime.Instance, "SnapshotCoverage.DetailsChanged");
      changed.Advise(EternalLifetime.Instance, myDetailsChanged.Fire);
    }

    public bool CoverageDataIsUpToDate(UnitTestSessionTestId testId)
    {
      var snapshot = myManager.Snapshot;
      lock (snapshot) return snapshot.Tests.ContainsKey(testId);
    }

    public WorkspaceSignalId GetCoverageDataChangedSignalId() => new WorkspaceSignalId(myChanged);
    public WorkspaceSignalId GetStructureChangedSignalId() => new WorkspaceSignalId(myChanged);
    public WorkspaceSignalId GetDetailsChangedSignalId() => new WorkspaceSignalId(myDetailsChanged);

    public string GetSnapshotLocation() => myManager.Snapshot.Path;

    public Task SaveSnapshotAsync(string path, ProgressId progress)
    {
      var snapshot = myManager.Snapshot;
      lock (snapshot) File.Copy(snapshot.Path, path, true);
      Log.Write("workspace", "snapshot saved to " + System.IO.Path.GetFileName(path));
      return Task.FromResult(true);
    }

    public Task SetTotalGroupAsActiveAsync() => SetActive("all tests", _ => true);

    public Task SetUnitTestSessionTotalGroupAsActiveAsync(string sessionId) => SetActive("the tests of a session", test => test.SessionId == sessionId);

    public Task SetActiveElementsAsync(string sessionId, IEnumerable<UnitTestPersistentElementId> elementIds)
    {
      var ids = new HashSet<UnitTestPersistentElementId>(elementIds);
      return SetActive(ids.Count + " selected test(s)", test => test.SessionId == sessionId && ids.Contains(test.ElementId));
    }

    private Task SetActive(string what, Func<UnitTestSessionTestId, bool> tests)
    {
      myActiveTests = tests;
      Log.Write("coverage tree", "counting " + what);
      myDetailsChanged.Fire();
      return Task.FromResult(true);
    }

    /// <summary>A node of an assembly, namespace, type or method gives the exclude filter for its module, class and function masks.</summary>
    public bool CanCreateExcludeFilters(IEnumerable<CoverageNodeId> nodeIds) => nodeIds.Any() && nodeIds.All(id => ExcludeFilter(id) != null);

    public IEnumerable<CoverageFilter> CreateExcludeFilters(IEnumerable<CoverageNodeId> nodeIds) => nodeIds.Select(ExcludeFilter).Where(filter => filter != null).ToList();

    private CoverageFilter ExcludeFilter(CoverageNodeId id)
    {
      var parts = Find(GetTree(), id)?.Path.Split('/');
      if (parts == null || !myManager.Snapshot.Modules.ContainsKey(parts[0])) return null;
      var type = parts.Length < 3 ? null : (parts[1].Length == 0 ? "" : parts[1] + ".") + parts[2];
      switch (parts.Length)
      {
        case 1: return new CoverageFilter(parts[0], "*", "*", "*");
        case 2: return new CoverageFilter(parts[0], "*", parts[1].Length == 0 ? "*" : parts[1] + ".*", "*");
        case 3: return new CoverageFilter(parts[0], "*", type, "*");
        default: return new CoverageFilter(parts[0], "*", type, parts[3].Split('(')[0]);
      }
    }

    /// <summary>The id of a node by its path (its assembly, namespace, type and method names joined by '/').</summary>
    internal CoverageNodeId IdOf(string path)
    {
      lock (myIds)
      {
        if (!myIds.TryGetValue(path, out var id)) myIds[path] = id = myIds.Count;
        return new CoverageNodeId(id);
      }
    }

    /// <summary>The node of the code's method (or of its type, when it names no member); a nested function's statements are its method's.</summary>
    public CoverageNodeId TryFindCoverageNode(JetBrains.dotCover.Workspace.Contract.SourceCodeMapping.SourceCodeInfo info)
    {
      // the tree names a type with those that hold it joined by '.', without the arity of generic ones
      var type = System.Text.RegularExpressions.Regex.Replace(info.FullyQualifiedTypeName ?? "", "`[0-9]+", "").Replace('+', '.');
      var method = info.TypeMemberName == null ? null
        : (info.ExplicitlyImplementedInterfaceSignature == null ? "" : info.ExplicitlyImplementedInterfaceSignature + ".") + info.TypeMemberName + info.MethodSignature;
      var snapshot = myManager.Snapshot;
      lock (snapshot)
      {
        if (!snapshot.Modules.TryGetValue(info.AssemblyName ?? "", out var statements)) return null;
        var statement = statements.FirstOrDefault(candidate => (candidate.Namespace.Length == 0 ? "" : candidate.Namespace + ".") + candidate.Type == type &&
          (method == null || candidate.Method == method));
        return statement == null ? null : IdOf(method == null ? statement.Module + "/" + statement.Namespace + "/" + statement.Type : statement.MethodPath);
      }
    }

    /// <summary>The tests that executed a statement below the node.</summary>
    public IEnumerable<UnitTestSessionTestId> GetTestsCoveringNode(CoverageNodeId nodeId)
    {
      var path = Find(GetTree(), nodeId)?.Path + "/";
      var snapshot = myManager.Snapshot;
      lock (snapshot)
      {
        var statements = new HashSet<string>(snapshot.Modules.Values.SelectMany(module => module).Where(statement => (statement.MethodPath + "/").StartsWith(path, StringComparison.Ordinal))
          .Select(statement => statement.Key));
        return snapshot.Tests.Where(test => test.Value.Overlaps(statements)).Select(test => test.Key).ToList();
      }
    }

    private static CoverageTreeNode Find(CoverageTreeNode node, CoverageNodeId id) =>
      Equals(node.Id, id) ? node : node.Children.Select(child => Find(child, id)).FirstOrDefault(found => found != null);

    private CoverageTreeNode Node(CoverageNodeId id) => Find(GetTree(), id) ?? throw new ArgumentException("No coverage tree node " + id);

    public NodeInfo GetRootNodeInfo() => new NodeInfo(GetTree());
    public NodeInfo GetNodeInfo(CoverageNodeId id) => new NodeInfo(Node(id));
    public IEnumerable<NodeInfo> GetChildInfos(CoverageNodeId id) => Node(id).Children.Select(child => new NodeInfo(child)).ToList();
    public JetBrains.dotCover.Workspace.Contract.CoverageAnalysis.CoverageDetails GetRootDetails() => Details(GetTree());
    public IEnumerable<JetBrains.dotCover.Workspace.Contract.CoverageAnalysis.CoverageDetails> GetChildDetails(CoverageNodeId id) => Node(id).Children.Select(Details).ToList();
    private static JetBrains.dotCover.Workspace.Contract.CoverageAnalysis.CoverageDetails Details(CoverageTreeNode node) => new JetBrains.dotCover.Workspace.Contract.CoverageAnalysis.CoverageDetails(node.Covered, node.Total);

    /// <summary>The root, then solution folders and projects, assemblies, namespaces, types and methods, each with its statements covered by the active tests.</summary>
    public CoverageTreeNode GetTree()
    {
      var snapshot = myManager.Snapshot;
      lock (snapshot)
      {
        var covered = new HashSet<string>(snapshot.Tests.Where(test => myActiveTests(test.Key)).SelectMany(test => test.Value));
        CoverageTreeNode Statements(string path, string name, Shared.CoverageTree.CoverageNodeKind kind, List<StatementRecord> statements)
        {
          var node = new CoverageTreeNode(path, name, kind) { Total = statements.Count, Covered = statements.Count(statement => covered.Contains(statement.Key)) };
          node.Modifier = kind == Shared.CoverageTree.CoverageNodeKind.Type ? statements[0].TypeModifier
            : kind == Shared.CoverageTree.CoverageNodeKind.Method ? statements[0].MethodModifier : 0;
          Func<StatementRecord, string> childName = kind == Shared.CoverageTree.CoverageNodeKind.Assembly ? statement => statement.Namespace
            : kind == Shared.CoverageTree.CoverageNodeKind.Namespace ? statement => statement.Type
            : kind == Shared.CoverageTree.CoverageNodeKind.Type ? (Func<StatementRecord, string>) (statement => statement.Method) : null;
          if (childName != null)
            node.Children.AddRange(statements.GroupBy(childName).OrderBy(group => group.Key).Select(group =>
              Statements(path + "/" + group.Key, group.Key, kind + 1, group.ToList())));
          return node;
        }
        var assemblies = snapshot.Modules.OrderBy(module => module.Key).Select(module =>
          Statements(module.Key, module.Key, Shared.CoverageTree.CoverageNodeKind.Assembly, module.Value)).ToList();
        CoverageTreeNode Group(string path, string name, Shared.CoverageTree.CoverageNodeKind kind, IEnumerable<CoverageTreeNode> children)
        {
          var node = new CoverageTreeNode(path, name, kind);
          node.Children.AddRange(children.Where(child => child.Children.Count > 0 || child.Kind == Shared.CoverageTree.CoverageNodeKind.Assembly).OrderBy(child => child.Name));
          node.Total = node.Children.Sum(child => child.Total);
          node.Covered = node.Children.Sum(child => child.Covered);
          return node;
        }
        // the solution's folders and projects hold the assemblies that the projects build
        List<CoverageTreeNode> Under(string parentId) =>
          mySolutionStructure.Folders.Values.Where(folder => folder.ParentId == parentId)
            .Select(folder => Group(folder.Id, folder.Name, Shared.CoverageTree.SolutionBasedCoverageNodeKind.SolutionFolder, Under(folder.Id)))
            .Concat(mySolutionStructure.Projects.Values.Where(project => project.ParentId == parentId)
              .Select(project => Group(project.Id, project.Name, Shared.CoverageTree.SolutionBasedCoverageNodeKind.Project, assemblies.Where(assembly => assembly.Name == project.AssemblyName))))
            .Where(node => node.Children.Count > 0).ToList();
        var placed = new HashSet<string>(mySolutionStructure.Projects.Values.Select(project => project.AssemblyName));
        var root = Group("", "Total", Shared.CoverageTree.CoverageNodeKind.Root, Under(null).Concat(assemblies.Where(assembly => !placed.Contains(assembly.Name))));
        void Number(CoverageTreeNode node)
        {
          node.Id = IdOf(node.Path);
          node.Children.ForEach(Number);
        }
        Number(root);
        return root;
      }
    }
  }
}

namespace JetBrains.dotCover.Shared.Logging
{
  public static class LoggingUtils
  {
    public static void EmbedProfilerLogIntoMainLog(string logFile, Profiler.Profile.LogSource source) =>
      Log.Write("profiler", source + " log: " + System.IO.File.ReadAllText(logFile));
  }
}

namespace JetBrains.dotCover.Shared.Logging
{
  public enum LoggingLevel
  {
    Trace,
    Verbose,
    Info,
    Warn,
    Error,
  }

  public interface ILoggerProvider
  {
    LoggingLevel Level { get; }
  }

  [ShellComponent]
  public class LoggerProvider : ILoggerProvider
  {
    public LoggingLevel Level => LoggingLevel.Info;
  }
}

namespace JetBrains.dotCover.Core.Workspaces
{
  public interface IDotCoverExternalLocalWorkspaceZone : Application.BuildScript.Application.Zones.IZone { }
}

namespace JetBrains.dotCover.Core.Workspaces.Model.External
{
  public interface IWorkspaceHostProcessParameters
  {
    bool DebugModeEnabled { get; }
    Shared.Logging.LoggingLevel? LogLevel { get; }
  }

  /// <summary>How the workspace host process is started: debug mode off, the logger provider's level.</summary>
  [ShellComponent]
  public class DefaultWorkspaceHostProcessParameters : IWorkspaceHostProcessParameters
  {
    private readonly Shared.Logging.ILoggerProvider myLoggerProvider;
    public DefaultWorkspaceHostProcessParameters(Shared.Logging.ILoggerProvider loggerProvider) { myLoggerProvider = loggerProvider; }
    public virtual bool DebugModeEnabled => false;
    public virtual Shared.Logging.LoggingLevel? LogLevel => myLoggerProvider.Level;
  }
}

namespace JetBrains.dotCover.Core.Workspaces.Model.Interface.External.Satellite
{
  public interface IAdjustableWorkspaceInitializationTimeoutProvider
  {
    int GetTimeout();
    void AdjustOnWorkspaceInitialized(int initializationPeriod);
    void AdjustOnTimeoutOccured();
  }

  /// <summary>The engine's own timeout, for hosts that don't adjust it.</summary>
  [ShellComponent]
  public class FakeAdjustableWorkspaceInitializationTimeoutProvider : IAdjustableWorkspaceInitializationTimeoutProvider
  {
    public int GetTimeout() => 30000;
    public void AdjustOnWorkspaceInitialized(int initializationPeriod) { }
    public void AdjustOnTimeoutOccured() { }
  }
}

namespace JetBrains.dotCover.Workspace.Contract.SnapshotCore
{
  public interface ISnapshotLocationProvider
  {
    string GetSnapshotLocation();
  }

  public interface ISnapshotSaver
  {
    Task SaveSnapshotAsync(string path, Infrastructure.ProgressId progress);
  }
}

namespace JetBrains.dotCover.Workspace.Contract.Filtering
{
  public interface ICoverageFiltersFactory
  {
    bool CanCreateExcludeFilters(IEnumerable<CoverageNodeId> nodeIds);
    IEnumerable<CoverageFilter> CreateExcludeFilters(IEnumerable<CoverageNodeId> nodeIds);
  }
}


namespace JetBrains.dotCover.Shared.LightContainer
{
  /// <summary>Tells a snapshot's client components that their container is complete.</summary>
  public interface IContainerInitializer
  {
    bool IsInitialized { get; }
  }
}

namespace JetBrains.dotCover.Shared.Settings
{
  public class SharedSettingsNamespace { }
}

namespace JetBrains.dotCover.Shared.Resources
{
  public static class DotCoverProductThemedIcons
  {
    public sealed class DotCover { public static readonly UI.Icons.IconId Id = new UI.Icons.IconId("DotCover"); }
  }
}

namespace JetBrains.dotCover.Shared.CoverageTree
{
  using JetBrains.UI.Icons;

  public enum CoverageNodeKind
  {
    Root, Assembly, Namespace, Type, Method, LocalFunction, Property, AutoProperty, PropertyGetter, PropertySetter, Event, EventAdder,
    EventRemover, EventRaiser, Indexer, Constructor, AnonymousMethod, OwnCoverage, ExtensionMethod, InternalCompiledMethod,
  }

  /// <summary>The kinds that the solution-based tree adds.</summary>
  public static class SolutionBasedCoverageNodeKind
  {
    public const CoverageNodeKind SolutionFolder = (CoverageNodeKind) 100;
    public const CoverageNodeKind Project = (CoverageNodeKind) 101;
  }

  [Flags]
  public enum CoverageNodeModifier
  {
    None = 0,
    Private = 1,
    Protected = 2,
    Internal = 4,
    ProtectedInternal = 8,
    Static = 16,
  }

  public interface ICoverageNodeKindIconProvider
  {
    bool TryGetIcon(CoverageNodeKind kind, out IconId iconId);
  }

  public interface ICoverageNodeModifierIconProvider
  {
    IEnumerable<CoverageNodeModifier> KnownModifiers { get; }
    IconId GetIcon(CoverageNodeModifier modifier);
  }

  public interface ICoverageNodeIconProvider
  {
    IconId GetIcon(CoverageNodeKind kind, CoverageNodeModifier modifier);
  }

  /// <summary>The icon of the first kind provider that knows the kind, with the overlays of the node's modifiers.</summary>
  [ShellComponent]
  public class CoverageNodeIconProvider : ICoverageNodeIconProvider
  {
    private readonly List<ICoverageNodeKindIconProvider> myKindProviders;
    private readonly List<ICoverageNodeModifierIconProvider> myModifierProviders;

    public CoverageNodeIconProvider(IEnumerable<ICoverageNodeKindIconProvider> kindProviders, IEnumerable<ICoverageNodeModifierIconProvider> modifierProviders)
    {
      myKindProviders = kindProviders.ToList();
      myModifierProviders = modifierProviders.ToList();
    }

    public IconId GetIcon(CoverageNodeKind kind, CoverageNodeModifier modifier)
    {
      IconId icon = null;
      if (!myKindProviders.Any(provider => provider.TryGetIcon(kind, out icon))) return null;
      var overlays = myModifierProviders.SelectMany(provider => provider.KnownModifiers.Where(known => known != CoverageNodeModifier.None && modifier.HasFlag(known))
        .Select(provider.GetIcon));
      return new IconId(string.Join("+", new[] { icon.Name }.Concat(overlays.Select(overlay => overlay.Name))));
    }
  }

  /// <summary>The engine's own icons of the coverage tree's kinds.</summary>
  [ShellComponent]
  public class CoverageNodeKindIconProvider : ICoverageNodeKindIconProvider
  {
    public bool TryGetIcon(CoverageNodeKind kind, out IconId iconId)
    {
      iconId = Enum.IsDefined(typeof(CoverageNodeKind), kind) ? new IconId("dotCover." + kind) : null;
      return iconId != null;
    }
  }

  [ShellComponent]
  public class SolutionBasedCoverageNodeKindIconProvider : ICoverageNodeKindIconProvider
  {
    public bool TryGetIcon(CoverageNodeKind kind, out IconId iconId)
    {
      iconId = kind == SolutionBasedCoverageNodeKind.SolutionFolder ? new IconId("dotCover.SolutionFolder")
        : kind == SolutionBasedCoverageNodeKind.Project ? new IconId("dotCover.Project") : null;
      return iconId != null;
    }
  }

  [ShellComponent]
  public class CoverageNodeModifierIconProvider : ICoverageNodeModifierIconProvider
  {
    public IEnumerable<CoverageNodeModifier> KnownModifiers => new[] { CoverageNodeModifier.Static };
    public IconId GetIcon(CoverageNodeModifier modifier) => new IconId("dotCover." + modifier);
  }
}
