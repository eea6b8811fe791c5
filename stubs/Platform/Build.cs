// Stand-in for the IDE platform's solution builder (JetBrains.ProjectModel.Features.SolutionBuilders) and solution load
// tasks: projects are compiled with Roslyn into bin/Debug/<tfm>/<AssemblyName>.dll.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IdeShell;
using IdeShell.Execution;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;

namespace JetBrains.ProjectModel.Features.SolutionBuilders
{
  public enum BuildRunState
  {
    Queued,
    Running,
    Ended,
  }

  public enum BuildSessionTarget
  {
    Build,
    Rebuild,
    Clean,
  }

  public static class BuildSessionTargetEx
  {
    public static bool IsBuilding(this BuildSessionTarget target) => target != BuildSessionTarget.Clean;
  }

  public enum SolutionBuilderRequestSilentMode
  {
    Default,
    FailSilently,
  }

  /// <summary>How MSBuild would build; the Roslyn build here takes no such settings.</summary>
  public class SolutionBuilderRequestAdvancedSettings
  {
    public SolutionBuilderRequestAdvancedSettings(BuildTools.Version2 toolsetVersion, int maxNodes, bool a, bool b, IEnumerable<BuildTools.GlobalProperty> globalProperties,
      bool c, BuildTools.LoggerVerbosityLevel verbosity, bool d, bool e, bool f) { }
  }

  public class ProjectBuildRequest
  {
    internal ProjectBuildRequest(Lifetime lifetime, IProject project)
    {
      Project = project;
      State = new Property<BuildRunState>(lifetime, "ProjectBuildRequest.State");
      HasErrors = new Property<bool>(lifetime, "ProjectBuildRequest.HasErrors");
    }

    public IProject Project { get; }
    public IProperty<BuildRunState> State { get; }
    public IProperty<bool> HasErrors { get; }
    public List<string> Errors { get; } = new List<string>();
  }

  public class SolutionBuilderRequest
  {
    private readonly List<Action<SolutionBuilderRequest>> myContinuations = new List<Action<SolutionBuilderRequest>>();
    private bool myEnded;

    internal SolutionBuilderRequest(LifetimeDefinition definition, BuildSessionTarget target, List<Project> projects, bool buildAllProjects, bool forUnitTests)
    {
      Definition = definition;
      BuildSessionTarget = target;
      ProjectsToBuild = projects;
      ForUnitTests = forUnitTests;
      Projects = new CollectionEvents<ProjectBuildRequest>(definition.Lifetime, "SolutionBuilderRequest.Projects");
      BuildAllProjects = buildAllProjects;
      HasErrors = new Property<bool>(definition.Lifetime, "SolutionBuilderRequest.HasErrors");
      HasCancelled = new Property<bool>(definition.Lifetime, "SolutionBuilderRequest.HasCancelled");
      Skipped = new Property<bool>(definition.Lifetime, "SolutionBuilderRequest.Skipped");
    }

    internal LifetimeDefinition Definition { get; }
    internal List<Project> ProjectsToBuild { get; }
    internal bool ForUnitTests { get; }
    internal bool IsAborted { get; private set; }
    public Guid RequestId { get; } = Guid.NewGuid();
    public Lifetime Lifetime => Definition.Lifetime;
    public BuildSessionTarget BuildSessionTarget { get; }
    public CollectionEvents<ProjectBuildRequest> Projects { get; }
    public bool BuildAllProjects { get; }
    public IProperty<bool> HasErrors { get; }
    public IProperty<bool> HasCancelled { get; }
    public IProperty<bool> Skipped { get; }

    /// <summary>Runs the action when the build ends, on the main thread (at once, on the caller's, when it has); a caller off the
    /// main thread can't miss the end.</summary>
    public void ContinueWith(Lifetime lifetime, Action<SolutionBuilderRequest> action)
    {
      void Continuation(SolutionBuilderRequest request)
      {
        if (!lifetime.IsTerminated) action(request);
      }
      lock (myContinuations)
        if (!myEnded)
        {
          myContinuations.Add(Continuation);
          return;
        }
      Continuation(this);
    }

    /// <summary>Cancels the build: the projects not built yet are not.</summary>
    public void Abort() => IsAborted = true;

    internal void Ended()
    {
      lock (myContinuations) myEnded = true;
      foreach (var continuation in myContinuations) continuation(this);
    }
  }

  public interface ISolutionBuilder
  {
    /// <summary>The running build, or the last one once it ended.</summary>
    IProperty<SolutionBuilderRequest> RunningRequest { get; }
    SolutionBuilderRequest TryGetCurrentRunningRequest();
    SolutionBuilderRequest CreateBuildRequest(BuildSessionTarget target, IEnumerable<IProject> projects, SolutionBuilderRequestSilentMode silentMode,
      SolutionBuilderRequestAdvancedSettings advancedSettings);
    void ExecuteBuildRequest(SolutionBuilderRequest request);
  }

  /// <summary>Builds projects one after another, those they reference first; a project with errors fails the build.</summary>
  [SolutionComponent]
  public class SolutionBuilder : ISolutionBuilder
  {
    private readonly Lifetime myLifetime;
    private readonly Solution mySolution;
    private readonly IShellLocks myLocks;
    private SolutionBuilderRequest myCurrent;

    public SolutionBuilder(Lifetime lifetime, Solution solution, IShellLocks locks)
    {
      myLifetime = lifetime;
      mySolution = solution;
      myLocks = locks;
      RunningRequest = new Property<SolutionBuilderRequest>(lifetime, "SolutionBuilder.RunningRequest");
    }

    public IProperty<SolutionBuilderRequest> RunningRequest { get; }

    public SolutionBuilderRequest TryGetCurrentRunningRequest() => myCurrent;

    /// <summary>
    /// Silent mode and advanced settings are dropped in this stub, unlike the platform's builder,
    /// which applies them to the build it runs.
    /// </summary>
    public SolutionBuilderRequest CreateBuildRequest(BuildSessionTarget target, IEnumerable<IProject> projects, SolutionBuilderRequestSilentMode silentMode,
      SolutionBuilderRequestAdvancedSettings advancedSettings) => Create(projects?.Cast<Project>(), target, false);

    public void ExecuteBuildRequest(SolutionBuilderRequest request) => Execute(request);

    /// <summary>Builds the projects (all of the solution when none are given) and what they reference; the result tells whether all built.</summary>
    public Task<bool> Build(IEnumerable<Project> projects = null, bool forUnitTests = false) => Execute(Create(projects, BuildSessionTarget.Build, forUnitTests));

    private SolutionBuilderRequest Create(IEnumerable<Project> projects, BuildSessionTarget target, bool forUnitTests)
    {
      var wanted = (projects ?? mySolution.Projects).Select(project => project.Current).ToList();
      var ordered = new List<Project>();
      void Add(Project project)
      {
        if (ordered.Contains(project) || !project.IsProjectFromUserView()) return;
        foreach (var reference in project.ProjectReferences.Select(path => mySolution.Projects.FirstOrDefault(other => other.Path == path)).Where(other => other != null)) Add(reference);
        ordered.Add(project);
      }
      wanted.ForEach(Add);
      return new SolutionBuilderRequest(Lifetimes.Define(myLifetime), target, ordered, projects == null, forUnitTests);
    }

    private Task<bool> Execute(SolutionBuilderRequest request)
    {
      var definition = request.Definition;
      return myLocks.Tasks.StartNew(myLifetime, Application.Threading.Tasks.Scheduling.MainGuard, () =>
      {
        // the last request lives on, as the running request, until the next one starts
        RunningRequest.Value?.Definition.Terminate();
        myCurrent = request;
        RunningRequest.Value = request;
        return request.ProjectsToBuild.Select(project => new ProjectBuildRequest(definition.Lifetime, project)).ToList();
      }).ContinueWith(started =>
      {
        var succeeded = true;
        foreach (var projectRequest in started.Result.TakeWhile(_ => !request.IsAborted))
        {
          var project = (Project) projectRequest.Project;
          Idle.Post(() => request.Projects.Add(projectRequest));
          Idle.Post(() => projectRequest.State.Value = BuildRunState.Running);
          // The request's target is never read, so Clean and Rebuild compile just as Build does;
          // the platform's builder deletes outputs for Clean instead of compiling.
          foreach (var framework in project.TargetFrameworkIds)
            projectRequest.Errors.AddRange(IdeShell.Execution.Roslyn.Build(project.ToSourceProject(), project.GetOutputFilePath(framework).FullPath));
          Log.Write("build", project.Name + (projectRequest.Errors.Count == 0 ? ": succeeded" : ": failed\n" + string.Join("\n", projectRequest.Errors.Distinct())));
          succeeded &= projectRequest.Errors.Count == 0;
          var hasErrors = projectRequest.Errors.Count > 0;
          Idle.Post(() => projectRequest.HasErrors.Value = hasErrors);
          Idle.Post(() => projectRequest.State.Value = BuildRunState.Ended);
        }
        if (request.IsAborted) Log.Write("build", "cancelled");
        Idle.Post(() =>
        {
          request.HasErrors.Value = !succeeded;
          request.HasCancelled.Value = request.IsAborted;
          myCurrent = null;
          request.Ended();
        });
        return succeeded && !request.IsAborted;
      }, myLocks.Tasks.Scheduler);
    }
  }
}

namespace JetBrains.ProjectModel.BuildTools
{
  public class Version2
  {
  }

  public class GlobalProperty
  {
  }

  public enum LoggerVerbosityLevel
  {
    Quiet,
    Minimal,
    Normal,
  }
}

namespace JetBrains.ReSharper.Host.Features.Toolset
{
  public class BuildTool
  {
    public ProjectModel.BuildTools.Version2 Version { get; }
  }

  /// <summary>Rider's MSBuild toolset: there is none here, the Roslyn build stands for it.</summary>
  [ProjectModel.SolutionComponent]
  public class RiderSolutionToolset
  {
    public BuildTool CurrentBuildTool => null;
  }
}

namespace JetBrains.ProjectModel.Tasks
{
  public enum SolutionLoadTaskKinds
  {
    AfterDone,
  }

  public class SolutionLoadTask
  {
    public SolutionLoadTask(string name, SolutionLoadTaskKinds kind, Action action)
    {
      Name = name;
      Kind = kind;
      Action = action;
    }

    public string Name { get; }
    public SolutionLoadTaskKinds Kind { get; }
    public Action Action { get; }
  }

  public interface ISolutionLoadTasksScheduler
  {
    void EnqueueTask(SolutionLoadTask task);
  }

  /// <summary>The solution is loaded once it is open: a task queued after that runs next on the main thread.</summary>
  [SolutionComponent]
  public class SolutionLoadTasksScheduler : ISolutionLoadTasksScheduler
  {
    public void EnqueueTask(SolutionLoadTask task) => Idle.Post(task.Action);
  }
}
