// Stand-in for the coverage profiler and its host (JetBrains.Profiler.*, ProfilingInstance, dotCover.Core.ProfilerLauncher,
// the task-runner host controller of JetBrains.Common.UnitTesting): a started "task runner" is an in-process instance that
// connects its agent by the id on its command line, compiles the run's projects with a hit counter before each statement that
// the filters admit, runs the tests by reflection and hands over a snapshot file (this stand-in's own format).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using IdeShell;
using IdeShell.Execution;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Common.UnitTesting.ControlKindProviders.ControlKindProviders;
using JetBrains.Common.UnitTesting.ControlKindProviders.ControlKindProviders.VanillaMsTests;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Infrastructure.Model.Interface;
using JetBrains.dotCover.Core.ProfilerLauncher.Model.Interface;
using JetBrains.dotCover.DataAccess.SnapshotCore.Dal.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Metadata.Access;
using JetBrains.Profiler.Configuration.Options;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Snapshot.Interface.Storage;
using JetBrains.ProfilingInstance;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.ReSharper.UnitTesting.MSTest.Provider.Execution;
using JetBrains.Util;

namespace JetBrains.Profiler.Configuration.Options
{
  public enum ControlKind
  {
    None,
    UnitTest,
    VanillaMsTest,
  }
}

namespace JetBrains.Profiler.Profile
{
  public enum LogSource
  {
    Core,
    PdbServer,
  }
}

namespace JetBrains.Profiler.Identities
{
  public class CoreIdentity { }
}

namespace JetBrains.Profiler.Snapshot.Interface.Storage
{
  public class FileSystemStorageDescriptor
  {
    public FileSystemStorageDescriptor(FileSystemPath path) { Path = path; }
    public FileSystemPath Path { get; }
  }
}

namespace JetBrains.Profiler.Host
{
  public class AlertEventArgs { }

  public class LogDoneEventArgs
  {
    public Profile.LogSource LogSource { get; set; }
    public FileSystemPath LogFile { get; set; }
  }

  public class SnapshotDoneEventArgs
  {
    public SnapshotDoneEventArgs(FileSystemPath indexFile) { IndexFile = indexFile; }
    public FileSystemPath IndexFile { get; }
  }

  public class ProfileeProcessInfo
  {
    public ProfileeProcessInfo(string executable) { Executable = executable; }
    public string Executable { get; }
  }

  public class ExitCodeGetter { }

  public interface IProfilerResultsHandler
  {
    void OnHostAlert(AlertEventArgs args);
    void OnCoreAlert(AlertEventArgs args, int processId, string executable);
    void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo);
    void OnLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo);
    void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo processInfo);
    void OnProfilingFinished(ExitCodeGetter exitCodeGetter);
  }
}

namespace JetBrains.ProfilingInstance
{
  public interface IMeasureProfilingInstance
  {
    int ProcessId { get; }
    void AddProfilerResultsHandler(Lifetime lifetime, IProfilerResultsHandler handler);
    void KillAllCores();
  }
}

namespace JetBrains.dotCover.Core.ProfilerLauncher.Model.Interface
{
  public enum ConfigurationContext
  {
    TaskRunner,
    UnitTesting,
  }

  public interface ICoverageConfiguration
  {
    void SetFilters(CoverageFilterSet filters);
    void SetAttributeFilters(AttributeFilterSet filters);
    void SetControlKindSettings(ControlKind controlKind, string remoteEndPoint);
    void SetUseNGenImages(bool useNGenImages);
    void SetStandaloneArgument(string executable, string arguments, string workingDirectory);
    void SetStandaloneArgument(string executable, string arguments, string workingDirectory, bool unused, string unusedToo);
    void SetSymbolSearchPolicy(bool useSymbolServer, bool useNearExecutable, bool useSystemPaths);
    void SetFinishProfilingAutomaticallyTimeout(int seconds);
    void SetSymbolSearchPaths(string[] paths);
    void SetMetroArgument(string packageFullName);
  }

  public interface IConfigurationFactory
  {
    ICoverageConfiguration CreateConfiguration(ConfigurationContext context);
  }

  /// <summary>Reads log masks: a logger name, with <c>*</c> as a wildcard, optionally followed by <c>=</c> and a level.</summary>
  public static class CoreLogMaskParser
  {
    public static string[] Parse(string[] masks) =>
      masks.All(mask => Regex.IsMatch(mask, "^[A-Za-z*][A-Za-z0-9_.*]*(=(Trace|Verbose|Info|Warn|Error))?$")) ? masks : throw new FormatException("Incorrect log mask");
  }

  public static class PdbServerLogMaskParser
  {
    public static string[] Parse(string[] masks) => CoreLogMaskParser.Parse(masks);
  }

  public interface IProfilerLauncher
  {
    IMeasureProfilingInstance StartProfiling(ICoverageConfiguration configuration, IProfilerResultsHandler handler);
    IMeasureProfilingInstance StartProfiling(ICoverageConfiguration configuration, IProfilerResultsHandler handler, object unused, object unusedToo);
  }
}

namespace JetBrains.dotCover.Core.ProfilerLauncher.Model
{
  public class CoverageConfiguration : ICoverageConfiguration
  {
    public ConfigurationContext Context { get; set; }
    public string[] CoreLogMasks { get; set; } = new string[0];
    public string[] PdbServerLogMasks { get; set; } = new string[0];
    public CoverageFilterSet Filters { get; private set; }
    public AttributeFilterSet AttributeFilters { get; private set; }
    public ControlKind ControlKind { get; private set; }
    public bool UseNGenImages { get; private set; } = true;
    public string Executable { get; private set; }
    public string Arguments { get; private set; }

    public void SetFilters(CoverageFilterSet filters) => Filters = filters;
    public void SetAttributeFilters(AttributeFilterSet filters) => AttributeFilters = filters;
    public void SetControlKindSettings(ControlKind controlKind, string remoteEndPoint) => ControlKind = controlKind;
    public void SetUseNGenImages(bool useNGenImages) => UseNGenImages = useNGenImages;

    public void SetStandaloneArgument(string executable, string arguments, string workingDirectory)
    {
      Executable = executable;
      Arguments = arguments;
    }

    public void SetStandaloneArgument(string executable, string arguments, string workingDirectory, bool unused, string unusedToo) =>
      SetStandaloneArgument(executable, arguments, workingDirectory);

    /// <summary>
    /// In this stub, the symbol search policy, the automatic finish timeout and the symbol search
    /// paths are dropped and change nothing in a run. dotCover's configuration keeps them for the
    /// profiler it starts.
    /// </summary>
    public void SetSymbolSearchPolicy(bool useSymbolServer, bool useNearExecutable, bool useSystemPaths) { }
    public void SetFinishProfilingAutomaticallyTimeout(int seconds) { }
    public void SetSymbolSearchPaths(string[] paths) { }
    public void SetMetroArgument(string packageFullName) => Executable = packageFullName;

    /// <summary>Whether the filters let the profiler count a method's statements.</summary>
    public bool Admits(CodeUnit unit)
    {
      bool Mask(string mask, string value) => Regex.IsMatch(value ?? "", "^" + Regex.Escape(mask ?? "*").Replace("\\*", ".*").Replace("\\?", ".") + "$");
      var method = unit.Method.Split('(')[0];
      bool Matches(CoverageFilter filter) => filter.IsEnabled && Mask(filter.ModuleMask, unit.Module) &&
        Mask(filter.ClassMask, (unit.Namespace.Length > 0 ? unit.Namespace + "." : "") + unit.Type) && Mask(filter.FunctionMask, method);
      var include = Filters?.IncludeFilters.Where(filter => filter.IsEnabled).ToList() ?? new List<CoverageFilter>();
      return (include.Count == 0 || include.Any(Matches)) && !(Filters?.ExcludeFilters.Any(Matches) ?? false) &&
        !unit.Attributes.Any(attribute => AttributeFilters?.ExcludeFilters.Any(filter => filter.IsEnabled && Mask(filter.ClassMask, attribute)) ?? false);
    }
  }

  [ShellComponent]
  public class ConfigurationFactory : IConfigurationFactory
  {
    public ConfigurationFactory(Shared.Logging.ILoggerProvider loggerProvider) { }

    public virtual ICoverageConfiguration CreateConfiguration(ConfigurationContext context) =>
      new CoverageConfiguration { Context = context, CoreLogMasks = GetDefaultCoreLogMasks(), PdbServerLogMasks = GetDefaultPdbServerLogMasks() };

    protected virtual string[] GetDefaultCoreLogMasks() => EmptyArray<string>.Instance;
    protected virtual string[] GetDefaultPdbServerLogMasks() => EmptyArray<string>.Instance;
  }

  /// <summary>Starts a task runner under the profiler: an in-process instance whose agent connects by the id on its command line.</summary>
  [ShellComponent]
  public class ProfilerLauncher : IProfilerLauncher
  {
    /// <summary>
    /// In this stub, process ids are counted up from 4000 and name no operating-system process.
    /// dotCover's launcher reports the id of the profiled process it started.
    /// </summary>
    private static int ourNextProcessId = 4000;

    public IMeasureProfilingInstance StartProfiling(ICoverageConfiguration configuration, IProfilerResultsHandler handler) =>
      StartProfiling(configuration, handler, null, null);

    public IMeasureProfilingInstance StartProfiling(ICoverageConfiguration configuration, IProfilerResultsHandler handler, object unused, object unusedToo)
    {
      var config = (CoverageConfiguration) configuration;
      var instance = new MeasureProfilingInstance(ourNextProcessId++, config, handler);
      Log.Write("profiler", "StartProfiling " + Path.GetFileName(config.Executable) + " (pid " + instance.ProcessId + "): filters " +
        Describe(config.Filters) + ", attribute filters " + (config.AttributeFilters == null ? "none" : string.Join(", ", config.AttributeFilters.ExcludeFilters.Select(filter => filter.ClassMask))) +
        ", NGen " + (config.UseNGenImages ? "on" : "off") + (config.CoreLogMasks.Length + config.PdbServerLogMasks.Length == 0 ? "" :
          ", log masks Core [" + string.Join(";", config.CoreLogMasks) + "] PdbServer [" + string.Join(";", config.PdbServerLogMasks) + "]"));
      var id = Regex.Match(config.Arguments ?? "", "--id=(\\S+)").Groups[1].Value;
      var port = Regex.Match(config.Arguments ?? "", "--port=(\\d+)");
      var server = port.Success ? UnitTestServer.ByPort(int.Parse(port.Groups[1].Value)) : null;
      server?.Listener.Accept(new RemoteTask(id), new Dictionary<string, string> { { "id", id } }, null, instance);
      return instance;
    }

    private static string Describe(CoverageFilterSet filters) => filters == null ? "none" :
      "+[" + string.Join(", ", filters.IncludeFilters.Where(filter => filter.IsEnabled).Select(filter => filter.ModuleMask + ":" + filter.ClassMask)) + "] -[" +
      string.Join(", ", filters.ExcludeFilters.Where(filter => filter.IsEnabled).Select(filter => filter.ModuleMask + ":" + filter.ClassMask)) + "]";
  }

  /// <summary>A task runner under the profiler. Its agent runs the tests of the run it is given, then the process ends.</summary>
  internal class MeasureProfilingInstance : IMeasureProfilingInstance, IRemoteChannel
  {
    private readonly CoverageConfiguration myConfiguration;
    private readonly List<IProfilerResultsHandler> myHandlers = new List<IProfilerResultsHandler>();
    private bool myFinished;

    public MeasureProfilingInstance(int processId, CoverageConfiguration configuration, IProfilerResultsHandler handler)
    {
      ProcessId = processId;
      myConfiguration = configuration;
      myHandlers.Add(handler);
    }

    public int ProcessId { get; }

    public void AddProfilerResultsHandler(Lifetime lifetime, IProfilerResultsHandler handler)
    {
      lock (myHandlers) myHandlers.Add(handler);
      lifetime.AddAction(() => { lock (myHandlers) myHandlers.Remove(handler); });
    }

    /// <summary>
    /// In this stub, nothing is stopped: the call only logs and reports the end to the handlers.
    /// dotCover's profiling instance ends the profiled processes.
    /// </summary>
    public void KillAllCores()
    {
      Log.Write("profiler", "killed " + Path.GetFileName(myConfiguration.Executable) + " (pid " + ProcessId + ")");
      Finish();
    }

    private void Finish()
    {
      lock (myHandlers)
      {
        if (myFinished) return;
        myFinished = true;
      }
      foreach (var handler in Handlers) handler.OnProfilingFinished(new ExitCodeGetter());
    }

    private IEnumerable<IProfilerResultsHandler> Handlers
    {
      get { lock (myHandlers) return myHandlers.ToList(); }
    }

    public void Execute(UnitTestRun run) => TaskRunnerChannel.Execute(run, myConfiguration, snapshot =>
    {
      foreach (var handler in Handlers)
        handler.OnSnapshotDone(new SnapshotDoneEventArgs(snapshot), new ProfileeProcessInfo(Path.GetFileName(myConfiguration.Executable)));
      Finish();
    });
  }
}

namespace IdeShell
{
  using JetBrains.dotCover.Core.ProfilerLauncher.Model;

  /// <summary>A task runner's agent: it runs a run's tests, and with a coverage configuration writes what each test executed.</summary>
  public class TaskRunnerChannel : IRemoteChannel
  {
    public void Execute(UnitTestRun run) => Execute(run, null, null);

    internal static void Execute(UnitTestRun run, CoverageConfiguration configuration, Action<FileSystemPath> snapshotDone)
    {
      var tests = run.Elements.Cast<UnitTestElement>().ToList();
      var project = (Project) run.Elements[0].Id.Project;
      var result = CoverageRun.Execute(new List<SourceProject> { project.ToSourceProject() },
        configuration == null ? (Func<CodeUnit, bool>) (_ => false) : configuration.Admits, tests.Select(test => test.Test).ToList());
      foreach (var error in result.Errors) run.Launch.Output.Error(error);
      var outcomes = tests.Select(test => Pair.Of(test, result.Results.FirstOrDefault(r => r.Test.ClassName == test.Test.ClassName && r.Test.MethodName == test.Test.MethodName))).ToList();
      foreach (var outcome in outcomes)
        run.Report(outcome.First, outcome.Second?.Passed ?? false, outcome.Second == null ? "not run" : outcome.Second.Message);
      if (configuration == null || result.Errors.Count > 0)
      {
        snapshotDone?.Invoke(null);
        return;
      }
      var generator = configuration.ControlKind == ControlKind.VanillaMsTest
        ? run.Launch.Solution.GetComponent<IGroupIdGeneratorFactory>().TryCreate(run) : null;
      var file = Path.Combine(Path.GetTempPath(), "dotCover-" + Guid.NewGuid().ToString("N") + ".dcvr");
      new XDocument(new XElement("CoverageSnapshot",
        result.Statements.Select(statement =>
        {
          var element = JetBrains.dotCover.Core.Workspaces.Model.Interface.StatementRecord.Of(statement).Write();
          element.Add(new XAttribute("Index", statement.Index));
          return element;
        }),
        outcomes.Where(outcome => outcome.Second != null).Select(outcome => new XElement("Group",
          new XAttribute("Name", generator?.GenerateGroupId(outcome.First.Id.Id) ?? run.GetRemoteTaskForElement(outcome.First).Id),
          new XAttribute("Hits", string.Join(" ", outcome.Second.Hits.OrderBy(hit => hit))))))).Save(file);
      snapshotDone?.Invoke(FileSystemPath.Parse(file));
    }
  }
}

namespace JetBrains.Common.UnitTesting.HostController
{
  [SolutionComponent]
  public class ProfilerPacketHandler { }

  /// <summary>The host's controller for runs under the profiler: a run's task runner is started by <see cref="StartTaskRunnerProfiling"/>.</summary>
  public abstract class ProfilerTaskRunnerHostController : TaskRunnerHostControllerBase
  {
    protected ProfilerTaskRunnerHostController(ILogger logger, IUnitTestLaunch launch, ProfilerPacketHandler packetHandler, IThreading threading) : base(launch)
    {
      Logger = logger;
    }

    public ILogger Logger { get; }
    public abstract string HostId { get; }
    public abstract TaskRunnerClientControllerInfo ClientControllerInfo { get; }

    protected abstract Task<IMeasureProfilingInstance> StartTaskRunnerProfiling(IUnitTestRun run, FileSystemPath runnerPath, string runnerCommandLineArgs,
      FileSystemPath workingDirectory, IUnitTestRunStrategy strategy);

    protected virtual Task<IMeasureProfilingInstance> StartMetroTestsProfiling(IUnitTestRun run, string packageFullName) =>
      throw new NotSupportedException("No Windows Store tests here");

    internal override Task StartRun(UnitTestRun run)
    {
      var solution = run.Launch.Solution;
      var server = solution.GetComponent<UnitTestServer>();
      var runnerPath = solution.GetComponent<ITaskRunner>().GetExecutablePath(run.TargetFrameworkId.ToString(), TargetPlatform.AnyCpu);
      var configuration = new TaskExecutorConfiguration();
      CustomizeConfiguration(run, configuration);
      // the task runner would run the tests from a copy of their folder
      if (configuration.ShadowCopy)
        IdeShell.Log.Write("task runner", "shadow copy" + (configuration.ShadowCopyAllFiles ? " of all files" : "") + (configuration.ShadowCopySymbols ? " with symbols" : ""));
      return StartTaskRunnerProfiling(run, runnerPath, TaskRunnerCommandLineBuilder.BuildCommandLine(run.Id, server.PortNumber, server.GetLoggingFolderInternal()),
        runnerPath.Directory, run.RunStrategy);
    }
  }
}

namespace JetBrains.Common.UnitTesting.ControlKindProviders.ControlKindProviders
{
  public enum ControlKindProviderMode
  {
    UnitTesting,
    ContinuousTesting,
  }

  public class ControlKindSettings
  {
    public ControlKindSettings(ControlKind controlKind) { ControlKind = controlKind; }
    public ControlKind ControlKind { get; }
    public string RemoteEndPoint => null;
  }

  public interface IControlKindProvider
  {
    void RegisterLaunch(IUnitTestLaunch launch, ControlKindProviderMode mode);
    ControlKindSettings GetSettings(IUnitTestRun run);
  }

  /// <summary>How the profiler is told where a test starts and ends: vanilla MSTest runs name their groups themselves.</summary>
  [SolutionComponent]
  public class ControlKindProvider : IControlKindProvider
  {
    public void RegisterLaunch(IUnitTestLaunch launch, ControlKindProviderMode mode) { }

    public ControlKindSettings GetSettings(IUnitTestRun run) =>
      new ControlKindSettings(run.RunStrategy is MsTestRunStrategyBase ? ControlKind.VanillaMsTest : ControlKind.UnitTest);
  }
}

namespace JetBrains.Common.UnitTesting.ControlKindProviders.ControlKindProviders.VanillaMsTests
{
  public interface IGroupIdGenerator
  {
    string GenerateGroupId(string id);
    string DefaultGroupId { get; }
  }

  public interface IGroupIdGeneratorFactory
  {
    IGroupIdGenerator TryCreate(IUnitTestRun run);
  }

  [SolutionComponent]
  public class NullGroupIdGeneratorFactory : IGroupIdGeneratorFactory
  {
    public IGroupIdGenerator TryCreate(IUnitTestRun run) => null;
  }
}

namespace JetBrains.dotCover.Core.Infrastructure.Model.Interface
{
  public interface ICommandLineParametersProvider
  {
    bool KeepIntermediateData { get; }
  }

  public interface IConfiguratorFacade
  {
    bool IsAdditionalConfigurationRequested();
    ICoverageConfiguration EditConfiguration(ICoverageConfiguration configuration, ConfigurationContext context);
  }

  /// <summary>The IDE was started without the engine's command-line switches, and no one asked to edit configurations.</summary>
  [ShellComponent]
  public class CommandLineParametersProvider : ICommandLineParametersProvider, IConfiguratorFacade
  {
    public bool KeepIntermediateData => false;
    public bool IsAdditionalConfigurationRequested() => false;
    public ICoverageConfiguration EditConfiguration(ICoverageConfiguration configuration, ConfigurationContext context) => configuration;
  }
}

namespace JetBrains.dotCover.DataAccess.SnapshotCore.Dal.Interface
{
  public interface ICoverageSnapshotManager
  {
    bool TryDelete(FileSystemStorageDescriptor descriptor);
    void Move(FileSystemStorageDescriptor from, FileSystemStorageDescriptor to, IProgressIndicator progress);
  }

  [ShellComponent]
  public class CoverageSnapshotManager : ICoverageSnapshotManager
  {
    public bool TryDelete(FileSystemStorageDescriptor descriptor)
    {
      if (!descriptor.Path.ExistsFile) return false;
      File.Delete(descriptor.Path.FullPath);
      return true;
    }

    public void Move(FileSystemStorageDescriptor from, FileSystemStorageDescriptor to, IProgressIndicator progress) => File.Move(from.Path.FullPath, to.Path.FullPath);
  }
}

namespace JetBrains.dotCover.UnitTesting.ClientController
{
  public class CoverageTaskRunnerClientController : ITaskRunnerClientController { }
}

namespace JetBrains.dotCover.Shared.SolutionModel.Url
{
  public class SolutionModelUrl { }
}

namespace JetBrains.dotCover.Shared.Tasks
{
  public static class TaskExtensions
  {
    /// <summary>Makes the task a child of the one running now, so that its failure fails that one.</summary>
    public static void AttachToParentWithExceptionPropagation(this Task task) =>
      task.ContinueWith(t => { if (t.Exception != null) throw t.Exception; }, TaskContinuationOptions.AttachedToParent);
  }
}
