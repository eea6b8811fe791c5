// The stand-in IDE shell's log and idle tracking: what stand-in services were asked to do, the main thread's queue,
// and when the shell is idle.
using System;
using System.Collections.Generic;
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

  /// <summary>The main thread's queue and the count of work still running off the main thread.</summary>
  public static class Idle
  {
    private static readonly object ourLock = new object();
    private static readonly Queue<Action> ourQueue = new Queue<Action>();
    private static int ourBusy;
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(30);

    /// <summary>The thread that runs the commands and all main-thread work.</summary>
    public static Thread MainThread { get; set; }

    public static bool IsMainThread => Thread.CurrentThread == MainThread;

    public static void Enter() { lock (ourLock) ourBusy++; }

    public static void Exit()
    {
      lock (ourLock)
      {
        ourBusy--;
        Monitor.PulseAll(ourLock);
      }
    }

    /// <summary>Queues work for the main thread; the pump runs it.</summary>
    public static void Post(Action action)
    {
      lock (ourLock)
      {
        ourQueue.Enqueue(action);
        Monitor.PulseAll(ourLock);
      }
    }

    /// <summary>Runs the main thread's queue until it is empty and nothing runs in the background, and no new work has come
    /// for a moment (a continuation that no scheduler of the shell runs still comes back to the main thread).</summary>
    public static void Pump()
    {
      while (true)
      {
        Action action;
        lock (ourLock)
        {
          while (ourQueue.Count == 0 && ourBusy > 0) Monitor.Wait(ourLock);
          if (ourQueue.Count == 0) Monitor.Wait(ourLock, QuietPeriod);
          if (ourQueue.Count == 0 && ourBusy == 0) return;
          if (ourQueue.Count == 0) continue;
          action = ourQueue.Dequeue();
        }
        try { action(); }
        catch (Exception e) { Log.Write("error", e.GetType().Name + ": " + e.Message); }
      }
    }
  }
}
