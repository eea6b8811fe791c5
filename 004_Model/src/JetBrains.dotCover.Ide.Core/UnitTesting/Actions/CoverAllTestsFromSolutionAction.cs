/*
 * Registers the solution-wide cover-all action, placed last in the solution run actions group. It
 * keeps the base class's solution-run behaviour and only replaces the host provider.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions.ActionManager;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.dotCover.Ide.Core.Resources;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Actions;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Actions
{
  [Action("Co&ver All Tests from Solution",
     Id = 1998,
     VsShortcuts = new[] { "Control+U K", "Control+U Control+K" },
     IdeaShortcuts = new[] { "Control+T K", "Control+T Control+K" },
     Icon = typeof(UnitTestingCoverageThemedIcons.CoverAll))]
  public class CoverAllTestsFromSolutionAction : UnitTestRunSolutionActionsBase, IInsertLast<UnitTestRunSolutionActionsActionGroup>
  {
    protected override IHostProvider GetHostProvider()
    {
      // The coverage provider, found by its id, replaces the host the base solution-run logic
      // would otherwise use.
      return UnitTestHost.Instance.GetProvider(CoverageHostProviderConstants.ProviderId);
    }
  }
}
