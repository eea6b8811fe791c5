using System;
using System.IO;
using IdeShell;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
  /// <summary>Boots the stand-in shell as the start does, on a copy of example/Sample and a new host folder.</summary>
  public sealed class TestShell : IDisposable
  {
    private readonly StringWriter myLog = new StringWriter();

    /// <summary>
    /// Each shell sets the static platform flag, so a change made by one test never carries into
    /// the next. Tests run one at a time.
    /// </summary>
    public TestShell(bool windows = true)
    {
      // as the start with --windows: Rider on Windows, where the coverage profiler runs
      JetBrains.Util.PlatformUtil.IsRunningUnderWindows = windows;
      // A fresh temp root per shell keeps sample copies and host data from being shared between
      // tests.
      var root = Path.Combine(Path.GetTempPath(), "dotCoverTests-" + Guid.NewGuid().ToString("N"));
      SampleFolder = Path.Combine(root, "Sample");
      // The sample is found four levels up from the build output directory.
      ShellConsole.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/Sample"), SampleFolder);
      // what earlier runs of the start wrote beside the sample (settings files, scratch/) is left out
      foreach (var file in Directory.GetFiles(SampleFolder, "*.DotSettings*")) File.Delete(file);
      if (Directory.Exists(Path.Combine(SampleFolder, "scratch"))) Directory.Delete(Path.Combine(SampleFolder, "scratch"), true);
      HostFolder = Path.Combine(root, "host");
      // Log.Out is static. This shell's writer gets the log until Dispose sets it back to
      // TextWriter.Null.
      IdeShell.Log.Out = myLog;
      Console = new ShellConsole(HostFolder, SampleFolder, typeof(JetBrains.dotCover.Interactive.Core.ZoneMarker).Assembly);
    }

    public string SampleFolder { get; }
    public string HostFolder { get; }
    public ShellConsole Console { get; }
    public string Log => myLog.ToString();

    public string Run(string command) => Console.Execute(command);

    public void Write(string fileName, string text) => File.WriteAllText(Path.Combine(SampleFolder, fileName), text);

    public void Dispose()
    {
      if (!Console.Quit) Console.Shell.Stop();
      IdeShell.Log.Out = TextWriter.Null;
    }
  }
}
