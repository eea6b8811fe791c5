// The stand-in IDE shell: plays the IDE for the start and the tests, holding the plug-in's components and the open solution.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Application;
using JetBrains.Application.changes;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;

namespace IdeShell
{
  public class Shell
  {
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();
    private LifetimeDefinition mySolutionLifetime;

    public Shell(string hostFolder, Assembly plugin)
    {
      HostFolder = hostFolder;
      // Components are looked for only in the plug-in and in this shell's assembly, unlike Rider,
      // which also builds components from its own product assemblies and those of other installed
      // plug-ins.
      Assemblies = new[] { plugin, typeof(Shell).Assembly };
    }

    public string HostFolder { get; }
    public IReadOnlyList<Assembly> Assemblies { get; }
    public ComponentContainer Components { get; private set; }
    public Solution Solution { get; private set; }

    /// <summary>The components of the shell, then those of the open solution, then those of the workspaces' open snapshots.</summary>
    public IEnumerable<object> AllComponents => Components.Components.Concat(Solution?.Components.Components ?? Enumerable.Empty<object>())
      .Concat(Components.GetComponent<JetBrains.dotCover.Core.Workspaces.Model.Interface.WorkspacesRegistry>().Workspaces
        .Select(workspace => workspace.SnapshotContainer.Value).OfType<ComponentContainer>().SelectMany(container => container.Components));

    /// <summary>The lifetime of the open solution when the component belongs to it, else the shell's.</summary>
    public Lifetime LifetimeOf(object component) =>
      Solution != null && Solution.Components.Components.Contains(component) ? mySolutionLifetime.Lifetime : myLifetime.Lifetime;

    public void Start()
    {
      Components = new ComponentContainer(null, myLifetime.Lifetime,
        ComponentContainer.SelectTypes(Assemblies, typeof(ShellComponentAttribute), typeof(JetBrains.ReSharper.UnitTestFramework.UnitTestHostProviderAttribute),
          typeof(JetBrains.dotCover.Core.Filtering.Model.Interface.ExtensionPoints.DefaultCoverageFiltersProviderAttribute)), this);
      Components.CreateAll();
      // the shell plays a full Rider: every zone is active, and each zone activator is asked
      foreach (var activator in Assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsDefined(typeof(JetBrains.Application.Environment.ZoneActivatorAttribute), false)))
      {
        var zone = activator.GetInterfaces().First(type => type.IsGenericType).GetGenericArguments()[0];
        // The answer is only written to the log, and every component is created whatever it is; in
        // the IDE, an activator that answers false leaves its zone inactive, so components that
        // need that zone are not created.
        var enabled = (bool) activator.GetMethod("ActivatorEnabled").Invoke(Activator.CreateInstance(activator), null);
        Log.Write("shell", "zone " + zone.Name + (enabled ? " activated" : " not activated") + " by " + activator.Name);
      }
    }

    public void Stop()
    {
      CloseSolution();
      myLifetime.Terminate();
    }

    /// <summary>Creates the solution's components, then tells the host's listeners and publishes the projects as added.</summary>
    public void OpenSolution(string path)
    {
      CloseSolution();
      var solution = new Solution(path);
      mySolutionLifetime = Lifetimes.Define(myLifetime.Lifetime);
      solution.Lifetime = mySolutionLifetime.Lifetime;
      Components.GetComponent<SettingsStore>().MountSolution(mySolutionLifetime.Lifetime, solution);
      solution.Components = new ComponentContainer(Components, mySolutionLifetime.Lifetime,
        ComponentContainer.SelectTypes(Assemblies, typeof(SolutionComponentAttribute)), solution);
      var host = Components.GetComponent<SolutionHost>();
      Solution = solution;
      host.CurrentSolution = solution;
      solution.Components.CreateAll();
      host.ContainerCreated.Fire(solution);
      host.Opened.Fire(solution);
      Publish(solution, new List<Project>(), solution.Projects, opening: true);
      Log.Write("shell", "opened " + solution.Name + ": " + solution.Projects.Count + " projects, " + solution.Components.Components.Count + " solution components");
    }

    public void CloseSolution()
    {
      var solution = Solution;
      if (solution == null) return;
      Publish(solution, solution.Projects, new List<Project>(), closing: true);
      Components.GetComponent<SolutionHost>().Closing.Fire(solution);
      Components.GetComponent<SolutionHost>().CurrentSolution = null;
      Solution = null;
      mySolutionLifetime.Terminate();
      Log.Write("shell", "closed " + solution.Name);
    }

    /// <summary>Reads the solution's files again and publishes what changed, as the IDE does when the user edits them.</summary>
    public void ReloadSolution()
    {
      var old = Solution.Projects;
      Solution.Projects = Solution.Read();
      Publish(Solution, old, Solution.Projects);
    }

    private void Publish(Solution solution, List<Project> before, List<Project> after, bool opening = false, bool closing = false)
    {
      var change = new ProjectItemChange(solution, solution.GetPersistentID(), false, false, false) { IsOpeningSolution = opening, IsClosingSolution = closing };
      foreach (var project in before.Where(project => after.All(other => other.Id != project.Id)))
        change.Children.Add(new ProjectItemChange(project, project.Id, false, true, false));
      foreach (var project in after)
      {
        var previous = before.FirstOrDefault(other => other.Id == project.Id);
        if (previous == null || !previous.SameAs(project))
          change.Children.Add(new ProjectItemChange(project, project.Id, previous == null, false, previous != null)
            { IsTargetFrameworkChanged = previous != null && !previous.TargetFrameworks.SequenceEqual(project.TargetFrameworks) });
      }
      if (change.Children.Count > 0)
        Components.GetComponent<ChangeManager>().Changed2.Fire(new ChangeEventArgs(new ChangeMap(solution, change)));
    }
  }
}
