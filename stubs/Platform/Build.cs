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

  public class ProjectBuildRequest
  {
    internal ProjectBuildRequest(Lifetime lifetime, IProject project)
    {
      Project = project;
      State = new Property<BuildRunState>(lifetime, "ProjectBuildRequest.State");
    }

    public IProject Project { get; }
    public IProperty<BuildRunState> State { get; }
    public List<string> Errors { get; } = new List<string>();
  }

  public class BuildRequest
  {
    private readonly List<Action<BuildRequest>> myContinuations = new List<Action<BuildRequest>>();

    internal BuildRequest(Lifetime lifetime, bool buildAllProjects)
    {
      Projects = new CollectionEvents<ProjectBuildRequest>(lifetime, "BuildRequest.Projects");
      BuildAllProjects = buildAllProjects;
      HasErrors = new Property<bool>(lifetime, "BuildRequest.HasErrors");
      HasCancelled = new Property<bool>(lifetime, "BuildRequest.HasCancelled");
      Skipped = new Property<bool>(lifetime, "BuildRequest.Skipped");
    }

    public CollectionEvents<ProjectBuildRequest> Projects { get; }
    public bool BuildAllProjects { get; }
    public IProperty<bool> HasErrors { get; }
    public IProperty<bool> HasCancelled { get; }
    public IProperty<bool> Skipped { get; }

    /// <summary>Runs the action when the build ends, on the main thread.</summary>
    public void ContinueWith(Lifetime lifetime, Action<BuildRequest> action) => myContinuations.Add(request => { if (!lifetime.IsTerminated) action(request); });

    internal void Ended()
    {
      foreach (var continuation in myContinuations) continuation(this);
    }
  }

  public interface ISolutionBuilder
  {
    IProperty<BuildRequest> RunningRequest { get; }
  }

  /// <summary>Builds projects one after another, those they reference first; a project with errors fails the build.</summary>
  [SolutionComponent]
  public class SolutionBuilder : ISolutionBuilder
  {
    private readonly Lifetime myLifetime;
    private readonly Solution mySolution;
    private readonly IShellLocks myLocks;

    public SolutionBuilder(Lifetime lifetime, Solution solution, IShellLocks locks)
    {
      myLifetime = lifetime;
      mySolution = solution;
      myLocks = locks;
      RunningRequest = new Property<BuildRequest>(lifetime, "SolutionBuilder.RunningRequest");
    }

    public IProperty<BuildRequest> RunningRequest { get; }

    /// <summary>Builds the projects (all of the solution when none are given) and what they reference; the result tells whether all built.</summary>
    public Task<bool> Build(IEnumerable<Project> projects = null)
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
      var definition = Lifetimes.Define(myLifetime);
      var request = new BuildRequest(definition.Lifetime, projects == null);
      return myLocks.Tasks.StartNew(myLifetime, Application.Threading.Tasks.Scheduling.MainGuard, () =>
      {
        RunningRequest.Value = request;
        return ordered.Select(project => new ProjectBuildRequest(definition.Lifetime, project)).ToList();
      }).ContinueWith(started =>
      {
        var succeeded = true;
        foreach (var projectRequest in started.Result)
        {
          var project = (Project) projectRequest.Project;
          Idle.Post(() => request.Projects.Add(projectRequest));
          Idle.Post(() => projectRequest.State.Value = BuildRunState.Running);
          foreach (var framework in project.TargetFrameworkIds)
            projectRequest.Errors.AddRange(IdeShell.Execution.Roslyn.Build(project.ToSourceProject(), project.GetOutputFilePath(framework).FullPath));
          Log.Write("build", project.Name + (projectRequest.Errors.Count == 0 ? ": succeeded" : ": failed\n" + string.Join("\n", projectRequest.Errors.Distinct())));
          succeeded &= projectRequest.Errors.Count == 0;
          Idle.Post(() => projectRequest.State.Value = BuildRunState.Ended);
        }
        Idle.Post(() =>
        {
          request.HasErrors.Value = !succeeded;
          request.Ended();
          RunningRequest.Value = null;
          definition.Terminate();
        });
        return succeeded;
      }, myLocks.Tasks.Scheduler);
    }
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
