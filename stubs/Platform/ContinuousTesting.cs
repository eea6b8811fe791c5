// Stand-in for the unit-test host's continuous testing (JetBrains.ReSharper.UnitTestFramework): the modes a session's
// continuous testing runs in, the launch manager that builds and runs a session, and the stages of a launch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework.Criteria;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Launch.Stages;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;

namespace JetBrains.ReSharper.UnitTestFramework.ContinuousTesting
{
  /// <summary>A mode of continuous testing; one instance an id.</summary>
  public class ContinuousTestingMode
  {
    private static readonly Dictionary<int, ContinuousTestingMode> ourModes = new Dictionary<int, ContinuousTestingMode>();

    private ContinuousTestingMode(int id, string presentableName)
    {
      Id = id;
      PresentableName = presentableName;
    }

    public static readonly ContinuousTestingMode Off = CreateContinuousTestingMode(0, "Off");

    public int Id { get; }
    public string PresentableName { get; }

    public static ContinuousTestingMode CreateContinuousTestingMode(int id, string presentableName)
    {
      lock (ourModes)
      {
        if (!ourModes.TryGetValue(id, out var mode)) ourModes[id] = mode = new ContinuousTestingMode(id, presentableName);
        return mode;
      }
    }

    /// <summary>The mode of an id; Off for one that no one created.</summary>
    public static ContinuousTestingMode ById(int id)
    {
      lock (ourModes) return ourModes.TryGetValue(id, out var mode) ? mode : Off;
    }

    public override string ToString() => PresentableName;
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Launch.Stages
{
  public interface IUnitTestLaunchStage
  {
    Task Run(CancellationToken onCancel, CancellationToken onAbort);
  }

  public static class UnitTestLaunchStage
  {
    public abstract class WithDefaultScheduler : IUnitTestLaunchStage
    {
      public abstract Task Run(CancellationToken onCancel, CancellationToken onAbort);
    }
  }

  /// <summary>The launch's build of the projects of its tests; it fails the launch when one doesn't build.</summary>
  public class BuildStage : UnitTestLaunchStage.WithDefaultScheduler
  {
    public static readonly Key<JetHashSet<IProject>> BuiltProjects = new Key<JetHashSet<IProject>>("BuildStage.BuiltProjects");

    private readonly IUnitTestLaunch myLaunch;
    private readonly SolutionBuilder myBuilder;
    private readonly List<Project> myProjects;

    internal BuildStage(IUnitTestLaunch launch, SolutionBuilder builder, IEnumerable<Project> projects)
    {
      myLaunch = launch;
      myBuilder = builder;
      myProjects = projects.ToList();
    }

    public override Task Run(CancellationToken onCancel, CancellationToken onAbort)
    {
      if (myBuilder == null) return Task.CompletedTask;
      return myBuilder.Build(myProjects, forUnitTests: true).ContinueWith(built =>
      {
        if (built.Result) return;
        myLaunch.Output.Error("Build failed");
        throw new ApplicationException("Build failed");
      });
    }
  }

  /// <summary>The discovery of the tests after the launch's build: the solution's tests are read again (the new ones join the
  /// sessions made from what holds them).</summary>
  public class DiscoveryStage : UnitTestLaunchStage.WithDefaultScheduler
  {
    private readonly UnitTestElementRepository myElements;
    private readonly Application.Threading.IShellLocks myLocks;

    internal DiscoveryStage(UnitTestElementRepository elements, Application.Threading.IShellLocks locks)
    {
      myElements = elements;
      myLocks = locks;
    }

    public override Task Run(CancellationToken onCancel, CancellationToken onAbort) =>
      myLocks.Tasks.StartNew(DataFlow.EternalLifetime.Instance, Application.Threading.Tasks.Scheduling.MainGuard, myElements.Explore);
  }
}

namespace JetBrains.ReSharper.UnitTestFramework
{
  public enum BuildPolicy
  {
    Automatic,
    RequireFreshBuild,
  }

  public interface IUnitTestLaunchManager
  {
    void BuildAndRunSession(IUnitTestSession session, UnitTestElements elements, IHostProvider provider, BuildPolicy buildPolicy,
      Action<IUnitTestLaunch, IList<IUnitTestLaunchStage>> additionalLaunchConfigurator = null);
  }

  /// <summary>Builds and runs a session's tests as its Run does.</summary>
  [SolutionComponent]
  public class UnitTestLaunchManager : IUnitTestLaunchManager
  {
    private readonly UnitTestLauncher myLauncher;

    public UnitTestLaunchManager(UnitTestLauncher launcher) { myLauncher = launcher; }

    public void BuildAndRunSession(IUnitTestSession session, UnitTestElements elements, IHostProvider provider, BuildPolicy buildPolicy,
      Action<IUnitTestLaunch, IList<IUnitTestLaunchStage>> additionalLaunchConfigurator = null)
    {
      // the elements are taken once the launch's stages are done (a stage may mark tests outdated)
      if (myLauncher.Launch((UnitTestSession) session, session.Elements.ToList(), provider, additionalLaunchConfigurator, elements.Matches) == null)
        IdeShell.Log.Write("launch", "Nothing to run in session " + session.Name.Value);
    }
  }

  public interface IUnitTestSolutionBuilder
  {
    bool IsOwnBuild(SolutionBuilderRequest request);
  }

  /// <summary>The builds that the unit-test launches start.</summary>
  [SolutionComponent]
  public class UnitTestSolutionBuilder : IUnitTestSolutionBuilder
  {
    public bool IsOwnBuild(SolutionBuilderRequest request) => request.ForUnitTests;
  }
}
