/*
 * Supplies an icon for each access or static modifier a coverage node can carry. KnownModifiers
 * lists the five modifiers that the constructor fills in, and GetIcon should only be asked for
 * those.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.ReSharper.Host.Features.Icons;
using JetBrains.UI.Icons;
using JetBrains.dotCover.Shared.CoverageTree;
using JetBrains.ReSharper.Psi.Resources;

namespace JetBrains.dotCover.RiderPlugin.Backend.CoverageTreeIcons
{
  [ShellComponent]
  internal class RiderCoverageNodeModifierIconProvider : ICoverageNodeModifierIconProvider, IHideImplementation<CoverageNodeModifierIconProvider>
  {
    readonly IDictionary<CoverageNodeModifier, IconId> myModifierIcons = new Dictionary<CoverageNodeModifier, IconId>();

    public RiderCoverageNodeModifierIconProvider(IconHost iconHost)
    {
      myModifierIcons[CoverageNodeModifier.Private] = PsiSymbolsThemedIcons.ModifiersPrivate.Id;
      myModifierIcons[CoverageNodeModifier.Protected] = PsiSymbolsThemedIcons.ModifiersProtected.Id;
      myModifierIcons[CoverageNodeModifier.Internal] = PsiSymbolsThemedIcons.ModifiersInternal.Id;
      myModifierIcons[CoverageNodeModifier.ProtectedInternal] = PsiSymbolsThemedIcons.ModifiersProtectedInternal.Id;
      myModifierIcons[CoverageNodeModifier.Static] = PsiSymbolsThemedIcons.ModifiersStatic.Id;

      // As with the kind icons, each icon is passed once to iconHost.Transform and the result is
      // discarded.
      foreach (var icon in myModifierIcons.Values)
        iconHost.Transform(icon);
    }

    /// <summary>
    /// This is a view of the dictionary keys, which do not change after construction.
    /// </summary>
    public IEnumerable<CoverageNodeModifier> KnownModifiers => myModifierIcons.Keys;

    /// <summary>
    /// Uses the indexer, so a modifier outside KnownModifiers throws KeyNotFoundException instead
    /// of returning a default.
    /// </summary>
    public IconId GetIcon(CoverageNodeModifier modifier)
    {
      return myModifierIcons[modifier];
    }
  }
}
