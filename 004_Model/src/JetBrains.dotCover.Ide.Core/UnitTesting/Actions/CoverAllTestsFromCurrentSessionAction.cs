/*
 * Registers a menu action, with Visual Studio and IDEA shortcuts and the cover-all icon, placed
 * first in the session run-all group. It keeps the run-all behaviour of its base class and only
 * replaces the host provider descriptor.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions.ActionManager;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.dotCover.Ide.Core.Resources;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session.Actions;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Actions
{
  [Action("Cover All Tests from Current Session",
     Id = 6698,
     VsShortcuts = new[] { "Control+U I", "Control+U Control+I" },
     IdeaShortcuts = new[] { "Control+T I", "Control+T Control+I" },
     Icon = typeof(UnitTestingCoverageThemedIcons.CoverAll))]
  internal class CoverAllTestsFromCurrentSessionAction : UnitTestSessionRunAllActionBase, IInsertFirst<UnitTestSessionRunAllActionGroup>
  {
    protected override IHostProviderDescriptor GetHostProviderDescriptor()
    {
      // The descriptor is looked up by the coverage provider id, so the inherited run-all logic
      // uses the coverage host.
      return UnitTestHost.Instance.GetProviderDescriptor(CoverageHostProviderConstants.ProviderId);
    }
  }
}
