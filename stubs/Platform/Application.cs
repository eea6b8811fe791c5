// Stand-in for the IDE platform's component attributes, zones, data contexts and the host's own settings keys.
using System;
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
