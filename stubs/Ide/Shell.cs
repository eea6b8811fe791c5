// The stand-in IDE shell: plays the IDE for the start and the tests, holding the plug-in's components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Application;
using JetBrains.DataFlow;

namespace IdeShell
{
  public class Shell
  {
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();

    public Shell(string hostFolder, Assembly plugin)
    {
      HostFolder = hostFolder;
      Assemblies = new[] { plugin, typeof(Shell).Assembly };
    }

    public string HostFolder { get; }
    public IReadOnlyList<Assembly> Assemblies { get; }
    public ComponentContainer Components { get; private set; }

    /// <summary>The components of the shell, then those of the open solution.</summary>
    public IEnumerable<object> AllComponents => Components.Components;

    public void Start()
    {
      Components = new ComponentContainer(null, myLifetime.Lifetime,
        ComponentContainer.SelectTypes(Assemblies, typeof(ShellComponentAttribute)), this);
      Components.CreateAll();
    }

    public void Stop() => myLifetime.Terminate();
  }
}
