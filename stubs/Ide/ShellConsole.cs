// The stand-in IDE shell's console: one command a line, each standing for what a user or a caller does in the IDE.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using JetBrains.Application.Settings;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework;

namespace IdeShell
{
  public partial class ShellConsole
  {
    private readonly string myHostFolder;
    private readonly Assembly myPlugin;

    private static ShellConsole ourCurrent;

    public ShellConsole(string hostFolder, string baseFolder, Assembly plugin)
    {
      ourCurrent = this;
      myHostFolder = hostFolder;
      BaseFolder = baseFolder;
      myPlugin = plugin;
      StartShell();
    }

    public string BaseFolder { get; }
    public Shell Shell { get; private set; }
    public bool Quit { get; private set; }

    private void StartShell()
    {
      Directory.CreateDirectory(myHostFolder);
      Idle.MainThread = System.Threading.Thread.CurrentThread;
      Shell = new Shell(myHostFolder, myPlugin);
      Shell.Start();
      Idle.Pump();
    }

    /// <summary>Runs one command, pumps until the shell is idle, and returns what the command printed.</summary>
    public string Execute(string line)
    {
      var words = Split(line);
      if (words.Count == 0) return "";
      var output = Run(words);
      // "start <command>": the next command comes while this one still works
      if (words[0] != "start") Idle.Pump();
      return output;
    }

    private string Run(List<string> words)
    {
      switch (words[0])
      {
        case "settings" when words.Count >= 3 && words[1] == "get":
          return GetSetting(words[2], words.Count > 3 ? words[3] : null);
        case "settings" when words.Count >= 4 && words[1] == "set":
          return SetSetting(words[2], words[3], words.Count > 4 ? words[4] : "global");
        case "call" when words.Count >= 2:
          return Call(words[1], words.Skip(2).ToList());
        case "open" when words.Count == 2:
          Shell.OpenSolution(Path.Combine(BaseFolder, words[1]));
          return "";
        case "close":
          Shell.CloseSolution();
          return "";
        case "reload":
          Shell.ReloadSolution();
          return "";
        case "copy" when words.Count == 3:
          Copy(Path.Combine(BaseFolder, words[1]), Path.Combine(BaseFolder, words[2]));
          return "";
        case "edit" when words.Count == 4:
          var file = Path.Combine(BaseFolder, words[1]);
          var text = File.ReadAllText(file);
          if (!text.Contains(words[2])) throw new ArgumentException("No '" + words[2] + "' in " + words[1]);
          File.WriteAllText(file, text.Replace(words[2], words[3]));
          return "";
        case "watch" when words.Count == 2:
          return Watch(words[1]);
        case "build":
          var build = Solution.GetComponent<SolutionBuilder>().Build();
          Idle.Pump();
          return build.Result ? "Build succeeded" : "Build failed";
        case "action" when words.Count >= 2:
          return RunAction(int.Parse(words[1]), words.Skip(2).ToList());
        case "start" when words.Count >= 2:
          return Run(words.Skip(1).ToList());
        case "abort":
          Solution.GetComponent<JetBrains.ReSharper.UnitTestFramework.Launch.UnitTestLauncher>().Abort(Solution.GetComponent<UnitTestSessionRepository>().Current);
          return "";
        case "sessions":
          return Sessions();
        case "session" when words.Count == 3 && words[1] == "close":
          Solution.GetComponent<UnitTestSessionRepository>().Close(Solution.GetComponent<UnitTestSessionRepository>().Find(words[2]));
          return "";
        case "doc" when words.Count >= 3:
          return Doc(words);
        case "rd" when words.Count >= 3 && (words[1] == "markup" || words[1] == "tooltip" || words[1] == "tests"):
          return Doc(words);
        case "rd" when words.Count == 3 && words[1] == "tree":
          return RdTree(words[2]);
        case "rd" when words.Count >= 3:
          return Rd(words);
        case "dialog" when words.Count == 3 && words[1] == "save":
          lock (JetBrains.Application.UI.Controls.FileSystem.CommonFileDialogs.Answers)
            JetBrains.Application.UI.Controls.FileSystem.CommonFileDialogs.Answers.Enqueue(Path.Combine(BaseFolder, words[2]));
          return "";
        case "dialog" when words.Count == 2 && words[1] == "cancel":
          lock (JetBrains.Application.UI.Controls.FileSystem.CommonFileDialogs.Answers)
            JetBrains.Application.UI.Controls.FileSystem.CommonFileDialogs.Answers.Enqueue(null);
          return "";
        case "tree":
          return Tree();
        case "options" when words.Count == 2:
          return Options(words[1], null, null);
        case "options" when words.Count == 5 && words[1] == "set":
          return Options(words[2], words[3], words[4]);
        case "restart":
          Shell.Stop();
          StartShell();
          return "";
        case "quit":
          Shell.Stop();
          Quit = true;
          return "";
        default:
          throw new ArgumentException("Unknown command: " + string.Join(" ", words));
      }
    }

    /// <summary>Words of a line, up to a word that starts with <c>#</c>; <c>'...'</c> is one word, in which <c>\n</c> is a line break.</summary>
    private static List<string> Split(string line) =>
      Regex.Matches(line, "'[^']*'|\\S+").Cast<Match>().Select(match => match.Value).TakeWhile(word => !word.StartsWith("#"))
        .Select(word => word.StartsWith("'") ? word.Substring(1, word.Length - 2).Replace("\\n", "\n") : word).ToList();

    /// <summary>Replaces a file or folder with a copy of another, leaving out bin/ and obj/.</summary>
    public static void Copy(string from, string to)
    {
      if (File.Exists(from))
      {
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        File.Copy(from, to, true);
        return;
      }
      if (Directory.Exists(to)) Directory.Delete(to, true);
      var files = Directory.GetFiles(from);
      var folders = Directory.GetDirectories(from).Where(folder => Path.GetFileName(folder) != "bin" && Path.GetFileName(folder) != "obj").ToList();
      Directory.CreateDirectory(to);
      foreach (var file in files) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
      foreach (var folder in folders) Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    #region unit tests

    private Solution Solution => Shell.Solution ?? throw new InvalidOperationException("No solution is open");

    /// <summary>Runs an action as the IDE does: its data context holds the named tests (by full name, source file or project),
    /// and the current session when the action belongs to a session's context menu.</summary>
    private string RunAction(int id, List<string> names)
    {
      var type = myPlugin.GetTypes().FirstOrDefault(candidate => candidate.GetCustomAttribute<ActionAttribute>()?.Id == id)
        ?? throw new ArgumentException("No action " + id);
      var sessions = Solution.GetComponent<UnitTestSessionRepository>();
      var inSession = type.GetInterfaces().Any(candidate => candidate.IsGenericType && candidate.GetGenericArguments()[0].Name.StartsWith("UnitTestSession"));
      var context = new UnitTestsDataContext(Solution, names, names.SelectMany(Tests).ToList(), inSession ? sessions.Current : null);
      ((IExecutableAction) Activator.CreateInstance(type, true)).Execute(context);
      return "";
    }

    private IEnumerable<IUnitTestElement> Tests(string name)
    {
      var tests = Solution.GetComponent<UnitTestElementRepository>().Find(name).ToList();
      return tests.Count > 0 ? tests : throw new ArgumentException("No test " + name);
    }

    /// <summary>The sessions with their tests and results, as the unit-test window shows them.</summary>
    private string Sessions()
    {
      var results = Solution.GetComponent<UnitTestResultManager>();
      var sessions = Solution.GetComponent<UnitTestSessionRepository>();
      return string.Join("\n", sessions.Sessions.Select(session => (session == sessions.Current ? "* " : "  ") + session.Name.Value +
        string.Concat(session.Elements.Select(test =>
        {
          var result = results.GetResult(test, session);
          return "\n    " + test + ": " + result.Status + (result.Message == null ? "" : " (" + result.Message + ")") + (result.Outdated ? ", outdated" : "");
        }))));
    }

    /// <summary>The active workspace's coverage tree as the coverage browser lists it: covered/total statements a node.</summary>
    private string Tree()
    {
      var tracker = Shell.AllComponents.First(component => component.GetType().GetInterfaces().Any(type => type.Name == "IActiveWorkspaceTracker"));
      var workspace = (JetBrains.DataFlow.IProperty<IWorkspace>) tracker.GetType().GetProperty("ActiveWorkspace").GetValue(tracker);
      var container = workspace.Value?.SnapshotContainer.Value;
      if (container == null) return "no coverage";
      var output = new StringBuilder();
      void Print(CoverageTreeNode node, string indent)
      {
        output.Append(indent + node.Name + " " + node.Covered + "/" + node.Total + " " + node.Id + "\n");
        foreach (var child in node.Children) Print(child, indent + "  ");
      }
      foreach (var node in container.GetComponent<SnapshotCoverage>().GetTree().Children) Print(node, "");
      return output.ToString().TrimEnd();
    }

    #endregion

    /// <summary>The coverage window's tree of a workspace, expanded through the protocol's endpoints as the front end does.</summary>
    private string RdTree(string workspaceId)
    {
      var tree = RdFind("DotCoverModel.Workspaces[" + workspaceId + "].Snapshot.CoverageTree");
      object Call(string endpoint, object request) =>
        ((JetBrains.Platform.RdFramework.Impl.IRdCallable) tree.GetType().GetProperty(endpoint).GetValue(tree)).Call(request);
      var output = new StringBuilder();
      void Print(object node, string indent)
      {
        output.Append(indent + node + "\n");
        var id = (int) node.GetType().GetProperty("Id").GetValue(node);
        if ((bool) Call("HasChildren", id))
          foreach (var child in (IEnumerable) Call("GetChildren", id)) Print(child, indent + "  ");
      }
      Print(Call("GetRoot", JetBrains.Platform.RdFramework.RdVoid.Instance), "");
      return output.ToString().TrimEnd();
    }

    /// <summary>Opens an options page as the dialog does, edits one of its controls if asked, and prints its controls.</summary>
    private string Options(string pageId, string label, string value)
    {
      var type = myPlugin.GetTypes().FirstOrDefault(candidate => candidate.GetCustomAttribute<JetBrains.Application.UI.Options.OptionsPageAttribute>()?.Id == pageId)
        ?? throw new ArgumentException("No options page " + pageId);
      var dialog = new JetBrains.DataFlow.LifetimeDefinition();
      try
      {
        var parent = Shell.Solution?.Components ?? Shell.Components;
        var context = new JetBrains.IDE.UI.Options.OptionsSettingsSmartContext(dialog.Lifetime, Shell.Components.GetComponent<ISettingsStore>());
        var container = new ComponentContainer(parent, dialog.Lifetime, new[] { type }, context);
        container.CreateAll();
        var page = (JetBrains.IDE.UI.Options.BeSimpleOptionsPage) container.Components.Last();
        var controls = page.Controls.SelectMany(control => control.Value is JetBrains.Rider.Model.UIAutomation.BeSpanGrid grid
          ? grid.Controls.Select(child => new KeyValuePair<int, JetBrains.Rider.Model.UIAutomation.BeControl>(control.Key + 1, child))
          : new[] { control }).ToList();
        if (label != null)
        {
          var edited = controls.FirstOrDefault(control => control.Value.Label == label && !(control.Value is JetBrains.Rider.Model.UIAutomation.BeLabel)).Value ?? throw new ArgumentException("No control " + label + " on " + pageId);
          edited.SetText(value);
          Idle.Pump();
        }
        var name = type.GetCustomAttribute<JetBrains.Application.UI.Options.OptionsPageAttribute>().Name;
        return "Options: " + name + string.Concat(controls.Where(control => !(control.Value is JetBrains.Rider.Model.UIAutomation.BeLabel && control.Value.Label.EndsWith(":")) || page.Controls.Contains(control))
          .Select(control => control.Value.Present()).Where(text => text.Length > 0).Select((text, index) => "\n  " + text));
      }
      finally
      {
        dialog.Terminate();
      }
    }

    #region settings

    private SettingsStore Store => Shell.Components.GetComponent<SettingsStore>();

    private FieldInfo FindEntry(string name)
    {
      var dot = name.LastIndexOf('.');
      var key = Shell.Assemblies.SelectMany(assembly => assembly.GetTypes())
        .FirstOrDefault(type => type.Name == name.Substring(0, dot) && type.IsDefined(typeof(SettingsKeyAttribute), false));
      return key?.GetField(name.Substring(dot + 1)) ?? throw new ArgumentException("No settings entry " + name);
    }

    private SettingsLayer Layer(string name) =>
      Store.GetReadLayers(Shell.Solution).FirstOrDefault(layer => layer.Name == name) ?? throw new ArgumentException("No settings layer " + name);

    private string GetSetting(string name, string layerName)
    {
      var entry = FindEntry(name);
      var layers = layerName == null ? Store.GetReadLayers(Shell.Solution) : new[] { Layer(layerName) };
      return name + " = " + Format(Store.Read(entry, "", entry.FieldType, layers));
    }

    private string SetSetting(string name, string text, string layerName)
    {
      var entry = FindEntry(name);
      if (text.StartsWith("@")) text = File.ReadAllText(Path.Combine(BaseFolder, text.Substring(1)));
      Store.Write(entry, "", SettingsStore.FromText(text, entry.FieldType), Layer(layerName));
      return "";
    }

    #endregion

    #region call

    private (object instance, Type type, string member) Find(string target)
    {
      var dot = target.LastIndexOf('.');
      var typeName = target.Substring(0, dot);
      var components = Shell.AllComponents.Where(component => component.GetType().Name == typeName ||
        component.GetType().GetInterfaces().Any(type => type.Name == typeName)).ToList();
      if (components.Count > 1) throw new ArgumentException("More than one component is named " + typeName);
      var instance = components.SingleOrDefault();
      var found = instance == null
        ? myPlugin.GetTypes().SingleOrDefault(candidate => candidate.Name == typeName && candidate.IsAbstract && candidate.IsSealed)
          ?? throw new ArgumentException("No component " + typeName)
        : instance.GetType().Name == typeName ? instance.GetType() : instance.GetType().GetInterfaces().First(candidate => candidate.Name == typeName);
      return (instance, found, target.Substring(dot + 1));
    }

    /// <summary>Writes each firing of a component's signal to the log, for as long as the component lives.</summary>
    private string Watch(string target)
    {
      // a signal of a component, or one below it (<Component>.<Property>.<Signal>)
      var path = target.Split('.');
      var (instance, type, memberName) = Find(path[0] + "." + path[1]);
      var signal = new[] { type }.Concat(type.GetInterfaces()).Select(candidate => candidate.GetProperty(memberName)).First(property => property != null).GetValue(instance);
      foreach (var name in path.Skip(2)) signal = signal.GetType().GetProperty(name).GetValue(signal);
      var signalType = signal.GetType().GetInterfaces().First(candidate => candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(JetBrains.DataFlow.ISignal<>));
      var handler = typeof(ShellConsole).GetMethod(nameof(LogFiring), BindingFlags.NonPublic | BindingFlags.Static)
        .MakeGenericMethod(signalType.GetGenericArguments()[0]).Invoke(null, new object[] { target });
      signalType.GetMethod("Advise").Invoke(signal, new[] { Shell.LifetimeOf(instance), handler });
      return "";
    }

    private static Action<T> LogFiring<T>(string name) => value => Log.Write("signal", name + (typeof(T) == typeof(bool) ? "" : " " + Format(value)));

    private string Call(string target, List<string> arguments)
    {
      var (instance, type, memberName) = Find(target);
      var typeName = type.Name;

      const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
      var types = new[] { type }.Concat(type.GetInterfaces()).ToList();
      var property = types.Select(candidate => candidate.GetProperty(memberName, flags)).FirstOrDefault(candidate => candidate != null);
      if (property != null && arguments.Count == 0) return Format(property.GetValue(instance));

      var method = types.SelectMany(candidate => candidate.GetMethods(flags)).FirstOrDefault(candidate => candidate.Name == memberName &&
        candidate.GetParameters().Count(parameter => !parameter.IsOut) == arguments.Count)
        ?? throw new ArgumentException("No method " + memberName + " with " + arguments.Count + " arguments on " + typeName);
      if (method.IsGenericMethodDefinition)
      {
        // a settings provider's entry, such as GetValue(key => key.Entry), is named as <Key>.<Entry>
        var entry = FindEntry(arguments[0]);
        method = method.MakeGenericMethod(entry.DeclaringType, entry.FieldType);
      }
      var parameters = method.GetParameters();
      var values = new object[parameters.Length];
      var next = 0;
      for (var i = 0; i < parameters.Length; i++)
        if (!parameters[i].IsOut)
          values[i] = typeof(LambdaExpression).IsAssignableFrom(parameters[i].ParameterType)
            ? EntryExpression(FindEntry(arguments[next++]))
            : Convert(arguments[next++], parameters[i].ParameterType);
      object result;
      try { result = method.Invoke(instance, values); }
      catch (TargetInvocationException e) { throw e.InnerException; }

      var output = new StringBuilder(method.ReturnType == typeof(void) ? "done" : Format(result));
      for (var i = 0; i < parameters.Length; i++)
        if (parameters[i].IsOut) output.Append("\n" + parameters[i].Name + " = " + Format(values[i]));
      return output.ToString();
    }

    private static LambdaExpression EntryExpression(FieldInfo entry)
    {
      var key = Expression.Parameter(entry.DeclaringType, "key");
      return Expression.Lambda(Expression.Field(key, entry), key);
    }

    /// <summary>Text to a parameter's type: text, numbers, booleans, enum names, comma-separated lists, or a type with a one-argument constructor.</summary>
    public static object Convert(string text, Type type)
    {
      if (type == typeof(string) || type == typeof(object)) return text;
      // a session by its name, a test by its full name
      if (type.IsAssignableFrom(typeof(JetBrains.ReSharper.UnitTestFramework.Session.UnitTestSession)))
        return ourCurrent.Solution.GetComponent<UnitTestSessionRepository>().Find(text);
      if (type.IsAssignableFrom(typeof(UnitTestElement))) return ourCurrent.Tests(text).Single();
      // a place in a file's document as <file>:<line>:<column>, 1-based; the open snapshot of a workspace by its id
      if (type == typeof(JetBrains.DocumentModel.DocumentOffset))
      {
        var place = text.Split(':');
        var document = ourCurrent.Solution.GetComponent<JetBrains.DocumentManagers.DocumentManager>().GetOrCreateDocument(JetBrains.Util.FileSystemPath.Parse(Path.Combine(ourCurrent.BaseFolder, place[0])));
        return new JetBrains.DocumentModel.DocumentOffset(document,
          document.GetLineStartOffset((JetBrains.Util.dataStructures.TypedIntrinsics.Int32<JetBrains.DocumentModel.DocLine>) (int.Parse(place[1]) - 1)) + int.Parse(place[2]) - 1);
      }
      if (type == typeof(JetBrains.dotCover.Shared.LightContainer.ILightContainer))
        return ourCurrent.Shell.Components.GetComponent<IWorkspacesRegistry>().Workspaces
          .Single(workspace => workspace.GetComponent<WorkspaceId>().ToString() == text).SnapshotContainer.Value;
      if (type.IsEnum) return Enum.Parse(type, text, true);
      var converter = TypeDescriptor.GetConverter(type);
      if (type.IsPrimitive || type == typeof(decimal)) return converter.ConvertFromInvariantString(text);
      var itemType = type.IsArray ? type.GetElementType()
        : type.IsGenericType && type.GetGenericArguments().Length == 1 && typeof(IEnumerable).IsAssignableFrom(type) ? type.GetGenericArguments()[0] : null;
      if (itemType != null)
      {
        // a comma inside parentheses, as in a method's signature, doesn't separate items
        var items = Regex.Split(text, ",(?![^(]*\\))").Select(item => Convert(item, itemType)).ToArray();
        var array = Array.CreateInstance(itemType, items.Length);
        items.CopyTo(array, 0);
        return type.IsAssignableFrom(array.GetType()) ? array : Activator.CreateInstance(type, array);
      }
      foreach (var constructor in type.GetConstructors().Where(candidate => candidate.GetParameters().Length == 1))
      {
        try { return constructor.Invoke(new[] { Convert(text, constructor.GetParameters()[0].ParameterType) }); }
        catch (Exception) { }
      }
      throw new ArgumentException("Cannot make a " + type.Name + " of '" + text + "'");
    }

    /// <summary>Text of a value: objects by their public properties, sequences in brackets.</summary>
    public static string Format(object value, int depth = 0)
    {
      switch (value)
      {
        case null: return "null";
        case string text: return text;
        case IFormattable formattable when value.GetType().IsPrimitive || value is Enum || value is decimal:
          return formattable.ToString(null, CultureInfo.InvariantCulture);
        case bool flag: return flag.ToString();
        case object own when value.GetType().GetMethod("ToString", Type.EmptyTypes).DeclaringType != typeof(object) && !(value is IEnumerable):
          return own.ToString();
        case IEnumerable sequence:
          return "[" + string.Join(", ", sequence.Cast<object>().Select(item => Format(item, depth + 1))) + "]";
      }
      var properties = value.GetType().GetProperties().Where(property => property.GetIndexParameters().Length == 0).ToList();
      if (properties.Count == 0 || depth > 3) return value.ToString();
      return "{" + string.Join(", ", properties.Select(property => property.Name + "=" + Format(property.GetValue(value), depth + 1))) + "}";
    }

    #endregion

    /// <summary>The start: <c>[--host folder] [script]</c>; without a script the commands come from standard input.</summary>
    public static int Main(string[] args, Assembly plugin)
    {
      // --windows plays Rider on Windows, where the coverage profiler runs
      if (args.Contains("--windows")) JetBrains.Util.PlatformUtil.IsRunningUnderWindows = true;
      // --internal plays Rider's internal mode
      JetBrains.Application.Environment.RunsProducts.ProductConfigurations.InternalMode = args.Contains("--internal");
      args = args.Where(arg => arg != "--windows" && arg != "--internal").ToArray();
      var hostIndex = Array.IndexOf(args, "--host");
      var host = hostIndex >= 0 ? Path.GetFullPath(args[hostIndex + 1]) : Path.Combine(Path.GetTempPath(), "dotCoverHost-" + Guid.NewGuid().ToString("N"));
      var script = args.Where((arg, index) => arg != "--host" && (hostIndex < 0 || index != hostIndex + 1)).FirstOrDefault();
      var input = script == null ? Console.In : new StreamReader(script);
      Log.Out = Console.Out;
      var console = new ShellConsole(host, script == null ? Environment.CurrentDirectory : Path.GetDirectoryName(Path.GetFullPath(script)), plugin);
      var failed = false;
      string line;
      while (!console.Quit && (line = input.ReadLine()) != null)
      {
        if (Split(line).Count == 0) continue;
        Console.WriteLine("> " + line.Trim());
        try
        {
          var output = console.Execute(line);
          if (output.Length > 0) Console.WriteLine(output);
        }
        catch (Exception e)
        {
          failed = true;
          Console.WriteLine("error: " + e.Message);
          Idle.Pump();
        }
      }
      if (!console.Quit) console.Shell.Stop();
      return failed ? 1 : 0;
    }
  }
}
