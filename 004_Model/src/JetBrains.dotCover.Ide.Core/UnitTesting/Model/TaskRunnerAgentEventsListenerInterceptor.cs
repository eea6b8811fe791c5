/*
 * Lets other components intercept remote-task messages from task runner agents before the base
 * listener handles them. AddListener registers a callback for as long as its lifetime lasts.
 * Accept passes the message's run id and channel to the callbacks in order, and once one returns
 * true the rest are skipped and base handling is suppressed. ContinueRun fires AgentConnected with
 * a given run id and channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework.RemoteChannel;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  public class TaskRunnerAgentEventsListenerInterceptor : TaskRunnerAgentEventsListener
  {
    /// <summary>
    /// Every read and change of this list happens under myListenersLock.
    /// </summary>
    private readonly List<Func<string, IRemoteChannel,bool>> myListeners = new List<Func<string, IRemoteChannel, bool>>();
    private readonly object myListenersLock = new object();

    public TaskRunnerAgentEventsListenerInterceptor(Lifetime lifetime) : base(lifetime)
    {
    }

    public override void Accept(RemoteTask remoteTask, IDictionary<string, string> attributes, XmlReader reader, IRemoteChannel remoteChannel)
    {
      string runId = attributes["id"];

      lock (myListenersLock)
        if (myListeners.Any(func => func(runId,remoteChannel)))
          return;
      base.Accept(remoteTask, attributes,reader, remoteChannel);
    }

    public void AddListener(Lifetime lifetime, Func<string, IRemoteChannel, bool> func)
    {
      lock (myListenersLock)
        myListeners.Add(func);
      lifetime.AddAction(()=>
                           {
                             lock(myListenersLock)
                               myListeners.Remove(func);
                           });
    }

    public void ContinueRun(string newRunId,IRemoteChannel remoteChannel)
    {
      AgentConnected.Fire(new KeyValuePair<string, IRemoteChannel>(newRunId,remoteChannel));
    }
  }
}
