/*
 * Navigates the editor to a unit-test element's source. The navigation options are built once from
 * the main window popup context. TryNavigateTo takes the shell and unit-test read locks, plus a
 * universal compilation context when none is set, then uses the first location of the element's
 * disposition and returns the navigation result.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  [ShellComponent]
  internal class UnitTestNavigator : IUnitTestNavigator
  {
    private readonly IShellLocks myShellLocks;
    private readonly NavigationOptions myNavigationOptions;

    public UnitTestNavigator([NotNull] IMainWindowPopupWindowContext popupWindowContext, [NotNull] IShellLocks shellLocks)
    {
      myShellLocks = shellLocks;
      // Both dependencies are required; a null one fails construction with ArgumentNullException.
      if (popupWindowContext == null)
        throw new ArgumentNullException("popupWindowContext");
      if (shellLocks == null)
        throw new ArgumentNullException("shellLocks");

      myNavigationOptions = NavigationOptions.FromWindowContext(popupWindowContext.Source, "Navigation", true);
    }

    public bool TryNavigateTo(IUnitTestElement test)
    {
      using (myShellLocks.UsingReadLock())
      using (UT.ReadLock())
      using (CompilationContextCookie.GetExplicitUniversalContextIfNotSet())
      {
        var location = test.GetDisposition().Locations.FirstOrDefault();
        // An element whose disposition has no locations returns false, and nothing is opened.
        if (location is null)
          return false;

        var textNavigationPoint = new TextNavigationPoint(new ProjectFileTextRange(location.ProjectFile, location.NavigationRange));
        return textNavigationPoint.Navigate(myNavigationOptions);
      }
    }

  }
}
