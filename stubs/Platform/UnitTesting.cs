// Stand-in for the IDE platform's unit-test framework (JetBrains.ReSharper.UnitTestFramework, TaskRunnerFramework): tests
// discovered from the solution's sources, sessions kept in the host folder, launches that build, run each project and target
// framework through a host provider's controller and record the results, and the actions that start them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using IdeShell;
using IdeShell.Execution;
using JetBrains.Application;
using JetBrains.Application.changes;
using JetBrains.Application.DataContext;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework.Criteria;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.ReSharper.UnitTesting.MSTest.Provider.Execution;
using JetBrains.UI.Icons;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.ReSharper.UnitTestFramework
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class UnitTestHostProviderAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class UnitTestHostProviderDescriptorAttribute : Attribute { }

  public enum HostProviderAvailability
  {
    Available,
    DefaultNotAvailable,
    NotAvailable,
    AVAILABLE = Available,
    NOT_ACTIVE = DefaultNotAvailable,
  }

  public interface ITaskRunnerHostController { }

  public interface IHostProvider
  {
    string ID { get; }
    HostProviderAvailability GetAvailability();
    HostProviderAvailability GetAvailability(IUnitTestElement element);
    bool SuppressBuild();
    ITaskRunnerHostController CreateHostController(IUnitTestLaunch launch);
  }

  public interface IHostProviderDescriptor
  {
    string ID { get; }
    IHostProvider Provider { get; }
    int Priority { get; }
    IconId Icon { get; }
    string Format { get; }
    string ShortText { get; }
  }

  /// <summary>The host's unit-test hosts: every [UnitTestHostProvider] class of the shell.</summary>
  [ShellComponent]
  public class UnitTestHost
  {
    private readonly List<IHostProvider> myProviders;

    public UnitTestHost(IEnumerable<IHostProvider> providers)
    {
      myProviders = providers.ToList();
      Instance = this;
    }

    public static UnitTestHost Instance { get; private set; }

    /// <summary>The provider of that id; null when the host has none.</summary>
    public IHostProvider GetProvider(string id) => myProviders.FirstOrDefault(provider => provider.ID == id);

    public IHostProviderDescriptor GetProviderDescriptor(string id) => (IHostProviderDescriptor) GetProvider(id);
  }

  /// <summary>Runs tests plainly, without a profiler.</summary>
  [UnitTestHostProvider]
  public class ProcessHostProvider : IHostProvider
  {
    public string ID => "Process";
    public HostProviderAvailability GetAvailability() => HostProviderAvailability.Available;
    public HostProviderAvailability GetAvailability(IUnitTestElement element) => HostProviderAvailability.Available;
    public bool SuppressBuild() => false;
    public ITaskRunnerHostController CreateHostController(IUnitTestLaunch launch) => new PlainHostController(launch);

    private class PlainHostController : TaskRunnerHostControllerBase
    {
      public PlainHostController(IUnitTestLaunch launch) : base(launch) { }
    }
  }

  /// <summary>The host's side of a launch: it starts a task runner for each run and hears when its agent connects.</summary>
  public abstract class TaskRunnerHostControllerBase : ITaskRunnerHostController
  {
    protected TaskRunnerHostControllerBase(IUnitTestLaunch launch) { Launch = launch; }

    public IUnitTestLaunch Launch { get; }

    protected virtual string LaunchOutputPrefix => "Launch";

    protected string FormatLaunchOutputMessage(string message) => LaunchOutputPrefix + ": " + message;

    /// <summary>Starts the run's task runner; it connects to the solution's agent listener under the run's id.</summary>
    internal virtual Task StartRun(UnitTestRun run)
    {
      // In this stub no task runner process is started: the run's connection completes at once
      // with a TaskRunnerChannel, so the launch never waits for an agent. The platform's
      // controller launches a task runner process, and its agent connects back to the listener.
      run.Connected.TrySetResult(new TaskRunnerChannel());
      return Task.FromResult(true);
    }

    internal void Aborted() => BeforeRunAborted();
    protected virtual void BeforeRunCancelled() { }
    protected virtual void BeforeRunAborted() { }
    protected void ForceAbortLaunch() => ((UnitTestLaunch) Launch).IsAborted = true;
    public virtual Task BeforeLaunchFinished() => Task.FromResult(true);
    public virtual void CustomizeConfiguration(IUnitTestRun run, TaskExecutorConfiguration configuration) { }
  }

  public enum UnitTestElementKind
  {
    Test,
    TestContainer,
  }

  public interface IUnitTestProvider
  {
    string ID { get; }
    bool IsSupported(IHostProvider hostProvider, IProject project, TargetFrameworkId targetFrameworkId);
  }

  internal class TestProvider : IUnitTestProvider
  {
    public static readonly TestProvider XUnit = new TestProvider("xunit");
    public static readonly TestProvider MsTest = new TestProvider("MSTest");
    private TestProvider(string id) { ID = id; }
    public string ID { get; }
    /// <summary>
    /// In this stub every host provider, project and target framework is accepted, and the
    /// arguments are ignored. The platform's test providers check whether their framework applies.
    /// </summary>
    public bool IsSupported(IHostProvider hostProvider, IProject project, TargetFrameworkId targetFrameworkId) => true;
  }

  public class UnitTestElementId
  {
    private readonly Project myProject;

    internal UnitTestElementId(string id, IUnitTestProvider provider, Project project, TargetFrameworkId targetFrameworkId)
    {
      Id = id;
      Provider = provider;
      myProject = project;
      TargetFrameworkId = targetFrameworkId;
    }

    public string Id { get; }
    public IUnitTestProvider Provider { get; }
    public IProject Project => myProject.Current;
    public TargetFrameworkId TargetFrameworkId { get; }
    public string ProjectId => Project.GetPersistentID();
    public string ProviderId => Provider.ID;

    public UnitTestPersistentElementId ToPersistent() => new UnitTestPersistentElementId(Id, ProjectId, TargetFrameworkId.UniqueString, ProviderId);
    public static implicit operator string(UnitTestElementId id) => id.Id;
    public override bool Equals(object obj) => obj is UnitTestElementId other && Equals(other.ToPersistent(), ToPersistent());
    public override int GetHashCode() => ToPersistent().GetHashCode();
    public override string ToString() => Id;
  }

  public class UnitTestElementLocation
  {
    public UnitTestElementLocation(IProjectFile projectFile, TextRange navigationRange)
    {
      ProjectFile = projectFile;
      NavigationRange = navigationRange;
    }

    public IProjectFile ProjectFile { get; }
    public TextRange NavigationRange { get; }
  }

  public class UnitTestElementDisposition
  {
    public UnitTestElementDisposition(IEnumerable<UnitTestElementLocation> locations) { Locations = locations.ToList(); }
    public IList<UnitTestElementLocation> Locations { get; }
  }

  public class UnitTestNamespace
  {
    public UnitTestNamespace(string qualifiedName) { QualifiedName = qualifiedName; }
    public string QualifiedName { get; }
  }

  public static class UnitTestElementPresentationEx
  {
    public static UnitTestNamespace GetNamespace(this IUnitTestElement element) =>
      new UnitTestNamespace(element.Id.Id.Substring(0, Math.Max(0, element.Id.Id.LastIndexOf('.', element.Parent == null ? element.Id.Id.Length - 1 : element.Parent.Id.Id.Length - 1))));

    public static string GetPresentation(this IUnitTestElement element, object parent, bool full) => full ? element.Id.Id : (element.Parent?.ShortName + "." + element.ShortName).TrimStart('.');
  }

  public interface IUnitTestElement
  {
    UnitTestElementId Id { get; }
    string ShortName { get; }
    IUnitTestElement Parent { get; }
    ICollection<IUnitTestElement> Children { get; }
    bool IsValid();
    bool IsOfKind(UnitTestElementKind kind);
    bool IsDynamic();
    IUnitTestRunStrategy GetRunStrategy(IHostProvider hostProvider);
    UnitTestElementDisposition GetDisposition();
  }

  /// <summary>A test class (with its tests as children) or a test method, of one project and target framework.</summary>
  public class UnitTestElement : IUnitTestElement
  {
    internal UnitTestElement(UnitTestElementId id, string shortName, UnitTestElement parent, TestInfo test)
    {
      Id = id;
      ShortName = shortName;
      Parent = parent;
      Test = test;
      parent?.Children.Add(this);
    }

    public UnitTestElementId Id { get; }
    public string ShortName { get; }
    public IUnitTestElement Parent { get; }
    public ICollection<IUnitTestElement> Children { get; } = new List<IUnitTestElement>();
    internal TestInfo Test { get; set; }
    internal bool Valid { get; set; } = true;

    public bool IsValid() => Valid;
    public bool IsOfKind(UnitTestElementKind kind) => kind == (Test == null ? UnitTestElementKind.TestContainer : UnitTestElementKind.Test);
    public bool IsDynamic() => false;

    public IUnitTestRunStrategy GetRunStrategy(IHostProvider hostProvider) =>
      Id.Provider == TestProvider.MsTest ? (IUnitTestRunStrategy) new MsTestRunStrategy() : new OutOfProcessRunStrategy(Id.TargetFrameworkId);

    public UnitTestElementDisposition GetDisposition()
    {
      var test = Test ?? ((UnitTestElement) Children.First()).Test;
      var file = ((Project) Id.Project).GetProjectFile(test.File);
      if (file == null) return new UnitTestElementDisposition(new UnitTestElementLocation[0]);
      var lines = File.ReadAllText(test.File).Split('\n');
      var offset = lines.Take(test.Line - 1).Sum(line => line.Length + 1);
      return new UnitTestElementDisposition(new[] { new UnitTestElementLocation(file, new TextRange(offset, offset + lines[test.Line - 1].Length)) });
    }

    public override string ToString() => Id.Id + (((Project) Id.Project).TargetFrameworks.Count > 1 ? " (" + Id.TargetFrameworkId + ")" : "");
  }

  public static class UT
  {
    public static IDisposable ReadLock() => new Releaser();

    private class Releaser : IDisposable
    {
      public void Dispose() { }
    }
  }

  [Flags]
  public enum UnitTestStatus
  {
    Unknown = 0,
    Pending = 1,
    Running = 2,
    Success = 4,
    Failed = 8,
    Aborted = 16,
    Inconclusive = 32,
    Ignored = 64,
  }

  public class UnitTestStatusValue
  {
    private readonly UnitTestStatus myStatus;
    public UnitTestStatusValue(UnitTestStatus status) { myStatus = status; }
    public UnitTestStatus GetCurrentStatus() => myStatus;
    public UnitTestStatus GetResultStatus() => myStatus;
    public bool Has(UnitTestStatus status) => (myStatus & status) != 0;
    public override string ToString() => myStatus.ToString();
  }

  public class UnitTestResult
  {
    public UnitTestResult(UnitTestStatus status, string message, bool outdated)
    {
      Status = new UnitTestStatusValue(status);
      Message = message;
      Outdated = outdated;
    }

    public UnitTestStatusValue Status { get; }
    public string Message { get; }
    public string ShortMessage => Message;
    public bool Outdated { get; }
  }

  public class UnitTestResultEventArgs
  {
    public UnitTestResultEventArgs(IUnitTestSession session, IUnitTestElement element)
    {
      Session = session;
      Element = element;
    }

    public IUnitTestSession Session { get; }
    public IUnitTestElement Element { get; }
  }

  public interface IUnitTestResultManager
  {
    UnitTestResult GetResult(IUnitTestElement element, IUnitTestSession session);
    ISignal<UnitTestResultEventArgs> UnitTestResultUpdated { get; }
    void MarkOutdated(IUnitTestElement element, IUnitTestSession session);
    void MarkOutdated(IUnitTestElement element);
  }

  [SolutionComponent]
  public class UnitTestResultManager : IUnitTestResultManager
  {
    private readonly Dictionary<Pair<string, UnitTestElementId>, UnitTestResult> myResults = new Dictionary<Pair<string, UnitTestElementId>, UnitTestResult>();
    private readonly Dictionary<string, IUnitTestSession> mySessions = new Dictionary<string, IUnitTestSession>();

    public UnitTestResultManager(Lifetime lifetime) { UnitTestResultUpdated = new Signal<UnitTestResultEventArgs>(lifetime, "UnitTestResultManager.UnitTestResultUpdated"); }

    public ISignal<UnitTestResultEventArgs> UnitTestResultUpdated { get; }

    public UnitTestResult GetResult(IUnitTestElement element, IUnitTestSession session)
    {
      lock (myResults)
      {
        if (myResults.TryGetValue(Pair.Of(session.Id, element.Id), out var result)) return result;
      }
      if (element.Children.Count == 0) return new UnitTestResult(UnitTestStatus.Unknown, null, false);
      var results = element.Children.Select(child => GetResult(child, session)).ToList();
      return new UnitTestResult(results.Select(child => child.Status.GetCurrentStatus()).Max(), null, results.Any(child => child.Outdated));
    }

    /// <summary>The test's last result stands, marked outdated.</summary>
    public void MarkOutdated(IUnitTestElement element, IUnitTestSession session)
    {
      var result = GetResult(element, session);
      SetResult(session, element, new UnitTestResult(result.Status.GetCurrentStatus(), result.Message, true));
    }

    /// <summary>Marks the test's result outdated in each session that has one.</summary>
    public void MarkOutdated(IUnitTestElement element)
    {
      List<IUnitTestSession> sessions;
      lock (myResults) sessions = myResults.Keys.Where(key => key.Second.Equals(element.Id)).Select(key => mySessions[key.First]).ToList();
      foreach (var session in sessions) MarkOutdated(element, session);
    }

    internal void SetResult(IUnitTestSession session, IUnitTestElement element, UnitTestResult result)
    {
      lock (myResults)
      {
        myResults[Pair.Of(session.Id, element.Id)] = result;
        mySessions[session.Id] = session;
      }
      UnitTestResultUpdated.Fire(new UnitTestResultEventArgs(session, element));
    }
  }

  public interface IUnitTestElementRepository
  {
    IEnumerable<IUnitTestElement> GetBy(IProject project);
    IEnumerable<IUnitTestElement> GetBy(IProjectFile projectFile);
  }

  public interface IUnitTestElementManager
  {
    ISignal<IEnumerable<IUnitTestElement>> UnitTestElementsCreated { get; }
    ISignal<IEnumerable<IUnitTestElement>> UnitTestElementsRemoved { get; }
    ISignal<IEnumerable<IUnitTestElement>> UnitTestElementsChanged { get; }
    IUnitTestElement GetElementById(UnitTestElementId id);
    IEnumerable<IUnitTestElement> GetElementsByPersistentIds(IEnumerable<UnitTestPersistentElementId> ids);
  }

  /// <summary>The solution's tests, read from the sources of each project and target framework when the solution opens or changes.</summary>
  [SolutionComponent]
  public class UnitTestElementRepository : IUnitTestElementRepository, IUnitTestElementManager, Initialization.IInitialExplorationTask
  {
    private readonly Solution mySolution;
    private List<UnitTestElement> myElements = new List<UnitTestElement>();

    public UnitTestElementRepository(Lifetime lifetime, Solution solution, ChangeManager changeManager)
    {
      mySolution = solution;
      UnitTestElementsCreated = new Signal<IEnumerable<IUnitTestElement>>(lifetime, "UnitTestElementManager.UnitTestElementsCreated");
      UnitTestElementsRemoved = new Signal<IEnumerable<IUnitTestElement>>(lifetime, "UnitTestElementManager.UnitTestElementsRemoved");
      UnitTestElementsChanged = new Signal<IEnumerable<IUnitTestElement>>(lifetime, "UnitTestElementManager.UnitTestElementsChanged");
      Explore();
      Task = System.Threading.Tasks.Task.FromResult(true);
      changeManager.Changed2.Advise(lifetime, _ => Explore());
    }

    public Task Task { get; }
    public ISignal<IEnumerable<IUnitTestElement>> UnitTestElementsCreated { get; }
    public ISignal<IEnumerable<IUnitTestElement>> UnitTestElementsRemoved { get; }
    public ISignal<IEnumerable<IUnitTestElement>> UnitTestElementsChanged { get; }
    public IReadOnlyList<UnitTestElement> Elements => myElements;

    public IUnitTestElement GetElementById(UnitTestElementId id) => myElements.FirstOrDefault(element => element.Id.Equals(id));

    public IEnumerable<IUnitTestElement> GetElementsByPersistentIds(IEnumerable<UnitTestPersistentElementId> ids)
    {
      var wanted = new HashSet<UnitTestPersistentElementId>(ids);
      return myElements.Where(element => wanted.Contains(element.Id.ToPersistent())).ToList();
    }

    public IEnumerable<IUnitTestElement> GetBy(IProject project) => myElements.Where(element => element.Id.Project == project);

    /// <summary>The tests declared in the file.</summary>
    public IEnumerable<IUnitTestElement> GetBy(IProjectFile projectFile) => myElements.Where(element => element.Test?.File == projectFile.Location.FullPath).ToList();

    /// <summary>Reads the tests again; an element whose id stays keeps its identity.</summary>
    public void Explore()
    {
      var found = new List<UnitTestElement>();
      foreach (var project in mySolution.Projects.Where(project => project.IsProjectFromUserView()))
      foreach (var targetFramework in project.TargetFrameworkIds)
      foreach (var testClass in IdeShell.Execution.Roslyn.DiscoverTests(project.ToSourceProject()).GroupBy(test => test.ClassName))
      {
        var provider = testClass.First().Framework == "mstest" ? TestProvider.MsTest : TestProvider.XUnit;
        var parent = Find(found, new UnitTestElementId(testClass.Key, provider, project, targetFramework), null, testClass.Key.Split('.').Last(), null);
        foreach (var test in testClass)
          Find(found, new UnitTestElementId(test.ClassName + "." + test.MethodName, provider, project, targetFramework), parent, test.MethodName, test);
      }
      var removed = myElements.Where(element => !found.Contains(element)).ToList();
      var added = found.Where(element => !myElements.Contains(element)).ToList();
      foreach (var element in removed) element.Valid = false;
      myElements = found;
      if (added.Count > 0) UnitTestElementsCreated.Fire(added);
      if (removed.Count > 0) UnitTestElementsRemoved.Fire(removed);
    }

    private UnitTestElement Find(List<UnitTestElement> found, UnitTestElementId id, UnitTestElement parent, string shortName, TestInfo test)
    {
      var element = myElements.FirstOrDefault(existing => existing.Id.Equals(id) && (existing.Test == null) == (test == null)) ??
        new UnitTestElement(id, shortName, parent, test);
      if (element.Parent != parent) element = new UnitTestElement(id, shortName, parent, test);
      else if (parent != null && !parent.Children.Contains(element)) parent.Children.Add(element);
      if (test == null) element.Children.Clear();
      else element.Test = test;
      found.Add(element);
      return element;
    }

    /// <summary>A test or test class by its full name, the tests of a source file, or those of a project; "name@tfm" picks the target framework.</summary>
    public IEnumerable<UnitTestElement> Find(string name)
    {
      var at = name.LastIndexOf('@');
      var framework = at > 0 ? name.Substring(at + 1) : null;
      if (at > 0) name = name.Substring(0, at);
      var path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(mySolution.SolutionFilePath.FullPath), name));
      var matches = myElements.Where(element => element.Id.Id == name || element.Test != null && element.Test.File == path ||
        element.Id.Project.Name == name && element.Parent == null).ToList();
      return matches.Where(element => framework == null ? Equals(element.Id.TargetFrameworkId, element.Id.Project.GetCurrentTargetFrameworkId()) : element.Id.TargetFrameworkId.ToString() == framework);
    }
  }

  public interface IUnitTestSessionRepository
  {
    IUnitTestSession GetById(string id);
    IEnumerable<IUnitTestSession> Query();
    ISignal<IUnitTestSession> SessionCreated { get; }
    ISignal<IUnitTestSession> SessionDestroyed { get; }
    ISignal<IEnumerable<IUnitTestSession>> SessionsLoaded { get; }
  }

  /// <summary>The solution's sessions, kept with their tests in the host folder so that they are there after a restart.</summary>
  [SolutionComponent]
  public class UnitTestSessionRepository : IUnitTestSessionRepository
  {
    private readonly Lifetime myLifetime;
    private readonly UnitTestElementRepository myElements;
    private readonly UnitTestResultManager myResults;
    private readonly string myFile;
    private readonly List<UnitTestSession> mySessions = new List<UnitTestSession>();

    public UnitTestSessionRepository(Lifetime lifetime, Shell shell, Solution solution, UnitTestElementRepository elements, UnitTestResultManager results)
    {
      myLifetime = lifetime;
      myElements = elements;
      myResults = results;
      myFile = Path.Combine(shell.HostFolder, "UnitTestSessions", solution.Name + "." + solution.SolutionFilePath.FullPath.GetPlatformIndependentHashCode() + ".xml");
      SessionCreated = new Signal<IUnitTestSession>(lifetime, "UnitTestSessionRepository.SessionCreated");
      SessionDestroyed = new Signal<IUnitTestSession>(lifetime, "UnitTestSessionRepository.SessionDestroyed");
      SessionsLoaded = new Signal<IEnumerable<IUnitTestSession>>(lifetime, "UnitTestSessionRepository.SessionsLoaded");
      CurrentSession = new Property<UnitTestSession>(lifetime, "UnitTestSessionRepository.CurrentSession");
      elements.UnitTestElementsRemoved.Advise(lifetime, _ =>
      {
        foreach (var session in mySessions)
        foreach (var element in session.Elements.Where(element => !element.IsValid()).ToList())
          session.Elements.Remove(element);
      });
      // the tests that discovery finds under what a session was made from join it, with no result
      elements.UnitTestElementsCreated.Advise(lifetime, created =>
      {
        foreach (var session in mySessions.Where(session => session.MadeFrom != null))
        {
          var under = session.MadeFrom.Count == 0 ? myElements.Elements : session.MadeFrom.SelectMany(myElements.Find).ToList();
          foreach (var test in created.Cast<UnitTestElement>().Where(test => test.Test != null && under.Any(element => element == test || element == test.Parent)))
            session.Elements.Add(test);
        }
      });
      results.UnitTestResultUpdated.Advise(lifetime, _ => Save());
      // the sessions are loaded once the solution is open, after every component has subscribed
      Idle.Post(Load);
    }

    public ISignal<IUnitTestSession> SessionCreated { get; }
    public ISignal<IUnitTestSession> SessionDestroyed { get; }
    public ISignal<IEnumerable<IUnitTestSession>> SessionsLoaded { get; }
    public IReadOnlyList<UnitTestSession> Sessions => mySessions;
    public UnitTestSession Current => CurrentSession.Value;
    public IProperty<UnitTestSession> CurrentSession { get; }

    private void Load()
    {
      if (myLifetime.IsTerminated) return;
      if (File.Exists(myFile))
        foreach (var saved in XDocument.Load(myFile).Root.Elements("Session"))
        {
          var session = Create((string) saved.Attribute("Name"), (string) saved.Attribute("Id"), ((string) saved.Attribute("From"))?.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
          foreach (var test in saved.Elements("Test"))
          foreach (var element in myElements.Elements.Where(element => element.Id.ToPersistent().ToString() == (string) test.Attribute("Id")))
          {
            session.Elements.Add(element);
            if (Enum.TryParse((string) test.Attribute("Status"), out UnitTestStatus status))
              myResults.SetResult(session, element, new UnitTestResult(status, (string) test.Attribute("Message"), (bool) test.Attribute("Outdated")));
          }
        }
      SessionsLoaded.Fire(mySessions.ToList());
    }

    /// <summary>A new session; <paramref name="madeFrom"/> names the tests, classes, files or projects that it was made from (empty: the solution).</summary>
    public UnitTestSession Create(string name, string id = null, IList<string> madeFrom = null)
    {
      var session = new UnitTestSession(Lifetimes.Define(myLifetime), id ?? Guid.NewGuid().ToString("N"), name) { MadeFrom = madeFrom };
      mySessions.Add(session);
      session.Elements.CollectionChanged += (sender, args) => Save();
      SessionCreated.Fire(session);
      CurrentSession.Value = session;
      Save();
      return session;
    }

    public void Activate(UnitTestSession session) => CurrentSession.Value = session;

    public void Close(UnitTestSession session)
    {
      mySessions.Remove(session);
      if (Current == session) CurrentSession.Value = mySessions.LastOrDefault();
      SessionDestroyed.Fire(session);
      session.Definition.Terminate();
      Save();
    }

    /// <summary>Writes the sessions with their tests and each test's last result (results come from the runs' threads too).</summary>
    private void Save()
    {
      lock (mySessions)
      {
        Directory.CreateDirectory(Path.GetDirectoryName(myFile));
        new XDocument(new XElement("Sessions", mySessions.ToList().Select(session => new XElement("Session",
          new XAttribute("Id", session.Id), new XAttribute("Name", session.Name.Value),
          session.MadeFrom == null ? null : new XAttribute("From", string.Join("|", session.MadeFrom)),
          session.Elements.ToList().Select(element => Saved(session, element)))))).Save(myFile);
      }
    }

    private XElement Saved(UnitTestSession session, IUnitTestElement element)
    {
      var result = myResults.GetResult(element, session);
      return new XElement("Test", new XAttribute("Id", element.Id.ToPersistent().ToString()), new XAttribute("Status", result.Status.GetCurrentStatus()),
        result.Message == null ? null : new XAttribute("Message", result.Message), new XAttribute("Outdated", result.Outdated));
    }

    public IUnitTestSession GetById(string id) => mySessions.FirstOrDefault(session => session.Id == id);

    public IEnumerable<IUnitTestSession> Query() => mySessions.ToList();

    public UnitTestSession Find(string name) =>
      mySessions.FirstOrDefault(session => session.Name.Value == name) ?? throw new ArgumentException("No session " + name);
  }

  public interface IUnitTestingFacade
  {
    UnitTestingFacade.RunRequest Run(IUnitTestElementCriterion criterion);
  }

  /// <summary>Runs the tests that a criterion names, as the session's Run commands do.</summary>
  [SolutionComponent]
  public class UnitTestingFacade : IUnitTestingFacade
  {
    private readonly UnitTestElementRepository myElements;
    private readonly UnitTestLauncher myLauncher;

    public UnitTestingFacade(UnitTestElementRepository elements, UnitTestLauncher launcher)
    {
      myElements = elements;
      myLauncher = launcher;
    }

    public RunRequest Run(IUnitTestElementCriterion criterion) => new RunRequest(this, criterion);

    public class RunRequest
    {
      private readonly UnitTestingFacade myFacade;
      private readonly IUnitTestElementCriterion myCriterion;
      private IHostProvider myProvider;

      internal RunRequest(UnitTestingFacade facade, IUnitTestElementCriterion criterion)
      {
        myFacade = facade;
        myCriterion = criterion;
      }

      public RunRequest In => this;

      public RunRequest Using(IHostProvider provider)
      {
        myProvider = provider;
        return this;
      }

      public void Session(IUnitTestSession session)
      {
        var tests = myFacade.myElements.Elements.Where(element => element.Test != null && myCriterion.Matches(element)).ToList();
        if (tests.Count > 0) myFacade.myLauncher.Launch((UnitTestSession) session, tests, myProvider);
      }
    }
  }

  public interface IUnitTestingSettings
  {
    UnitTestingSessionSettings Session { get; }
  }

  public class UnitTestingSessionSettings
  {
    public UnitTestingSessionSettings(Lifetime lifetime)
    {
      PlatformVersion = new Property<string>(lifetime, "UnitTestingSettings.PlatformVersion", "Automatic");
      PlatformType = new Property<string>(lifetime, "UnitTestingSettings.PlatformType", "Automatic");
    }

    public IProperty<string> PlatformVersion { get; }
    public IProperty<string> PlatformType { get; }
  }

  [SolutionComponent]
  public class UnitTestingSettings : IUnitTestingSettings
  {
    public UnitTestingSettings(Lifetime lifetime) { Session = new UnitTestingSessionSettings(lifetime); }
    public UnitTestingSessionSettings Session { get; }
  }

  public static class PlatformVersionCalculator
  {
    public static string GetPlatformVersion(IUnitTestingSettings settings, IProject project, TargetFrameworkId targetFrameworkId) =>
      settings.Session.PlatformVersion.Value == "Automatic" ? targetFrameworkId.ToString() : settings.Session.PlatformVersion.Value;
  }

  public interface ITargetPlatformCalculator
  {
    Metadata.Access.TargetPlatform GetTargetPlatform(IProject project, TargetFrameworkId targetFrameworkId);
  }

  public static class TargetPlatformCalculator
  {
    public static Metadata.Access.TargetPlatform GetTargetPlatform(string platformType, IProject project, TargetFrameworkId targetFrameworkId, ITargetPlatformCalculator calculator) =>
      platformType == "Automatic" ? calculator.GetTargetPlatform(project, targetFrameworkId) : (Metadata.Access.TargetPlatform) Enum.Parse(typeof(Metadata.Access.TargetPlatform), platformType);
  }

  public interface ITaskRunner
  {
    FileSystemPath GetExecutablePath(string platformVersion, Metadata.Access.TargetPlatform targetPlatform);
  }

  /// <summary>The task runner executables, one a platform version and target platform (no such file is started here).</summary>
  [ShellComponent]
  public class TaskRunner : ITaskRunner
  {
    private readonly Shell myShell;
    public TaskRunner(Shell shell) { myShell = shell; }

    public FileSystemPath GetExecutablePath(string platformVersion, Metadata.Access.TargetPlatform targetPlatform) =>
      FileSystemPath.Parse(myShell.HostFolder) / "TaskRunner" / ("TaskRunner." + platformVersion + "." + targetPlatform + ".exe");
  }

  public interface IUnitTestServer
  {
    int PortNumber { get; }
  }

  public interface IUnitTestAgentManager
  {
    string GetLoggingFolderInternal();
  }

  /// <summary>Where task runners connect their agents: the listener hears them by the id on their command line (no socket here).</summary>
  [SolutionComponent]
  public class UnitTestServer : IUnitTestServer, IUnitTestAgentManager
  {
    private static readonly Dictionary<int, UnitTestServer> ourServers = new Dictionary<int, UnitTestServer>();
    private static int ourNextPort = 50000;
    private readonly Shell myShell;

    public UnitTestServer(Lifetime lifetime, Shell shell, TaskRunnerAgentEventsListener listener)
    {
      myShell = shell;
      Listener = listener;
      lock (ourServers)
      {
        PortNumber = ourNextPort++;
        ourServers[PortNumber] = this;
      }
      lifetime.AddAction(() => { lock (ourServers) ourServers.Remove(PortNumber); });
    }

    public int PortNumber { get; }
    public TaskRunnerAgentEventsListener Listener { get; }

    public string GetLoggingFolderInternal() => Path.Combine(myShell.HostFolder, "UnitTestLogs");

    public static UnitTestServer ByPort(int port)
    {
      lock (ourServers) return ourServers.TryGetValue(port, out var server) ? server : null;
    }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Initialization
{
  public interface IInitialExplorationTask
  {
    Task Task { get; }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Elements
{
  public class UnitTestElementsNamespace { }
}

namespace JetBrains.ReSharper.UnitTestFramework.Criteria
{
  using JetBrains.Application.UI.BindableLinq.Dependencies;

  public interface IUnitTestElementCriterion
  {
    IEnumerable<IDependencyDefinition> Dependencies { get; }
    bool Matches(IUnitTestElement element);
  }

  public class ElementsCriterion : IUnitTestElementCriterion
  {
    private readonly Func<IUnitTestElement, bool> myMatches;
    public ElementsCriterion(Func<IUnitTestElement, bool> matches) { myMatches = matches; }
    public IEnumerable<IDependencyDefinition> Dependencies => EmptyList<IDependencyDefinition>.Instance;
    public bool Matches(IUnitTestElement element) => myMatches(element);
  }

  public static class CriterionExtensions
  {
    public static IUnitTestElementCriterion And(this IUnitTestElementCriterion criterion, IUnitTestElementCriterion other) =>
      new ElementsCriterion(element => criterion.Matches(element) && other.Matches(element));
  }
}

namespace JetBrains.Application.UI.BindableLinq.Dependencies
{
  public interface IDependencyDefinition { }
}

namespace JetBrains.ReSharper.UnitTestFramework.Session
{
  public interface IUnitTestSession
  {
    string Id { get; }
    Lifetime Lifetime { get; }
    IProperty<string> Name { get; }
    ObservableCollection<IUnitTestElement> Elements { get; }
    IProperty<IUnitTestElementCriterion> Criterion { get; }
    IProperty<IUnitTestLaunch> Launch { get; }
    IProperty<bool> ContinuousTestingIsOn { get; }
    IProperty<ContinuousTesting.ContinuousTestingMode> ContinuousTestingMode { get; }
  }

  public class UnitTestSession : IUnitTestSession
  {
    internal UnitTestSession(LifetimeDefinition definition, string id, string name)
    {
      Definition = definition;
      Id = id;
      Name = new Property<string>(definition.Lifetime, "UnitTestSession.Name", name);
      Criterion = new Property<IUnitTestElementCriterion>(definition.Lifetime, "UnitTestSession.Criterion", new ElementsCriterion(Elements.Contains));
      Launch = new Property<IUnitTestLaunch>(definition.Lifetime, "UnitTestSession.Launch");
      ContinuousTestingIsOn = new Property<bool>(definition.Lifetime, "UnitTestSession.ContinuousTestingIsOn");
      ContinuousTestingMode = new Property<ContinuousTesting.ContinuousTestingMode>(definition.Lifetime, "UnitTestSession.ContinuousTestingMode",
        ContinuousTesting.ContinuousTestingMode.Off);
    }

    internal LifetimeDefinition Definition { get; }
    internal IList<string> MadeFrom { get; set; }
    public string Id { get; }
    public Lifetime Lifetime => Definition.Lifetime;
    public IProperty<string> Name { get; }
    public ObservableCollection<IUnitTestElement> Elements { get; } = new ObservableCollection<IUnitTestElement>();
    public IProperty<IUnitTestElementCriterion> Criterion { get; }
    public IProperty<IUnitTestLaunch> Launch { get; }
    public IProperty<bool> ContinuousTestingIsOn { get; }
    public IProperty<ContinuousTesting.ContinuousTestingMode> ContinuousTestingMode { get; }
    public override string ToString() => Name.Value;
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Strategy
{
  public interface IUnitTestRunStrategy { }

  public interface IOutOfProcessUnitTestRunStrategy : IUnitTestRunStrategy
  {
    bool SupportsPreloading();
  }

  /// <summary>Tests run in a task runner process; one for .NET Framework can be started ahead.</summary>
  public class OutOfProcessRunStrategy : IOutOfProcessUnitTestRunStrategy
  {
    private readonly TargetFrameworkId myTargetFrameworkId;
    public OutOfProcessRunStrategy(TargetFrameworkId targetFrameworkId) { myTargetFrameworkId = targetFrameworkId; }
    public bool SupportsPreloading() => myTargetFrameworkId.IsNetFramework;
  }
}

namespace JetBrains.ReSharper.UnitTesting.MSTest.Provider.Execution
{
  public abstract class MsTestRunStrategyBase : IUnitTestRunStrategy { }

  public class MsTestRunStrategy : MsTestRunStrategyBase { }
}

namespace JetBrains.ReSharper.UnitTestFramework.DotNetCore
{
  public interface IDotNetCoreTestRunStrategy : IUnitTestRunStrategy { }
}

namespace JetBrains.ReSharper.UnitTestFramework.DotNetCore.DotNetVsTest
{
  public class TestCaseProperties
  {
    private readonly Dictionary<string, object> myValues = new Dictionary<string, object>();
    public T Get<T>(string name) => myValues.TryGetValue(name, out var value) ? (T) value : default(T);
  }

  public class TestCase
  {
    public TestCaseProperties Properties { get; } = new TestCaseProperties();
    public string FullyQualifiedName { get; set; }
  }

  public interface IDotNetVsTestCaseMap
  {
    TestCase TestCase(IUnitTestElement element);
  }

  /// <summary>No project here runs through the VSTest adapter: no element has a test case.</summary>
  [SolutionComponent]
  public class DotNetVsTestCaseMap : IDotNetVsTestCaseMap
  {
    public TestCase TestCase(IUnitTestElement element) => null;
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.DotNetCore.DotNetVsTest.v1
{
  public class VsTestVersion { }
}

namespace JetBrains.ReSharper.UnitTestFramework.RemoteChannel
{
  public class RemoteChannelNamespace { }
}

namespace JetBrains.ReSharper.TaskRunnerFramework
{
  /// <summary>A test's id that stays the same across runs and restarts.</summary>
  public class UnitTestPersistentElementId
  {
    public UnitTestPersistentElementId(string id, string projectId, string targetFrameworkId, string providerId)
    {
      Id = id;
      ProjectId = projectId;
      TargetFrameworkId = targetFrameworkId;
      ProviderId = providerId;
    }

    public string Id { get; }
    public string ProjectId { get; }
    public string TargetFrameworkId { get; }
    public string ProviderId { get; }

    public static UnitTestPersistentElementId Parse(string text)
    {
      var parts = text.Split('|');
      return parts.Length == 4 ? new UnitTestPersistentElementId(parts[3], parts[1], parts[2], parts[0]) : null;
    }

    public override bool Equals(object obj) => obj is UnitTestPersistentElementId other && other.ToString() == ToString();
    public override int GetHashCode() => ToString().GetHashCode();
    public override string ToString() => ProviderId + "|" + ProjectId + "|" + TargetFrameworkId + "|" + Id;
  }

  public class TaskExecutorConfiguration
  {
    public string SymbolsCacheFolder { get; set; }
    public bool ShadowCopySymbols { get; set; }
    public bool ShadowCopy { get; set; }
    public bool ShadowCopyAllFiles { get; set; }
  }

  public interface ITaskRunnerClientController { }

  public class TaskRunnerClientControllerInfo
  {
    public TaskRunnerClientControllerInfo(Type type) { Type = type; }
    public Type Type { get; }
  }

  public class RemoteTask
  {
    public RemoteTask(string id) { Id = id; }
    public string Id { get; }
  }

  /// <summary>The connection to a task runner's agent: the host asks it to run a run's tests.</summary>
  public interface IRemoteChannel
  {
    void Execute(UnitTestRun run);
  }

  public static class TaskRunnerCommandLineBuilder
  {
    public static string BuildCommandLine(string id, int port, string logFolder) => "--id=" + id + " --port=" + port + " --log=\"" + logFolder + "\"";
  }

  /// <summary>Hears task runners' agents as they connect and tells the host which run each one serves.</summary>
  [SolutionComponent]
  public class TaskRunnerAgentEventsListener
  {
    public TaskRunnerAgentEventsListener(Lifetime lifetime)
    {
      AgentConnected = new Signal<KeyValuePair<string, IRemoteChannel>>(lifetime, "TaskRunnerAgentEventsListener.AgentConnected");
    }

    public ISignal<KeyValuePair<string, IRemoteChannel>> AgentConnected { get; }

    public virtual void Accept(RemoteTask remoteTask, IDictionary<string, string> attributes, XmlReader reader, IRemoteChannel remoteChannel) =>
      AgentConnected.Fire(new KeyValuePair<string, IRemoteChannel>(attributes["id"], remoteChannel));
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Launch
{
  [Flags]
  public enum UnitTestLaunchStatus
  {
    None = 0,
    Building = 1,
    Running = 2,
    Stopped = 4,
    Aborted = 8,
    Finished = 16,
  }

  [Flags]
  public enum UnitTestLaunchStageStatus
  {
    None = 0,
    Running = 1,
    Stopped = 2,
    Aborted = 4,
    Starting = 8,
    Error = 16,
    Done = 32,
  }

  public static class LaunchStatusExtensions
  {
    public static bool Has(this UnitTestLaunchStageStatus status, UnitTestLaunchStageStatus flag) => (status & flag) == flag;
  }

  public class UnitTestLaunchOutput
  {
    public void Info(string text) => Log.Write("launch", text);
    public void Error(string text) => Log.Write("launch", "error: " + text);
    public void Info(string format, params object[] args) => Info(string.Format(format, args));
    public void Error(string format, params object[] args) => Error(string.Format(format, args));
    public void Verbose(string text) { }
  }

  public interface IUnitTestLaunch
  {
    IUnitTestSession Session { get; }
    ISolution Solution { get; }
    Lifetime Lifetime { get; }
    UnitTestLaunchOutput Output { get; }
    IHostProvider HostProvider { get; }
    IProperty<UnitTestLaunchStatus> Status { get; }
    IProperty<UnitTestLaunchStageStatus> StageStatus { get; }
    void Abort();
    void PutData<T>(Key<T> key, T value);
  }

  public class UnitTestLaunch : IUnitTestLaunch
  {
    internal UnitTestLaunch(UnitTestSession session, ISolution solution, IHostProvider provider, LifetimeDefinition definition)
    {
      Session = session;
      Solution = solution;
      HostProvider = provider;
      Definition = definition;
      Status = new Property<UnitTestLaunchStatus>(definition.Lifetime, "UnitTestLaunch.Status");
      StageStatus = new Property<UnitTestLaunchStageStatus>(definition.Lifetime, "UnitTestLaunch.StageStatus");
    }

    internal LifetimeDefinition Definition { get; }
    internal bool IsAborted { get; set; }
    internal System.Threading.CancellationTokenSource OnAbort { get; } = new System.Threading.CancellationTokenSource();
    internal Dictionary<string, object> Data { get; } = new Dictionary<string, object>();

    /// <summary>Stops the launch: no further stage or run starts, and a running stage hears it.</summary>
    public void Abort()
    {
      Output.Info("Aborting");
      IsAborted = true;
      OnAbort.Cancel();
    }

    public void PutData<T>(Key<T> key, T value) => Data[key.Name] = value;
    public IUnitTestSession Session { get; }
    public ISolution Solution { get; }
    public Lifetime Lifetime => Definition.Lifetime;
    public UnitTestLaunchOutput Output { get; } = new UnitTestLaunchOutput();
    public IHostProvider HostProvider { get; }
    public IProperty<UnitTestLaunchStatus> Status { get; }
    public IProperty<UnitTestLaunchStageStatus> StageStatus { get; }
  }

  public interface IUnitTestRun
  {
    string Id { get; }
    IUnitTestLaunch Launch { get; }
    IReadOnlyList<IUnitTestElement> Elements { get; }
    IUnitTestRunStrategy RunStrategy { get; }
    RemoteTask GetRemoteTaskForElement(IUnitTestElement element);
  }

  /// <summary>The tests of one project and target framework in a launch.</summary>
  public class UnitTestRun : IUnitTestRun
  {
    internal UnitTestRun(UnitTestLaunch launch, Project project, TargetFrameworkId targetFrameworkId, List<UnitTestElement> tests)
    {
      Id = Guid.NewGuid().ToString("N");
      Launch = launch;
      Project = project;
      TargetFrameworkId = targetFrameworkId;
      Tests = tests;
      RunStrategy = tests[0].GetRunStrategy(launch.HostProvider);
    }

    public string Id { get; }
    public IUnitTestLaunch Launch { get; }
    public IReadOnlyList<IUnitTestElement> Elements => Tests;
    public IUnitTestRunStrategy RunStrategy { get; }
    internal Project Project { get; }
    internal TargetFrameworkId TargetFrameworkId { get; }
    internal List<UnitTestElement> Tests { get; }
    internal TaskCompletionSource<IRemoteChannel> Connected { get; } = new TaskCompletionSource<IRemoteChannel>();

    public RemoteTask GetRemoteTaskForElement(IUnitTestElement element) => new RemoteTask(Id + ":" + element.Id.Id);

    /// <summary>Records a test's result, as the task runner reports it.</summary>
    public void Report(IUnitTestElement test, bool passed, string message)
    {
      message = message == null ? null : System.Text.RegularExpressions.Regex.Replace(message, "\\s*\\n\\s*", " ");
      Launch.Output.Info(test + ": " + (passed ? "passed" : "failed: " + message));
      Launch.Solution.GetComponent<UnitTestResultManager>().SetResult(Launch.Session, test, new UnitTestResult(passed ? UnitTestStatus.Success : UnitTestStatus.Failed, message, false));
    }
  }

  /// <summary>Runs a launch: builds, starts a task runner for each project and target framework through the host's controller,
  /// runs its tests once its agent connects, and ends the launch when the controller is done.</summary>
  [SolutionComponent]
  public class UnitTestLauncher
  {
    private readonly Solution mySolution;
    private readonly UnitTestSessionRepository mySessions;
    private readonly SolutionBuilder myBuilder;
    private readonly TaskRunnerAgentEventsListener myListener;
    private readonly UnitTestResultManager myResults;
    private readonly IShellLocks myLocks;
    private readonly UnitTestElementRepository myElements;

    public UnitTestLauncher(Solution solution, UnitTestSessionRepository sessions, SolutionBuilder builder, TaskRunnerAgentEventsListener listener,
      UnitTestResultManager results, IShellLocks locks, UnitTestElementRepository elements)
    {
      mySolution = solution;
      mySessions = sessions;
      myBuilder = builder;
      myListener = listener;
      myResults = results;
      myLocks = locks;
      myElements = elements;
    }

    /// <summary>Stops the session's launch: no further run starts, and its host hears that it was aborted.</summary>
    public void Abort(UnitTestSession session)
    {
      var launch = (UnitTestLaunch) session?.Launch.Value ?? throw new InvalidOperationException("No launch is running");
      launch.Abort();
    }

    /// <summary>Runs the tests in a new launch of the session, through its stages: the build and the discovery, which the
    /// configurator may change, then the runs; with <paramref name="select"/>, of the tests only those it takes once the stages
    /// are done.</summary>
    public UnitTestLaunch Launch(UnitTestSession session, IEnumerable<IUnitTestElement> elements, IHostProvider provider,
      Action<IUnitTestLaunch, IList<Stages.IUnitTestLaunchStage>> configurator = null, Func<IUnitTestElement, bool> select = null)
    {
      // a test that the host can't run is left out, as the IDE doesn't offer it
      bool Available(UnitTestElement test)
      {
        if (provider.GetAvailability(test) == HostProviderAvailability.Available) return true;
        Log.Write("launch", provider.ID + " is not available for " + test + ": " + provider.GetAvailability(test));
        return false;
      }
      var tests = elements.SelectMany(element => element.Children.Count == 0 ? new[] { element } : element.Children).Cast<UnitTestElement>().Distinct().Where(Available).ToList();
      if (tests.Count == 0) return null;
      if (session.Launch.Value != null) throw new InvalidOperationException("Session " + session.Name.Value + " is running");
      foreach (var test in tests.Where(test => !session.Elements.Contains(test))) session.Elements.Add(test);
      mySessions.Activate(session);
      var launch = new UnitTestLaunch(session, mySolution, provider, Lifetimes.Define(session.Lifetime));
      List<UnitTestRun> runs = null;
      void Start()
      {
        foreach (var test in tests) myResults.SetResult(session, test, new UnitTestResult(UnitTestStatus.Pending, null, false));
        if (tests.Count > 0) launch.Output.Info(provider.ID + " " + tests.Count + " test(s) in session " + session.Name.Value);
        runs = tests.GroupBy(test => Pair.Of((Project) test.Id.Project, test.Id.TargetFrameworkId))
          .Select(run => new UnitTestRun(launch, run.Key.First, run.Key.Second, run.ToList())).ToList();
      }
      if (select == null) Start();
      session.Launch.Value = launch;
      launch.Status.Value = UnitTestLaunchStatus.Building;
      launch.StageStatus.Value = UnitTestLaunchStageStatus.Running;
      var controller = (TaskRunnerHostControllerBase) provider.CreateHostController(launch);
      var stages = new List<Stages.IUnitTestLaunchStage>
      {
        new Stages.BuildStage(launch, provider.SuppressBuild() ? null : myBuilder, tests.Select(test => (Project) test.Id.Project).Distinct()),
        new Stages.DiscoveryStage(myElements, myLocks),
      };
      configurator?.Invoke(launch, stages);
      myListener.AgentConnected.Advise(launch.Lifetime, agent => runs?.FirstOrDefault(run => run.Id == agent.Key)?.Connected.TrySetResult(agent.Value));
      myLocks.Tasks.Factory.StartNew(() =>
      {
        foreach (var stage in stages.TakeWhile(_ => !launch.IsAborted))
        {
          try { stage.Run(launch.OnAbort.Token, launch.OnAbort.Token).Wait(); }
          catch (Exception) { launch.IsAborted = true; }
        }
        if (select != null && !launch.IsAborted)
        {
          // with the tests that joined the session in the discovery
          tests = tests.Concat(session.Elements.Cast<UnitTestElement>().Except(tests).Where(Available)).Where(test => select(test)).ToList();
          if (tests.Count == 0) launch.Output.Info("Nothing to run in session " + session.Name.Value);
          Start();
        }
        launch.Status.Value = UnitTestLaunchStatus.Running;
        foreach (var run in (runs ?? new List<UnitTestRun>()).Where(run => !launch.IsAborted))
        {
          controller.StartRun(run).Wait();
          if (!run.Connected.Task.Wait(TimeSpan.FromMinutes(1))) throw new TimeoutException("No task runner connected for run " + run.Id);
          run.Connected.Task.Result.Execute(run);
        }
      }).ContinueWith(task =>
      {
        if (task.Exception != null)
        {
          launch.Output.Error(task.Exception.GetBaseException().Message);
          launch.IsAborted = true;
        }
        if (launch.IsAborted)
        {
          controller.Aborted();
          foreach (var test in tests.Where(test => runs != null && myResults.GetResult(test, session).Status.GetCurrentStatus() == UnitTestStatus.Pending))
            myResults.SetResult(session, test, new UnitTestResult(UnitTestStatus.Aborted, null, false));
        }
        controller.BeforeLaunchFinished().ContinueWith(_ => Idle.Post(() =>
        {
          launch.Output.Info("Launch finished");
          launch.Status.Value = UnitTestLaunchStatus.Stopped | UnitTestLaunchStatus.Finished | (launch.IsAborted ? UnitTestLaunchStatus.Aborted : 0);
          launch.StageStatus.Value = UnitTestLaunchStageStatus.Stopped | (launch.IsAborted ? UnitTestLaunchStageStatus.Aborted : 0);
          session.Launch.Value = null;
          launch.Definition.Terminate();
        }));
      }, myLocks.Tasks.Scheduler);
      return launch;
    }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Actions
{
  using JetBrains.Application.UI.ActionsRevised.Menu;

  /// <summary>Runs the tests of the data context (selected tests, a file, a project) with the action's host, in a new session,
  /// or in the session whose context menu it is.</summary>
  public abstract class UnitTestRunFromContextAction : IExecutableAction
  {
    protected virtual IHostProvider GetHostProvider() => UnitTestHost.Instance.GetProvider("Process");

    public virtual void Execute(IDataContext context)
    {
      var tests = (UnitTestsDataContext) context;
      var sessions = tests.Solution.GetComponent<UnitTestSessionRepository>();
      var name = tests.Elements.Count == 1 ? tests.Elements[0].ShortName : "Tests from context";
      var session = tests.Session ?? sessions.Sessions.FirstOrDefault(existing => existing.Name.Value == name) ?? sessions.Create(name, madeFrom: tests.Names);
      tests.Solution.GetComponent<UnitTestLauncher>().Launch(session, Elements(tests), GetHostProvider());
    }

    protected virtual IEnumerable<IUnitTestElement> Elements(UnitTestsDataContext context) => context.Elements;
  }

  /// <summary>Runs the selected tests once in each target framework of their projects.</summary>
  public abstract class UnitTestRunInAllTargetFrameworksBase : UnitTestRunFromContextAction
  {
    protected override IEnumerable<IUnitTestElement> Elements(UnitTestsDataContext context)
    {
      var repository = context.Solution.GetComponent<UnitTestElementRepository>();
      return context.Elements.SelectMany(element => ((Project) element.Id.Project).TargetFrameworkIds
        .SelectMany(framework => repository.Find(element.Id.Id + "@" + framework)));
    }
  }

  public abstract class UnitTestRunSolutionActionsBase : IExecutableAction
  {
    protected virtual IHostProvider GetHostProvider() => UnitTestHost.Instance.GetProvider("Process");

    public void Execute(IDataContext context)
    {
      var solution = ((UnitTestsDataContext) context).Solution;
      var sessions = solution.GetComponent<UnitTestSessionRepository>();
      var session = sessions.Sessions.FirstOrDefault(existing => existing.Name.Value == "All tests from Solution") ?? sessions.Create("All tests from Solution", madeFrom: new string[0]);
      solution.GetComponent<UnitTestLauncher>().Launch(session, solution.GetComponent<UnitTestElementRepository>().Elements.Where(element => element.Parent == null), GetHostProvider());
    }
  }

  public class UnitTestContextMenuActionGroup { }
  public class UnitTestRunFromContextActionGroup { }
  public class UnitTestRunSolutionActionsActionGroup { }
  public class UnitTestSessionContextMenuRunFromContextActionGroup { }
}

namespace JetBrains.ReSharper.UnitTestFramework.Session.Actions
{
  using JetBrains.Application.UI.ActionsRevised.Menu;
  using JetBrains.ReSharper.UnitTestFramework.Actions;

  /// <summary>Runs every test of the current session with the descriptor's host.</summary>
  public abstract class UnitTestSessionRunAllActionBase : IExecutableAction
  {
    protected virtual IHostProviderDescriptor GetHostProviderDescriptor() => null;

    public void Execute(IDataContext context)
    {
      var solution = ((UnitTestsDataContext) context).Solution;
      var session = solution.GetComponent<UnitTestSessionRepository>().Current ?? throw new InvalidOperationException("No current session");
      solution.GetComponent<UnitTestLauncher>().Launch(session, session.Elements.ToList(), GetHostProviderDescriptor().Provider);
    }
  }

  public class UnitTestSessionRunAllActionGroup { }
}

namespace JetBrains.Application.UI.ActionsRevised.Menu
{
  using JetBrains.ReSharper.UnitTestFramework;
  using JetBrains.ReSharper.UnitTestFramework.Session;

  [AttributeUsage(AttributeTargets.Class)]
  public class ActionAttribute : Attribute
  {
    public ActionAttribute(string text) { Text = text; }
    public string Text { get; set; }
    public int Id { get; set; }
    public string Description { get; set; }
    public string[] VsShortcuts { get; set; }
    public string[] IdeaShortcuts { get; set; }
    public Type Icon { get; set; }
  }

  public enum ActionGroupInsertStyles
  {
    Embedded,
    Submenu,
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ActionGroupAttribute : ActionAttribute
  {
    public ActionGroupAttribute(ActionGroupInsertStyles insertStyles) : base(null) { InsertStyles = insertStyles; }
    public ActionGroupInsertStyles InsertStyles { get; }
  }

  public interface IInsertFirst<TGroup> { }
  public interface IInsertLast<TGroup> { }

  public interface IExecutableAction
  {
    void Execute(IDataContext context);
  }

  /// <summary>What an action is given: the open solution, the selected tests, and the session whose context menu it is.</summary>
  public class UnitTestsDataContext : IDataContext
  {
    public UnitTestsDataContext(ISolution solution, IList<string> names, IList<IUnitTestElement> elements, UnitTestSession session)
    {
      Solution = solution;
      Names = names;
      Elements = elements;
      Session = session;
    }

    public ISolution Solution { get; }
    /// <summary>The names that the tests were found by.</summary>
    public IList<string> Names { get; }
    public IList<IUnitTestElement> Elements { get; }
    public UnitTestSession Session { get; }
  }
}

namespace JetBrains.Application.UI.Actions.ActionManager
{
  public class ActionManagerNamespace { }
}

namespace JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu
{
  public class ActionSystemNamespace { }
}

namespace JetBrains.ReSharper.Feature.Services.Actions
{
  public class FeatureActionsNamespace { }
}

namespace JetBrains.ReSharper.Feature.Services.Menu
{
  public class IntoSolutionItemGroup_Test { }
}

namespace JetBrains.UI.Icons
{
  public class IconId
  {
    public IconId(string name) { Name = name; }
    public string Name { get; }
    public override string ToString() => Name;
  }
}

namespace JetBrains.Metadata.Access
{
  public enum TargetPlatform
  {
    x86,
    x64,
    AnyCpu,
  }

  public static class TargetPlatformExtensions
  {
    /// <summary>
    /// In this stub the file is never read, and the flag is ignored: every path gives AnyCpu. The
    /// platform reads the target platform from the assembly at the path.
    /// </summary>
    public static TargetPlatform GetTargetPlatform(this FileSystemPath path, bool unused) => TargetPlatform.AnyCpu;
  }
}
