/*
 * Registers the context action that covers the tests in the current selection. It appears in three
 * places: last in the solution item test group, last in the unit test context menu, and first in
 * the run-from-context group. Only the host provider differs from its run-from-context base.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions.ActionManager;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.dotCover.Ide.Core.Resources;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.ReSharper.Feature.Services.Actions;
using JetBrains.ReSharper.Feature.Services.Menu;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Actions;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Actions
{
  [Action("Cover Un&it Tests",
     Id = 5286,
     VsShortcuts = new[] { "Control+U H", "Control+U Control+H" },
     IdeaShortcuts = new[] { "Control+T H", "Control+T Control+H" },
     Icon = typeof(UnitTestingCoverageThemedIcons.Cover))]
  public class CoverTestsInCurrentContextAction: UnitTestRunFromContextAction, IInsertLast<IntoSolutionItemGroup_Test>, IInsertLast<UnitTestContextMenuActionGroup>, IInsertFirst<UnitTestRunFromContextActionGroup>
  {
    protected override IHostProvider GetHostProvider()
    {
      // Supplies the coverage host, found by its id, so the inherited context run collects
      // coverage.
      return UnitTestHost.Instance.GetProvider(CoverageHostProviderConstants.ProviderId);
    }
  }
}
