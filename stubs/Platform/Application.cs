// Stand-in for the IDE platform's component attributes, zones, data contexts and the host's own settings keys.
using System;
using System.Collections.Generic;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;
using JetBrains.Util;

namespace JetBrains.Application
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ShellComponentAttribute : Attribute { }
}

namespace JetBrains.Application.Components
{
  /// <summary>The implementing component stands in place of <typeparamref name="T"/>, which is then not created.</summary>
  public interface IHideImplementation<T> { }
}

namespace JetBrains.Application.BuildScript.Application.Zones
{
  public interface IZone { }

  public interface IRequire<TZone> where TZone : IZone { }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ZoneMarkerAttribute : Attribute { }
}

namespace JetBrains.Application.DataContext
{
  public interface IDataContext { }

  public interface IDataContexts
  {
    IDataContext Empty { get; }
    IDataContext CreateWithDataRules(DataFlow.Lifetime lifetime, DataRules rules);
  }

  public class DataConstant<T>
  {
    public DataConstant(string name) { Name = name; }
    public string Name { get; }
  }

  /// <summary>Values that a data context gives for data constants.</summary>
  public class DataRules : IDataContext
  {
    public Dictionary<object, object> Values { get; } = new Dictionary<object, object>();

    public static DataRules AddRule<T>(string name, DataConstant<T> constant, Func<IDataContext, T> value)
    {
      var rules = new DataRules();
      rules.Values[constant] = value(rules);
      return rules;
    }
  }
}

namespace JetBrains.Application.Settings.WellKnownRootKeys
{
  [SettingsKey(typeof(System.Reflection.Missing), "Environment settings")]
  public class EnvironmentSettings { }
}

namespace JetBrains.UsageStatistics
{
  [SettingsKey(typeof(EnvironmentSettings), "Feedback")]
  public class FeedbackSettings
  {
    [SettingsEntry(false, "Send activity logs")]
    public readonly bool SendActivityLogs;
  }
}

namespace JetBrains.Application.Communication
{
  [SettingsKey(typeof(EnvironmentSettings), "Web proxy")]
  public class WebProxySettings
  {
    [SettingsEntry(false, "Use a custom proxy")]
    public readonly bool IsCustomProxy;

    [SettingsEntry("", "Proxy host name")]
    public readonly string Hostname;

    [SettingsEntry(0, "Proxy port")]
    public readonly int Port;

    [SettingsEntry("", "Proxy user name")]
    public readonly string Username;

    [SettingsEntry("", "Proxy password")]
    public readonly string Password;
  }
}

namespace JetBrains.Application
{
  public enum HostFolderLifetime
  {
    PerInstance,
    RestartedApplication,
  }

  public interface IApplicationHost
  {
    FileSystemPath GetHostFolder(HostFolderLifetime lifetime, BuildScript.ApplicationHostDetails details);
  }

  /// <summary>The host's folders are the shell's host folder.</summary>
  [ShellComponent]
  public class ApplicationHost : IApplicationHost
  {
    private readonly IdeShell.Shell myShell;
    public ApplicationHost(IdeShell.Shell shell) { myShell = shell; }

    public FileSystemPath GetHostFolder(HostFolderLifetime lifetime, BuildScript.ApplicationHostDetails details) =>
      FileSystemPath.Parse(myShell.HostFolder);
  }
}

namespace JetBrains.Application.BuildScript
{
  public enum ApplicationHostDetails
  {
    DetailedProductInfo,
    IdeDirectoryProvider,
  }
}

namespace JetBrains.Application.Progress
{
  public interface IProgressIndicator { }

  public static class NullProgressIndicator
  {
    /// <summary>
    /// Gives null in this stub, unlike the platform, whose Create returns a progress indicator
    /// object that ignores progress.
    /// </summary>
    public static IProgressIndicator Create() => null;
  }
}

namespace JetBrains.Application.Parts
{
  public class PartsNamespace { }
}

namespace JetBrains.Application.Threading.TaskExecution
{
  public class TaskExecutionNamespace { }
}

namespace JetBrains.Util.Concurrency
{
  public class ConcurrencyNamespace { }
}

namespace JetBrains.Application.UI.PopupLayout
{
  public interface IMainWindowPopupWindowContext
  {
    object Source { get; }
  }

  [ShellComponent]
  public class MainWindowPopupWindowContext : IMainWindowPopupWindowContext
  {
    public object Source => "MainWindow";
  }
}

namespace JetBrains.ReSharper.Feature.Services.Navigation
{
  using System.Linq;
  using JetBrains.ProjectModel;

  public class NavigationOptions
  {
    public static NavigationOptions FromWindowContext(object source, string title, bool activate) => new NavigationOptions();
  }

  /// <summary>Opens a file at a line in the editor: the shell writes it to its log.</summary>
  public class TextNavigationPoint
  {
    private readonly ProjectFileTextRange myRange;
    public TextNavigationPoint(ProjectFileTextRange range) { myRange = range; }

    public bool Navigate(NavigationOptions options)
    {
      var text = System.IO.File.ReadAllText(myRange.ProjectFile.Location.FullPath);
      var line = 1 + text.Take(myRange.Range.StartOffset).Count(character => character == '\n');
      IdeShell.Log.Write("navigation", myRange.ProjectFile.Location.FullPath + ":" + line);
      return true;
    }
  }
}

namespace JetBrains.ReSharper.Psi
{
  public static class CompilationContextCookie
  {
    /// <summary>
    /// The returned reader does nothing when disposed and sets no compilation context, unlike the
    /// platform's cookie, which sets a universal context for the thread until it is disposed.
    /// </summary>
    public static IDisposable GetExplicitUniversalContextIfNotSet() => new System.IO.StringReader("");

    /// <summary>Resolves in the context (here: the project) that the PSI file was read in anyway.</summary>
    public static IDisposable GetOrCreate(object resolveContext) => new System.IO.StringReader("");
  }
}

namespace JetBrains.ReSharper.Resources.Shell
{
  public static class ReadLockCookie
  {
    /// <summary>
    /// Takes no read lock in this stub, and disposing the reader releases nothing, whereas the
    /// platform's cookie holds the shell's read lock until it is disposed.
    /// </summary>
    public static IDisposable Create() => new System.IO.StringReader("");
  }
}

namespace JetBrains.Application.UI.PopupLayout
{
  /// <summary>Where a popup opens, created when it is shown.</summary>
  public class PopupWindowContextSource
  {
    public PopupWindowContextSource(Func<DataFlow.Lifetime, object> create) { Create = create; }
    public Func<DataFlow.Lifetime, object> Create { get; }
  }
}

namespace JetBrains.Application.Threading.Tasks
{
  public static class TaskEx
  {
    public static System.Threading.Tasks.Task<T> FromResult<T>(T value) => System.Threading.Tasks.Task.FromResult(value);
    public static readonly System.Threading.Tasks.Task CompletedTask = System.Threading.Tasks.Task.FromResult(true);
  }
}
