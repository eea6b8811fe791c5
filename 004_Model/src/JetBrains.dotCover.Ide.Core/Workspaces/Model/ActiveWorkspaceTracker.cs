/*
 * Chooses the active workspace from all registered prioritized trackers: the non-null workspace of
 * the highest-priority tracker wins. Registrations are bound to lifetimes, and adding or removing
 * a tracker, or a change in any tracker's own workspace, triggers a recomputation. The public
 * property is guarded by a readonly token, so only this class can set it.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.Util;
using System.Linq;

namespace JetBrains.dotCover.Ide.Core.Workspaces.Model
{
  [ShellComponent]
  internal class ActiveWorkspaceTracker : IActiveWorkspaceTracker
  {
    private readonly IListEvents<IPrioritizedActiveWorkspaceTracker> myPrioritizedActiveWorkspaceTrackers;
    private readonly StandardPreconditions.ReadonlyToken myReadonlyToken;

    public ActiveWorkspaceTracker(Lifetime lifetime)
    {
      // EnsureReadonly with the stored token makes outside assignments to ActiveWorkspace fail;
      // UpdateCurrentActiveWorkspace passes the token to set it.
      ActiveWorkspace = new Property<Workspace.IWorkspace>(lifetime, "ActiveWorkspaceTracker.ActiveWorkspace").EnsureReadonly(myReadonlyToken = new StandardPreconditions.ReadonlyToken("ActiveWorkspaceTracker.ReadonlyToken"));
      
      myPrioritizedActiveWorkspaceTrackers = new ListEvents<IPrioritizedActiveWorkspaceTracker>(lifetime, "ActiveWorkspaceTracker.PrioritizedActiveWorkspaceTrackers");
      myPrioritizedActiveWorkspaceTrackers.View(lifetime, (trackerLifetime, tracker) =>
      {
        // Each subscription ends with that tracker's registration lifetime, so removed trackers
        // stop triggering updates.
        tracker.ActiveWorkspace.Change.Advise_NoAcknowledgement(trackerLifetime, UpdateCurrentActiveWorkspace);
      });

      myPrioritizedActiveWorkspaceTrackers.AddRemove.Advise_NoAcknowledgement(lifetime, UpdateCurrentActiveWorkspace);

      UpdateCurrentActiveWorkspace();
    }

    public void RegisterPrioritizedTracker(Lifetime lifetime, IPrioritizedActiveWorkspaceTracker prioritizedTracker)
    {
      myPrioritizedActiveWorkspaceTrackers.Add(lifetime, prioritizedTracker);
    }

    public IProperty<Workspace.IWorkspace> ActiveWorkspace { get; }

    private void UpdateCurrentActiveWorkspace()
    {
      // For example, trackers with priority 5 and no workspace and priority 0 with workspace W
      // yield W; with no trackers, or only null workspaces, the result is null, and ties keep
      // registration order.
      var activeWorkspace = myPrioritizedActiveWorkspaceTrackers.OrderByDescending(tracker => tracker.Priority).SelectNotNull(tracker => tracker.ActiveWorkspace.Value).FirstOrDefault();

      ActiveWorkspace.SetValue(activeWorkspace, myReadonlyToken);
    }
  }
}
