// Stand-in for the IDE platform's threading (JetBrains.Application.Threading, .Tasks, JetBrains.Threading, JetBrains.Util.Threading):
// one main thread that the shell pumps, background tasks on the thread pool, grouping events and synchronized lifetimes.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.Threading;
using IdeShell;

namespace JetBrains.Application.Threading
{
  public interface IThreading
  {
    TaskHost Tasks { get; }
    ShellDispatcher Dispatcher { get; }
    void ExecuteOrQueue(string name, Action action);
    void ExecuteOrQueue(Lifetime lifetime, string name, Action action);
    void ExecuteOrQueueEx(Lifetime lifetime, string name, Action action);
    void QueueAt(Lifetime lifetime, string name, TimeSpan delay, Action action);
    GroupingEvent CreateGroupingEvent(Lifetime lifetime, string name, TimeSpan interval, Action action = null);
  }

  public interface IShellLocks : IThreading
  {
    IDisposable UsingReadLock();
    ReentrancyGuard ReentrancyGuard { get; }
    void Queue(Lifetime lifetime, string name, Action action);
  }

  /// <summary>A read activity: its start and its end on the main thread, its work in the background; cancelled when interrupted.</summary>
  public class InterruptableReadActivityThe
  {
    private readonly IShellLocks myLocks;
    private readonly Func<bool> myInterrupted;

    public InterruptableReadActivityThe(Lifetime lifetime, IShellLocks locks, Func<bool> interrupted)
    {
      myLocks = locks;
      myInterrupted = interrupted;
    }

    public Action FuncStart { get; set; }
    public Action FuncRun { get; set; }
    public Action FuncCompleted { get; set; }
    public Action FuncCancelled { get; set; }

    public void DoStart() => myLocks.ExecuteOrQueue("InterruptableReadActivity", () =>
    {
      if (myInterrupted())
      {
        FuncCancelled?.Invoke();
        return;
      }
      using (myLocks.UsingReadLock()) FuncStart?.Invoke();
      myLocks.Tasks.Factory.StartNew(() => FuncRun?.Invoke()).ContinueWith(run =>
      {
        if (run.Exception != null || myInterrupted()) FuncCancelled?.Invoke();
        else FuncCompleted?.Invoke();
      }, myLocks.Tasks.GuardedMainThreadScheduler);
    });
  }

  /// <summary>Where long read activities check that they may go on; nothing interrupts them here.</summary>
  public static class InterruptableActivityCookie
  {
    /// <summary>
    /// The body is empty here, so activities that poll this are never stopped. In the platform,
    /// this call throws to cancel the read activity once it has been interrupted.
    /// </summary>
    public static void CheckAndThrow(object unused = null) { }
  }

  /// <summary>Asserts that the caller runs on the main thread, as the guarded code must.</summary>
  public class ReentrancyGuard
  {
    public void AssertGuarded()
    {
      if (!Idle.IsMainThread) throw new InvalidOperationException("Not on the main thread");
    }
  }

  public class ShellDispatcher
  {
    /// <summary>
    /// Both the name and the priority are ignored here, so every action joins the same main-thread
    /// queue in the order posted. The platform dispatcher schedules actions by their priority.
    /// </summary>
    public void BeginInvoke(string name, Action action, JetBrains.Util.Threading.Tasks.TaskPriority priority) => Idle.Post(action);

    public bool CheckAccess() => Idle.IsMainThread;

    public void AssertAccess()
    {
      if (!CheckAccess()) throw new InvalidOperationException("Not on the main thread");
    }
  }

  [ShellComponent]
  public class ShellLocks : IShellLocks
  {
    private readonly ReaderWriterLockSlim myLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    public TaskHost Tasks { get; } = new TaskHost();
    public ShellDispatcher Dispatcher { get; } = new ShellDispatcher();
    public ReentrancyGuard ReentrancyGuard { get; } = new ReentrancyGuard();

    public IDisposable UsingReadLock()
    {
      myLock.EnterReadLock();
      return new Releaser(myLock.ExitReadLock);
    }

    public void ExecuteOrQueue(string name, Action action)
    {
      if (Idle.IsMainThread) action();
      else Idle.Post(action);
    }

    public void ExecuteOrQueue(Lifetime lifetime, string name, Action action) => ExecuteOrQueue(name, () => { if (!lifetime.IsTerminated) action(); });

    public void ExecuteOrQueueEx(Lifetime lifetime, string name, Action action) => ExecuteOrQueue(lifetime, name, action);

    public void Queue(Lifetime lifetime, string name, Action action) => Idle.Post(() => { if (!lifetime.IsTerminated) action(); });

    /// <summary>Queues the action on the main thread once the delay has passed (a delay that the shell doesn't wait for).</summary>
    public void QueueAt(Lifetime lifetime, string name, TimeSpan delay, Action action) =>
      System.Threading.Tasks.Task.Delay(delay).ContinueWith(_ => Idle.Post(() => { if (!lifetime.IsTerminated) action(); }));

    public GroupingEvent CreateGroupingEvent(Lifetime lifetime, string name, TimeSpan interval, Action action = null)
    {
      var groupingEvent = new GroupingEvent(lifetime, name, interval);
      if (action != null) groupingEvent.Outgoing.Advise(lifetime, action);
      return groupingEvent;
    }

    private class Releaser : IDisposable
    {
      private readonly Action myRelease;
      public Releaser(Action release) { myRelease = release; }
      public void Dispose() => myRelease();
    }
  }
}

namespace JetBrains.Application.Threading.Tasks
{
  public enum Scheduling
  {
    MainGuard,
    FreeThreaded,
    FileSystemOutOfOrder,
    FairThreadPool,
    FreeThread = FreeThreaded,
    Background = FreeThreaded,
  }

  public class TaskHost
  {
    public TaskScheduler Scheduler { get; } = new BackgroundScheduler();
    public TaskScheduler GuardedMainThreadScheduler { get; } = new MainThreadScheduler();
    /// <summary>
    /// This returns the guarded scheduler itself. In the platform, the unguarded main-thread
    /// scheduler is a separate scheduler that runs tasks outside the reentrancy guard.
    /// </summary>
    public TaskScheduler UnguardedMainThreadScheduler => GuardedMainThreadScheduler;
    public TaskFactory Factory => new TaskFactory(Scheduler);

    public Task StartNew(Lifetime lifetime, Scheduling scheduling, Action action) =>
      StartNew<bool>(lifetime, scheduling, () => { action(); return true; });

    public Task<T> StartNew<T>(Lifetime lifetime, Scheduling scheduling, Func<Task<T>> action) => StartNew<Task<T>>(lifetime, scheduling, action).Unwrap();

    public Task<T> StartNew<T>(Lifetime lifetime, Scheduling scheduling, Func<T> action) =>
      new TaskFactory(scheduling == Scheduling.MainGuard ? GuardedMainThreadScheduler : Scheduler).StartNew(() =>
      {
        if (lifetime.IsTerminated) throw new OperationCanceledException();
        try { return action(); }
        catch (Exception e) when (!(e is OperationCanceledException))
        {
          Log.Write("error", e.GetType().Name + ": " + e.Message);
          throw;
        }
      });

    /// <summary>Runs tasks on the thread pool, counted as busy until they end.</summary>
    private class BackgroundScheduler : TaskScheduler
    {
      protected override void QueueTask(Task task)
      {
        Idle.Enter();
        ThreadPool.QueueUserWorkItem(_ =>
        {
          try { TryExecuteTask(task); }
          finally { Idle.Exit(); }
        });
      }

      protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;
      protected override IEnumerable<Task> GetScheduledTasks() => null;
    }

    private class MainThreadScheduler : TaskScheduler
    {
      protected override void QueueTask(Task task) => Idle.Post(() => TryExecuteTask(task));
      protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => Idle.IsMainThread && TryExecuteTask(task);
      protected override IEnumerable<Task> GetScheduledTasks() => null;
    }
  }

  /// <summary>Runs its tasks strictly one after another, in the order queued, on the thread pool.</summary>
  public class SingleThreadExecutorView : TaskScheduler
  {
    private readonly Queue<Task> myQueue = new Queue<Task>();
    private bool myRunning;

    public SingleThreadExecutorView(Lifetime lifetime, TaskHost tasks, string name) { }

    protected override void QueueTask(Task task)
    {
      Idle.Enter();
      lock (myQueue)
      {
        myQueue.Enqueue(task);
        if (myRunning) return;
        myRunning = true;
      }
      ThreadPool.QueueUserWorkItem(_ => Run());
    }

    private void Run()
    {
      while (true)
      {
        Task task;
        lock (myQueue)
        {
          if (myQueue.Count == 0)
          {
            myRunning = false;
            return;
          }
          task = myQueue.Dequeue();
        }
        try { TryExecuteTask(task); }
        finally { Idle.Exit(); }
      }
    }

    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;
    protected override IEnumerable<Task> GetScheduledTasks() => null;
  }
}

namespace JetBrains.Threading
{
  /// <summary>Fires <see cref="Outgoing"/> on the main thread once the interval has passed since the last incoming firing.</summary>
  public class GroupingEvent
  {
    private readonly TimeSpan myInterval;
    private readonly Timer myTimer;
    private bool myPending;

    public GroupingEvent(Lifetime lifetime, string name, TimeSpan interval)
    {
      myInterval = interval;
      Outgoing = new SimpleSignal(lifetime, name);
      myTimer = new Timer(_ => Elapsed());
      lifetime.AddAction(() =>
      {
        lock (myTimer)
        {
          myTimer.Dispose();
          if (!myPending) return;
          myPending = false;
        }
        Idle.Exit();
      });
    }

    public SimpleSignal Outgoing { get; }

    public void FireIncoming() => Fire(true);

    public void FireIncomingDontProlongate() => Fire(false);

    private void Fire(bool prolongate)
    {
      lock (myTimer)
      {
        if (myPending && !prolongate) return;
        if (!myPending) Idle.Enter();
        myPending = true;
        myTimer.Change(myInterval, Timeout.InfiniteTimeSpan);
      }
    }

    private void Elapsed()
    {
      lock (myTimer)
      {
        if (!myPending) return;
        myPending = false;
      }
      Idle.Post(Outgoing.Fire);
      Idle.Exit();
    }
  }
}

namespace JetBrains.Util.Threading
{
  /// <summary>A lifetime whose termination waits for the actions that run under it.</summary>
  public class SynchronizedLifetime
  {
    public enum TerminationThreadAffinity
    {
      UIThread,
      Arbitrary,
      AnyThread,
      HelperThread,
      DifferentThread,
    }

    private readonly object myLock = new object();
    private readonly LifetimeDefinition myDefinition = new LifetimeDefinition();

    public SynchronizedLifetime(Lifetime lifetime, TerminationThreadAffinity affinity = TerminationThreadAffinity.Arbitrary)
    {
      lifetime.AddAction(() => { lock (myLock) myDefinition.Terminate(); });
    }

    public Lifetime Lifetime => myDefinition.Lifetime;

    public bool ExecuteIfNotTerminated(Action action) => ExecuteIfNotTerminated(() => { action(); return true; });

    public T ExecuteIfNotTerminated<T>(Func<T> action)
    {
      lock (myLock) return myDefinition.Lifetime.IsTerminated ? default(T) : action();
    }
  }
}

namespace JetBrains.Threading
{
  public static class TaskUnwrapEx
  {
    public static Task Unwrap(this Task<Task> task) => System.Threading.Tasks.TaskExtensions.Unwrap(task);
  }
}
