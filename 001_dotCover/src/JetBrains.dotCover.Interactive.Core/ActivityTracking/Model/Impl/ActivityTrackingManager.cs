/*
 * Collects usage events and sends them to an activity tracking monitor from a background routine,
 * one request at a time. The public Track methods check a settings-backed enabled flag, wrap their
 * data in request objects and push them into a bounded queue under a lock. The routine is then
 * woken and drains the queue, pausing after each request. Lifetime durations are measured with
 * stopwatches kept in a lock-guarded dictionary keyed by lifetime, and are reported as countable
 * values when that lifetime ends. The component's own lifetime disposes the routine and empties
 * the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.UsageStatistics;
using JetBrains.Common.ActivityTracking;
using JetBrains.Common.Util;

namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Impl
{
  [ShellComponent]
  internal class ActivityTrackingManager : IActivityTracker, IHideImplementation<FakeActivityTracker>
  {
    /// <summary>
    /// Live value of the SendActivityLogs setting. The methods that queue requests read it at call
    /// time, so events raised while it is false are not queued.
    /// </summary>
    [NotNull] private readonly IProperty<bool> myTrackingEnabled;
    [NotNull] private readonly IActivityTrackingMonitor myActivityTrackingMonitor;

    //Activity tracking
    private const int MaxQueuedTrackingRequestsCount = 100;
    /// <summary>
    /// Pause in milliseconds after each executed request, so a queue holding the maximum of 100
    /// requests takes at least 150 seconds to drain.
    /// </summary>
    private const int TrackingRequestsExecutionInterval = 1500;
    [NotNull] private readonly BackgroundRoutine myBackgroundRoutine;
    private bool myFirstRun = true;
    /// <summary>
    /// FIFO of pending requests, capped at MaxQueuedTrackingRequestsCount and guarded by
    /// myTrackingRequestsQueueAccess, because callers, the background routine and the termination
    /// action all touch it.
    /// </summary>
    [NotNull] private readonly Queue<ITrackingRequest> myTrackingRequestsQueue = new Queue<ITrackingRequest>();
    [NotNull] private readonly object myTrackingRequestsQueueAccess = new object();
    //Lifetime duration tracking
    [NotNull] private readonly IDictionary<Lifetime, LifetimeDurationTrackingParameters> myLifetimesDictionary = new Dictionary<Lifetime, LifetimeDurationTrackingParameters>();
    /// <summary>
    /// Guards myLifetimesDictionary, which maps each tracked lifetime to its stopwatch and
    /// reporting settings, with at most one entry per lifetime.
    /// </summary>
    [NotNull] private readonly object myLifetimesDictionaryAccess = new object();

    public ActivityTrackingManager(
      [NotNull] Lifetime lifetime, [NotNull] IActivityTrackingMonitorFactory activityTrackingMonitorFactory, [NotNull] IGlobalSettingsProvider globalSettingsProvider)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (activityTrackingMonitorFactory == null) throw new ArgumentNullException("activityTrackingMonitorFactory");

      myActivityTrackingMonitor = activityTrackingMonitorFactory.CreateGoogleMonitor("<analytics-tracking-id>");
      myBackgroundRoutine = new BackgroundRoutine("ActivityTrackingManagerRoutine", BackgroundRoutineAction);
      // Tying the routine to the component's lifetime disposes it when that lifetime ends.
      lifetime.AddDispose(myBackgroundRoutine);
      // Drops requests still pending at termination so that they are not executed.
      lifetime.AddAction(() =>
      {
        lock (myTrackingRequestsQueueAccess)
        {
          myTrackingRequestsQueue.Clear();
        }
      });
      
      myTrackingEnabled = globalSettingsProvider.GetValueProperty<FeedbackSettings, bool>(lifetime, key => key.SendActivityLogs);
      // Switching the setting off only turns the monitor off; requests already in the queue are
      // not removed.
      myTrackingEnabled.Change.Advise_HasNew(lifetime, args =>
      {
        if (!args.New)
        {
          myActivityTrackingMonitor.TurnOff();
          return;
        }

        myActivityTrackingMonitor.TurnOn();
        // The environment request is queued on the first enabling only; later off-and-on switches
        // do not repeat it.
        if (myFirstRun)
        {
          myFirstRun = false;
          TryEnqueueTrackingRequest(new EnvironmentTrackingRequest());
        }
      });
    }

    public void TrackAction(string actionName, string details)
    {
      if (myTrackingEnabled.Value)
      {
        TryEnqueueTrackingRequest(new ActionTrackingRequest(actionName, details));
      }
    }

    public void TrackStringParameterValue(string parameterName, string value)
    {
      if (myTrackingEnabled.Value)
      {
        TryEnqueueTrackingRequest(new ParameterValueTrackingRequest(parameterName, value));
      }
    }

    public void TrackCountableParameterValue(
      string parameterName, ulong value, ICountableParameterValuesQuantizer quantizer, ICountableParameterValuesPresenter presenter)
    {
      if (!myTrackingEnabled.Value) return;
      // The raw value is never sent, only its interval's text. For example, 37 with the step-10
      // linear quantizer and the unitless presenter becomes "30..40".
      var interval = quantizer.GetInterval(value);
      TryEnqueueTrackingRequest(new ParameterValueTrackingRequest(parameterName, presenter.GetIntervalPresentation(interval)));
    }

    public void TrackLifetimeDuration(
      Lifetime lifetime, string parameterName, ICountableParameterValuesQuantizer millisecondsQuantizer, ICountableParameterValuesPresenter millisecondsPresenter)
    {
      lock (myLifetimesDictionaryAccess)
      {
        // A lifetime can be tracked only once at a time; a second call before it ends or is
        // aborted throws.
        if (myLifetimesDictionary.ContainsKey(lifetime))
        {
          throw new ApplicationException("Try to track the duration of the lifetime that is already being tracked");
        }

        var stopwatch = new Stopwatch();
        myLifetimesDictionary.Add(lifetime, new LifetimeDurationTrackingParameters(stopwatch, parameterName, millisecondsQuantizer, millisecondsPresenter));
        // On termination the entry is removed under the lock, but the report is queued outside it.
        // If AbortLifetimeDurationTracking already removed the entry, nothing is reported.
        lifetime.AddAction(() =>
        {
          LifetimeDurationTrackingParameters parameters;
          lock (myLifetimesDictionaryAccess)
          {
            if (!myLifetimesDictionary.TryGetValue(lifetime, out parameters)) return;
            parameters.Stopwatch.Stop();
            myLifetimesDictionary.Remove(lifetime);
          }
          // Goes through the countable path, so the enabled check happens when the lifetime ends,
          // not when tracking started.
          TrackCountableParameterValue(parameters.ParameterName, (ulong)parameters.Stopwatch.ElapsedMilliseconds,
                                       parameters.MillisecondsQuantizer, parameters.MillisecondsPresenter);
        });
        // Started last, after the entry and the termination action are in place.
        stopwatch.Start();
      }
    }

    public void AbortLifetimeDurationTracking(Lifetime lifetime)
    {
      // Requires the lifetime to still be alive.
      lifetime.AssertIsAlive();

      lock (myLifetimesDictionaryAccess)
      {
        // With the entry gone, the termination action registered in TrackLifetimeDuration returns
        // early and reports nothing; removing an untracked lifetime has no effect.
        myLifetimesDictionary.Remove(lifetime);
      }
    }

    /// <summary>
    /// Per-lifetime state held in myLifetimesDictionary between TrackLifetimeDuration and the
    /// lifetime's termination.
    /// </summary>
    private class LifetimeDurationTrackingParameters
    {
      public Stopwatch Stopwatch { get; private set; }
      public string ParameterName { get; private set; }
      public ICountableParameterValuesQuantizer MillisecondsQuantizer { get; private set; }
      public ICountableParameterValuesPresenter MillisecondsPresenter { get; private set; }

      public LifetimeDurationTrackingParameters(Stopwatch stopwatch, string parameterName, ICountableParameterValuesQuantizer millisecondsQuantizer, ICountableParameterValuesPresenter millisecondsPresenter)
      {
        Stopwatch = stopwatch;
        ParameterName = parameterName;
        MillisecondsQuantizer = millisecondsQuantizer;
        MillisecondsPresenter = millisecondsPresenter;
      }
    }

    private class ActionTrackingRequest : ITrackingRequest
    {
      [NotNull] private readonly string myActionName;
      [CanBeNull] private readonly string myDetails;

      public ActionTrackingRequest([NotNull] string actionName, [CanBeNull] string details)
      {
        myActionName = actionName;
        myDetails = details;
      }

      public void Execute(IActivityTrackingMonitor activityTrackingMonitor)
      {
        // Non-empty details are sent as an extra argument; null or empty details use the
        // two-argument call.
        if (!string.IsNullOrEmpty(myDetails))
        {
          activityTrackingMonitor.TrackViewShown("Action", myActionName, myDetails);
          return;
        }

        activityTrackingMonitor.TrackViewShown("Action", myActionName);
      }
    }

    private class ParameterValueTrackingRequest : ITrackingRequest
    {
      [NotNull] private readonly string myParameterName;
      [NotNull] private readonly string myPresentableValue;

      public ParameterValueTrackingRequest([NotNull] string parameterName, [NotNull] string presentableValue)
      {
        myParameterName = parameterName;
        myPresentableValue = presentableValue;
      }

      public void Execute(IActivityTrackingMonitor activityTrackingMonitor)
      {
        // Every parameter value, whether a plain string or a quantized interval, goes under the
        // "Parameters" category.
        activityTrackingMonitor.TrackStringValue("Parameters", myParameterName, myPresentableValue);
      }
    }

    private class EnvironmentTrackingRequest : ITrackingRequest
    {
      public void Execute(IActivityTrackingMonitor activityTrackingMonitor)
      {
        activityTrackingMonitor.TrackEnvironment();
      }
    }

    private interface ITrackingRequest
    {
      void Execute(IActivityTrackingMonitor activityTrackingMonitor);
    }

    private void TryEnqueueTrackingRequest(ITrackingRequest request)
    {
      lock (myTrackingRequestsQueueAccess)
      {
        // When the queue is full, the request is dropped and the routine is not woken, since the
        // return leaves the method.
        if (myTrackingRequestsQueue.Count >= MaxQueuedTrackingRequestsCount) return;
        myTrackingRequestsQueue.Enqueue(request);
      }
      // Called after the lock is released; the routine then pulls requests through
      // TryDequeueTrackingRequest.
      myBackgroundRoutine.WakeUp();
    }

    /// <summary>
    /// Returns null on an empty queue, which ends the loop in BackgroundRoutineAction.
    /// </summary>
    private ITrackingRequest TryDequeueTrackingRequest()
    {
      ITrackingRequest request = null;
      lock (myTrackingRequestsQueueAccess)
      {
        if (myTrackingRequestsQueue.Count > 0)
        {
          request = myTrackingRequestsQueue.Dequeue();
        }
      }
      return request;
    }

    private void BackgroundRoutineAction()
    {
      // Keeps dequeuing until the queue is empty, including requests added while the loop runs.
      // Each request executes outside the queue lock.
      for (var trackingRequest = TryDequeueTrackingRequest(); trackingRequest != null; trackingRequest = TryDequeueTrackingRequest())
      {
        trackingRequest.Execute(myActivityTrackingMonitor);
        // The pause follows every request, including the last one before the queue empties.
        Thread.Sleep(TrackingRequestsExecutionInterval);
      }
    }
  }
}
