// Stand-in for the IDE platform's project model (JetBrains.ProjectModel): solutions and projects read from .sln and
// SDK-style .csproj files, the solution's lifecycle, and the project-model changes that the change manager publishes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Properties.CSharp;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.ProjectModel
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class SolutionComponentAttribute : Attribute { }

  public interface IProjectItem
  {
    string Name { get; }
    IProjectFolder ParentFolder { get; }
    string GetPersistentID();
  }

  public interface IProjectFolder : IProjectItem
  {
    IEnumerable<IProjectItem> GetSubItems();
  }

  public interface IProjectProperties
  {
    ProjectKind ProjectKind { get; }
  }

  public interface IProjectFile : IProjectItem
  {
    FileSystemPath Location { get; }
    ProjectFileProperties Properties { get; }
  }

  public class ProjectFile : IProjectFile
  {
    public ProjectFile(IProject project, string path)
    {
      ParentFolder = project;
      Location = FileSystemPath.Parse(path);
      Properties = new ProjectFileProperties((Project) project);
    }

    public ProjectFileProperties Properties { get; }

    public FileSystemPath Location { get; }
    public string Name => Location.Name;
    public IProjectFolder ParentFolder { get; }
    public string GetPersistentID() => Location.FullPath;
    public override bool Equals(object obj) => obj is ProjectFile other && other.Location.FullPath == Location.FullPath;
    public override int GetHashCode() => Location.FullPath.GetHashCode();
  }

  public class ProjectFileTextRange
  {
    public ProjectFileTextRange(IProjectFile projectFile, TextRange range)
    {
      ProjectFile = projectFile;
      Range = range;
    }

    public IProjectFile ProjectFile { get; }
    public TextRange Range { get; }
  }

  public interface IProject : IProjectFolder
  {
    IEnumerable<TargetFrameworkId> TargetFrameworkIds { get; }
    bool IsValid();
    IProjectProperties ProjectProperties { get; }
    bool IsProjectFromUserView();
    TargetFrameworkId GetCurrentTargetFrameworkId();
    string GetOutputAssemblyName(TargetFrameworkId targetFrameworkId);
    FileSystemPath GetOutputFilePath(TargetFrameworkId targetFrameworkId);
  }

  public interface ISolution : IProjectFolder
  {
    FileSystemPath SolutionFilePath { get; }
    IEnumerable<IProject> GetAllProjects();
    IEnumerable<IProject> GetTopLevelProjects();
    T GetComponent<T>();
  }

  /// <summary>The host's side of a solution's life: the shell opens and closes solutions through it.</summary>
  [ShellComponent]
  public class SolutionHost
  {
    public SolutionHost(Lifetime lifetime)
    {
      ContainerCreated = new Signal<ISolution>(lifetime, "SolutionHost.ContainerCreated");
      Opened = new Signal<ISolution>(lifetime, "SolutionHost.Opened");
      Closing = new Signal<ISolution>(lifetime, "SolutionHost.Closing");
    }

    public ISolution CurrentSolution { get; set; }
    public ISignal<ISolution> ContainerCreated { get; }
    public ISignal<ISolution> Opened { get; }
    public ISignal<ISolution> Closing { get; }
  }

  public class Project : IProject, IProjectProperties
  {
    internal Project(string id, string name, string path, ProjectKind kind)
    {
      Id = id;
      Name = name;
      Path = path;
      ProjectKind = kind;
      if (kind != ProjectKind.REGULAR_PROJECT || !File.Exists(path)) return;
      var document = new XmlDocument();
      document.Load(path);
      AssemblyName = document.SelectSingleNode("//AssemblyName")?.InnerText ?? name;
      // Only literal elements of the project file are read here, with no MSBuild evaluation, so
      // values set through imports, Directory.Build.props or $(...) expressions are missed, unlike
      // the real project model. If both elements are present, TargetFramework wins. For example,
      // TargetFrameworks 'net6.0;net48' gives two frameworks, and 'net6.0' becomes current.
      TargetFrameworks = (document.SelectSingleNode("//TargetFramework")?.InnerText ?? document.SelectSingleNode("//TargetFrameworks")?.InnerText ?? "")
        .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
      TargetFramework = TargetFrameworks.FirstOrDefault();
      PackageReferences = document.SelectNodes("//PackageReference/@Include").Cast<XmlNode>().Select(node => node.Value).ToList();
      ProjectReferences = document.SelectNodes("//ProjectReference/@Include").Cast<XmlNode>()
        .Select(node => System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), node.Value.Replace('\\', '/')))).ToList();
    }

    internal List<string> TargetFrameworks { get; } = new List<string>();
    internal List<string> PackageReferences { get; } = new List<string>();
    internal List<string> ProjectReferences { get; } = new List<string>();
    internal Solution Solution { get; set; }

    public IEnumerable<TargetFrameworkId> TargetFrameworkIds => TargetFrameworks.Select(name => new TargetFrameworkId(name));
    public bool IsValid() => Solution != null && Solution.Projects.Any(project => project.Id == Id);

    /// <summary>The project as the solution has it now (reading the solution's files again makes new ones).</summary>
    internal Project Current => Solution.Projects.FirstOrDefault(project => project.Id == Id) ?? this;

    /// <summary>The project as Roslyn compiles it: its sources, packages and referenced projects.</summary>
    internal IdeShell.Execution.SourceProject ToSourceProject() => new IdeShell.Execution.SourceProject
    {
      Name = Name, AssemblyName = AssemblyName, Folder = System.IO.Path.GetDirectoryName(Path), PackageReferences = PackageReferences,
      References = ProjectReferences.Select(reference => Solution.Projects.FirstOrDefault(project => project.Path == reference))
        .Where(project => project != null).Select(project => project.ToSourceProject()).ToList(),
    };

    internal IProjectFile GetProjectFile(string file) => File.Exists(file) ? new ProjectFile(this, file) : null;

    internal string Id { get; }
    internal string Path { get; }
    internal string AssemblyName { get; }
    internal string TargetFramework { get; }
    internal Project Parent { get; set; }
    internal List<Project> Children { get; } = new List<Project>();

    public string Name { get; }
    public ProjectKind ProjectKind { get; }
    public IProjectProperties ProjectProperties => this;
    public IProjectFolder ParentFolder => Parent;
    public string GetPersistentID() => Id;
    public IEnumerable<IProjectItem> GetSubItems() => Children;
    public bool IsProjectFromUserView() => ProjectKind == ProjectKind.REGULAR_PROJECT;
    public TargetFrameworkId GetCurrentTargetFrameworkId() => new TargetFrameworkId(TargetFramework);
    /// <summary>
    /// The framework argument is ignored in this stub, so every framework gets the same assembly
    /// name.
    /// </summary>
    public string GetOutputAssemblyName(TargetFrameworkId targetFrameworkId) => AssemblyName;

    /// <summary>
    /// The output is always bin/Debug/&lt;framework&gt;/&lt;assembly&gt;.dll in this stub, whereas
    /// the real project takes its output path from the project's build configuration and
    /// properties.
    /// </summary>
    public FileSystemPath GetOutputFilePath(TargetFrameworkId targetFrameworkId) =>
      FileSystemPath.Parse(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), "bin", "Debug", targetFrameworkId.ToString(), AssemblyName + ".dll"));

    internal bool SameAs(Project other) =>
      other.Name == Name && other.AssemblyName == AssemblyName && other.TargetFrameworks.SequenceEqual(TargetFrameworks) && other.Parent?.Id == Parent?.Id;
  }

  public class Solution : ISolution
  {
    private const string SolutionFolderKind = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";

    public Solution(string path)
    {
      SolutionFilePath = FileSystemPath.Parse(path);
      Name = System.IO.Path.GetFileNameWithoutExtension(path);
      Projects = Read();
    }

    public string Name { get; }
    public FileSystemPath SolutionFilePath { get; }
    internal List<Project> Projects { get; set; }
    internal IdeShell.ComponentContainer Components { get; set; }
    internal Lifetime Lifetime { get; set; } = EternalLifetime.Instance;

    /// <summary>Reads the .sln and each project's file: projects with name, path and GUID, nested in solution folders.</summary>
    internal List<Project> Read()
    {
      var text = File.ReadAllText(SolutionFilePath.FullPath);
      var folder = System.IO.Path.GetDirectoryName(SolutionFilePath.FullPath);
      var projects = Regex.Matches(text, "Project\\(\"(\\{[^}]+\\})\"\\)\\s*=\\s*\"([^\"]+)\",\\s*\"([^\"]+)\",\\s*\"(\\{[^}]+\\})\"")
        .Cast<Match>().Select(match => new Project(match.Groups[4].Value.ToUpperInvariant(), match.Groups[2].Value,
          System.IO.Path.Combine(folder, match.Groups[3].Value.Replace('\\', System.IO.Path.DirectorySeparatorChar)),
          match.Groups[1].Value.ToUpperInvariant() == SolutionFolderKind ? ProjectKind.SOLUTION_FOLDER : ProjectKind.REGULAR_PROJECT))
        .ToList();
      foreach (Match nesting in Regex.Matches(text, "^\\s*(\\{[^}]+\\})\\s*=\\s*(\\{[^}]+\\})\\s*$", RegexOptions.Multiline))
      {
        var child = projects.FirstOrDefault(project => project.Id == nesting.Groups[1].Value.ToUpperInvariant());
        var parent = projects.FirstOrDefault(project => project.Id == nesting.Groups[2].Value.ToUpperInvariant());
        if (child == null || parent == null) continue;
        child.Parent = parent;
        parent.Children.Add(child);
      }
      foreach (var project in projects) project.Solution = this;
      return projects;
    }

    public IProjectFolder ParentFolder => null;
    public string GetPersistentID() => SolutionFilePath.FullPath;
    public IEnumerable<IProjectItem> GetSubItems() => GetTopLevelProjects();
    public IEnumerable<IProject> GetAllProjects() => Projects;
    public IEnumerable<IProject> GetTopLevelProjects() => Projects.Where(project => project.Parent == null);
    public T GetComponent<T>() => Components.GetComponent<T>();
  }

  public abstract class ProjectModelChange
  {
    public bool IsOpeningSolution { get; set; }
    public bool IsClosingSolution { get; set; }
    public abstract void Accept(RecursiveProjectModelChangeDeltaVisitor visitor);
    public abstract void VisitDeltasRecursively(Action<ProjectItemChange> visit);
  }

  public class ProjectItemChange : ProjectModelChange
  {
    public ProjectItemChange(IProjectItem projectItem, string oldPersistentId, bool isAdded, bool isRemoved, bool isPropertiesChanged)
    {
      ProjectItem = projectItem;
      OldPersistentId = oldPersistentId;
      IsAdded = isAdded;
      IsRemoved = isRemoved;
      IsPropertiesChanged = isPropertiesChanged;
    }

    public IProjectItem ProjectItem { get; }
    public IProjectItem ProjectModelElement => ProjectItem;
    public bool IsTargetFrameworkChanged { get; set; }
    public string OldPersistentId { get; }
    public bool IsAdded { get; }
    public bool IsRemoved { get; }
    /// <summary>
    /// This is always false in this stub, unlike the real change, which reports items moved into a
    /// folder.
    /// </summary>
    public bool IsMovedIn => false;
    public bool IsPropertiesChanged { get; }
    public List<ProjectModelChange> Children { get; } = new List<ProjectModelChange>();

    public override void Accept(RecursiveProjectModelChangeDeltaVisitor visitor) => visitor.VisitItemDelta(this);

    public override void VisitDeltasRecursively(Action<ProjectItemChange> visit)
    {
      visit(this);
      foreach (var child in Children) child.VisitDeltasRecursively(visit);
    }
  }

  public class AssemblyChange { }
  public class AssemblyFileChange { }
  public class ProjectSdkReferenceChange { }
  public class ProjectReferenceChange { }

  public class RecursiveProjectModelChangeDeltaVisitor
  {
    public virtual void VisitItemDelta(ProjectItemChange change)
    {
      foreach (var child in change.Children) child.Accept(this);
    }

    public virtual void VisitAssemblyDelta(AssemblyChange assemblyChange) { }
    public virtual void VisitAssemblyFileDelta(AssemblyFileChange change) { }
    public virtual void VisitSdkReferenceDelta(ProjectSdkReferenceChange projectSdkReferenceChange) { }
    public virtual void VisitProjectReferenceDelta(ProjectReferenceChange change) { }
  }
}

namespace JetBrains.ProjectModel.Properties.CSharp
{
  public enum ProjectKind
  {
    REGULAR_PROJECT,
    SOLUTION_FOLDER,
  }
}

namespace JetBrains.ProjectModel
{
  public enum BuildAction
  {
    Compile,
    None,
  }

  public static class BuildActionEx
  {
    public static bool IsCompile(this BuildAction action) => action == BuildAction.Compile;
  }

  public class ProjectFileProperties
  {
    private readonly Project myProject;
    internal ProjectFileProperties(Project project) { myProject = project; }

    /// <summary>A source file compiles in every target framework of its project.</summary>
    public IEnumerable<Util.Pair<TargetFrameworkId, BuildAction>> GetBuildActions() =>
      myProject.TargetFrameworkIds.Select(framework => Util.Pair.Of(framework, BuildAction.Compile));
  }

  public static class SolutionModelEx
  {
    public static Lifetime GetLifetime(this ISolution solution) => ((Solution) solution).Lifetime;
    public static bool IsValid(this ISolution solution) => !((Solution) solution).Lifetime.IsTerminated;

    /// <summary>The project's compile items: the *.cs files below its folder outside bin/ and obj/.</summary>
    public static IEnumerable<IProjectFile> GetAllProjectFiles(this IProject project) =>
      IdeShell.Execution.Roslyn.SourceFiles(System.IO.Path.GetDirectoryName(((Project) project).Path)).Select(file => ((Project) project).GetProjectFile(file));
  }

  public static class SolutionDataContexts
  {
    public static IDataContext ToDataContext(this ISolution solution) => new SolutionDataContext(solution);
  }
}

namespace JetBrains.ProjectModel.DataContext
{
  public static class ProjectModelDataConstants { }
}

namespace JetBrains.ProjectModel.Settings.Storages
{
  [SolutionComponent]
  public class SolutionSettingsStorageShared
  {
    public SolutionSettingsStorageShared(ISolution solution, SettingsStore settingsStore)
    {
      MountPoint = new Application.Settings.Storage.SettingsStorageMountPoint(settingsStore.SolutionLayer(solution, 1));
    }

    public Application.Settings.Storage.SettingsStorageMountPoint MountPoint { get; }
  }
}

namespace JetBrains.Util.Dotnet.TargetFrameworkIds
{
  public class TargetFrameworkId
  {
    private readonly string myName;
    public TargetFrameworkId(string name) { myName = name; }
    public string UniqueString => myName;
    /// <summary>
    /// This only matches names such as 'net48' (true), and gives false for 'net8.0' or
    /// 'netstandard2.0'. The real id is parsed into a framework identifier and version rather than
    /// matched as text.
    /// </summary>
    public bool IsNetFramework => myName != null && System.Text.RegularExpressions.Regex.IsMatch(myName, "^net[0-9]+$");
    public override bool Equals(object obj) => obj is TargetFrameworkId other && other.myName == myName;
    public override int GetHashCode() => myName?.GetHashCode() ?? 0;
    public override string ToString() => myName;
  }
}

namespace JetBrains.Application.changes
{
  public class ChangeMap
  {
    private readonly Dictionary<object, object> myChanges = new Dictionary<object, object>();
    public ChangeMap(object source, object change) { myChanges[source] = change; }
    public T GetChange<T>(object source) where T : class => GetChange(source) as T;
    public object GetChange(object source) => myChanges.TryGetValue(source, out var change) ? change : null;
  }

  public class ChangeEventArgs
  {
    public ChangeEventArgs(ChangeMap changeMap) { ChangeMap = changeMap; }
    public ChangeMap ChangeMap { get; }
  }

  [ShellComponent]
  public class ChangeManager
  {
    public ChangeManager(Lifetime lifetime) { Changed2 = new Signal<ChangeEventArgs>(lifetime, "ChangeManager.Changed2"); }
    public ISignal<ChangeEventArgs> Changed2 { get; }
  }
}

namespace JetBrains.ProjectModel.Search
{
  public class ProjectModelSearchNamespace { }
}

namespace JetBrains.ProjectModel.UI
{
  public class ProjectModelUiNamespace { }
}
