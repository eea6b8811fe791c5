// The stand-in IDE shell's console, `rd` command: what the Rider front end does with the protocol models of the open solution.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using JetBrains.Platform.RdFramework;
using JetBrains.Platform.RdFramework.Impl;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.Rider.Model;

namespace IdeShell
{
  public partial class ShellConsole
  {
    /// <summary><c>rd get|print|set|fire|call|watch &lt;path&gt; [value]</c> on a model object of the open solution, such as
    /// <c>RdFSharpModel.FSharpInteractiveHost.MoveCaretOnSendLine</c> or <c>DotCoverModel.Workspaces[&lt;id&gt;].Snapshot</c>.</summary>
    private string Rd(List<string> words)
    {
      var path = words[2];
      var value = words.Count > 3 ? string.Join(" ", words.Skip(3)) : null;
      var target = RdFind(path);
      switch (words[1])
      {
        case "get" when value == null:
          return target is IRdValue property ? Format(property.Value) : target is IPrintable ? RdPrint(target) : Format(target);
        case "print" when value == null:
          return RdPrint(target);
        case "set" when value != null:
          var settable = target as IRdValue ?? throw new ArgumentException(path + " is not a property");
          settable.Value = Convert(value, settable.ValueType);
          return "";
        case "fire":
          var signal = target as IRdFireable ?? throw new ArgumentException(path + " is not a signal");
          signal.Fire(RdArgument(value, signal.ValueType, path));
          return "";
        case "call":
          var endpoint = target as IRdCallable ?? throw new ArgumentException(path + " is not an endpoint");
          return Format(endpoint.Call(RdArgument(value, endpoint.RequestType, path)));
        case "watch" when value == null:
          var watchable = target as IRdWatchable ?? throw new ArgumentException(path + " is not a property, signal or collection");
          watchable.Advise(Shell.LifetimeOf(Solution.GetComponent<SolutionModel>()),
            changed => Log.Write("rd", path + (changed is RdVoid ? "" : " " + Format(changed))));
          return "";
        default:
          throw new ArgumentException("Unknown command: " + string.Join(" ", words));
      }
    }

    private static object RdArgument(string text, Type type, string path) =>
      text != null ? Convert(text, type) : type == typeof(RdVoid) ? RdVoid.Instance : throw new ArgumentException(path + " needs a " + type.Name);

    private static string RdPrint(object target)
    {
      var printer = new PrettyPrinter();
      target.PrintEx(printer);
      return printer.ToString();
    }

    /// <summary>The object at a path: a model of the solution by name, then public properties by name, <c>Name[key]</c> for an
    /// entry of a map or list. An RD property stands for its value where the path goes on below it.</summary>
    private object RdFind(string path)
    {
      object current = null;
      var segments = RdSegments(path);
      for (var i = 0; i < segments.Count; i++)
      {
        var (name, keys) = segments[i];
        current = i == 0 ? RdRoot(name) : RdMember(current, name, path);
        foreach (var key in keys) current = RdEntry(current, key, path);
      }
      return current;
    }

    /// <summary>Names separated by dots, each followed by its <c>[key]</c>s.</summary>
    private static List<(string name, List<string> keys)> RdSegments(string path)
    {
      var segments = new List<(string, List<string>)>();
      var name = new StringBuilder();
      var keys = new List<string>();
      for (var i = 0; i <= path.Length; i++)
      {
        if (i == path.Length || path[i] == '.')
        {
          if (name.Length == 0) throw new ArgumentException("A name is missing in " + path);
          segments.Add((name.ToString(), keys));
          name.Clear();
          keys = new List<string>();
        }
        else if (path[i] == '[')
        {
          var end = path.IndexOf(']', i);
          if (end < 0) throw new ArgumentException("No ] in " + path);
          keys.Add(path.Substring(i + 1, end - i - 1));
          i = end;
        }
        else name.Append(path[i]);
      }
      return segments;
    }

    /// <summary>A model that extends the solution, by its extension name or its type's name, with or without "Rd". One that nobody
    /// has asked for yet is created as its users create it, with its <c>Get&lt;Model&gt;(this Solution)</c>.</summary>
    private object RdRoot(string name)
    {
      var solution = Solution.GetComponent<SolutionModel>().GetCurrentSolution();
      bool Named(string candidate) =>
        string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase) || string.Equals(candidate, "Rd" + name, StringComparison.OrdinalIgnoreCase);
      var extension = solution.Extensions.FirstOrDefault(candidate => Named(candidate.Key) || Named(candidate.Value.GetType().Name)).Value;
      if (extension != null) return extension;
      var getter = Shell.Assemblies.SelectMany(assembly => assembly.GetTypes())
        .Where(type => type.IsAbstract && type.IsSealed && type.IsDefined(typeof(ExtensionAttribute), false))
        .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
        .FirstOrDefault(method => method.Name.StartsWith("Get") && Named(method.Name.Substring(3)) && method.GetParameters().Length == 1 &&
          method.GetParameters()[0].ParameterType == typeof(JetBrains.Rider.Model.Solution))
        ?? throw new ArgumentException("No model " + name + " in the solution");
      try { return getter.Invoke(null, new object[] { solution }); }
      catch (TargetInvocationException e) { throw e.InnerException; }
    }

    private static object RdMember(object current, string name, string path)
    {
      while (true)
      {
        if (current == null) throw new ArgumentException(path + ": nothing above " + name);
        var property = current.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(current);
        if (!(current is IRdValue rdProperty)) throw new ArgumentException(path + ": no " + name + " in " + current.GetType().Name);
        current = rdProperty.Value;
      }
    }

    private static object RdEntry(object current, string key, string path)
    {
      if (current is IRdValue property) current = property.Value;
      switch (current)
      {
        case IRdIndexable indexable: return indexable.Get(Convert(key, indexable.KeyType));
        case IList list: return list[int.Parse(key)];
        default: throw new ArgumentException(path + ": no entries for [" + key + "]");
      }
    }
  }
}
