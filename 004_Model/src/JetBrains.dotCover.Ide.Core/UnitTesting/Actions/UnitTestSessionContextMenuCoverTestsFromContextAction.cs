/*
 * Adds coverage variants to the unit test session's context menu. The group is embedded last in
 * the session run-from-context group. The all-target-frameworks action is inserted first inside
 * it. Both types keep their base run logic and return the coverage host provider.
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
  /// <summary>
  /// Declared as an embedded action group, so the items inserted into it show inline in the parent
  /// menu.
  /// </summary>
  [ActionGroup(ActionGroupInsertStyles.Embedded,
    Id = 333566614,
    Text = "Cover Un&it Tests",
    Description = "Cover Un&it Tests",
    Icon = typeof(UnitTestingCoverageThemedIcons.Cover))]
  public class UnitTestSessionContextMenuCoverTestsFromContextAction : UnitTestRunFromContextAction, IInsertLast<UnitTestSessionContextMenuRunFromContextActionGroup>
  {
    protected override IHostProvider GetHostProvider()
    {
      return UnitTestHost.Instance.GetProvider(CoverageHostProviderConstants.ProviderId);
    }
  }

  /// <summary>
  /// Inserted into the group above, so it shows as a sub-item of the session cover action.
  /// </summary>
  [Action("&In all target frameworks",
    Id = 334164614,
    Icon=typeof(UnitTestingCoverageThemedIcons.Cover))]
  public class UnitTestCoverInAllTargetFrameworks: UnitTestRunInAllTargetFrameworksBase, IInsertFirst<UnitTestSessionContextMenuCoverTestsFromContextAction>
  {
    protected override IHostProvider GetHostProvider()
    {
      // Same coverage provider lookup as the group, so this variant also covers the tests in every
      // target framework.
      return UnitTestHost.Instance.GetProvider(CoverageHostProviderConstants.ProviderId);
    }
  }
}
