// The stand-in IDE shell's log and idle tracking: what stand-in services were asked to do, and when the shell is idle.
using System;
using System.IO;
using System.Threading;

namespace IdeShell
{
  public static class Log
  {
    private static readonly object ourLock = new object();

    /// <summary>Where the log goes; the start points it at the console.</summary>
    public static TextWriter Out = TextWriter.Null;

    public static void Write(string category, string text)
    {
      lock (ourLock) Out.WriteLine("[" + category + "] " + text);
    }
  }

  /// <summary>Counts the work that is still running off the main thread.</summary>
  public static class Idle
  {
    private static readonly object ourLock = new object();
    private static int ourBusy;

    public static void Enter() { lock (ourLock) ourBusy++; }

    public static void Exit()
    {
      lock (ourLock)
      {
        ourBusy--;
        Monitor.PulseAll(ourLock);
      }
    }

    /// <summary>Waits until nothing runs in the background.</summary>
    public static void Pump()
    {
      lock (ourLock)
        while (ourBusy > 0) Monitor.Wait(ourLock);
    }
  }
}
