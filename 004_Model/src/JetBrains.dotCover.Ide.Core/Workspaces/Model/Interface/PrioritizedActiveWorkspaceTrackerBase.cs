/*
 * Base for trackers that feed the central active workspace tracker. Each instance owns a settable
 * workspace property and registers itself for the given lifetime.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface;

namespace JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface
{
  public abstract class PrioritizedActiveWorkspaceTrackerBase : IPrioritizedActiveWorkspaceTracker
  {
    public IProperty<Workspace.IWorkspace> ActiveWorkspace { get; }

    public abstract int Priority { get; }

    protected PrioritizedActiveWorkspaceTrackerBase([NotNull] Lifetime lifetime, [NotNull] IActiveWorkspaceTracker activeWorkspaceTracker)
    {
      this.ActiveWorkspace = new Property<Workspace.IWorkspace>(lifetime, "PrioritizedActiveWorkspaceTrackerBase.ActiveWorkspace");
      // Registration happens before derived constructors run, so their first assignment to
      // ActiveWorkspace already reaches the central tracker through its change subscription.
      activeWorkspaceTracker.RegisterPrioritizedTracker(lifetime, this);
    }
  }
}
