// Stand-in for the coverage engine's infrastructure: web proxy settings, the analytics client, background routines.
using System;
using System.Threading;
using JetBrains.Application;

namespace JetBrains.dotCover.Workspace.Contract.Infrastructure
{
  public class CustomWebProxySettings
  {
    public static readonly CustomWebProxySettings Default = new CustomWebProxySettings(null, 0, null, null);

    public CustomWebProxySettings(string hostname, int port, string username, string password)
    {
      Hostname = hostname;
      Port = port;
      Username = username;
      Password = password;
    }

    public string Hostname { get; }
    public int Port { get; }
    public string Username { get; }
    public string Password { get; }
  }
}

namespace JetBrains.Common.ActivityTracking
{
  public interface IActivityTrackingMonitor
  {
    void TurnOn();
    void TurnOff();
    void TrackEnvironment();
    void TrackViewShown(string category, string name);
    void TrackViewShown(string category, string name, string details);
    void TrackStringValue(string category, string name, string value);
  }

  public interface IActivityTrackingMonitorFactory
  {
    IActivityTrackingMonitor CreateGoogleMonitor(string trackingId);
  }

  /// <summary>An analytics client that sends nothing: it writes each call to the shell's log.</summary>
  [ShellComponent]
  public class LoggingActivityTrackingMonitorFactory : IActivityTrackingMonitorFactory
  {
    public IActivityTrackingMonitor CreateGoogleMonitor(string trackingId) => new Monitor();

    private class Monitor : IActivityTrackingMonitor
    {
      private static void Write(string text) => IdeShell.Log.Write("analytics", text);
      public void TurnOn() => Write("TurnOn");
      public void TurnOff() => Write("TurnOff");
      public void TrackEnvironment() => Write("TrackEnvironment " + Environment.OSVersion + ", CLR " + Environment.Version);
      public void TrackViewShown(string category, string name) => Write("TrackViewShown " + category + "/" + name);
      public void TrackViewShown(string category, string name, string details) => Write("TrackViewShown " + category + "/" + name + " (" + details + ")");
      public void TrackStringValue(string category, string name, string value) => Write("TrackStringValue " + category + "/" + name + " = " + value);
    }
  }
}

namespace JetBrains.Common.Util
{
  /// <summary>A background thread that runs its action each time it is woken up; the shell counts it busy until the action ends.</summary>
  public class BackgroundRoutine : IDisposable
  {
    private readonly Action myAction;
    private readonly AutoResetEvent myWakeUp = new AutoResetEvent(false);
    private volatile bool myDisposed;
    private int myPending;

    public BackgroundRoutine(string name, Action action)
    {
      myAction = action;
      new Thread(Run) { Name = name, IsBackground = true }.Start();
    }

    public void WakeUp()
    {
      if (Interlocked.Exchange(ref myPending, 1) == 0) IdeShell.Idle.Enter();
      myWakeUp.Set();
    }

    private void Run()
    {
      while (true)
      {
        myWakeUp.WaitOne();
        if (myDisposed) return;
        Interlocked.Exchange(ref myPending, 0);
        try { myAction(); }
        catch (Exception e) { IdeShell.Log.Write("error", e.ToString()); }
        finally { IdeShell.Idle.Exit(); }
      }
    }

    public void Dispose()
    {
      myDisposed = true;
      if (Interlocked.Exchange(ref myPending, 0) == 1) IdeShell.Idle.Exit();
      myWakeUp.Set();
    }
  }
}
