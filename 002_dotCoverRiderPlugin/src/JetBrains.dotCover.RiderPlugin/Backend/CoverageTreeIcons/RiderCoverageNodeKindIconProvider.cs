/*
 * Maps each coverage tree node kind to a themed symbol icon and answers lookups for it. The table
 * is filled once in the constructor, where each icon is also handed to the icon host, and
 * afterwards TryGetIcon only reads it.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.ProjectModel.Resources;
using JetBrains.ReSharper.Host.Features.Icons;
using JetBrains.UI.Icons;
using JetBrains.dotCover.Shared.CoverageTree;
using JetBrains.ReSharper.Psi.Resources;

namespace JetBrains.dotCover.RiderPlugin.Backend.CoverageTreeIcons
{
  [ShellComponent]
  internal class RiderCoverageNodeKindIconProvider : ICoverageNodeKindIconProvider, IHideImplementation<CoverageNodeKindIconProvider>
  {
    /// <summary>
    /// Kinds without a symbol icon of their own, such as accessors, local functions, indexers and
    /// own-coverage nodes, share the method icon.
    /// </summary>
    readonly IDictionary<CoverageNodeKind, IconId> myIcons = new Dictionary<CoverageNodeKind, IconId>();

    public RiderCoverageNodeKindIconProvider(IconHost iconHost)
    {
      // The root node reuses the solution folder icon.
      myIcons[CoverageNodeKind.Root] = ProjectModelThemedIcons.SolutionFolder.Id;
      myIcons[CoverageNodeKind.Assembly] = ProjectModelThemedIcons.Assembly.Id;
      myIcons[CoverageNodeKind.Namespace] = PsiSymbolsThemedIcons.Namespace.Id;
      myIcons[CoverageNodeKind.Type] = PsiSymbolsThemedIcons.Class.Id;
      myIcons[CoverageNodeKind.Method] = PsiSymbolsThemedIcons.Method.Id;
      myIcons[CoverageNodeKind.LocalFunction] = PsiSymbolsThemedIcons.Method.Id;
      myIcons[CoverageNodeKind.Property] = PsiSymbolsThemedIcons.Property.Id;
      myIcons[CoverageNodeKind.AutoProperty] = PsiSymbolsThemedIcons.Property.Id;
      myIcons[CoverageNodeKind.PropertyGetter] = PsiSymbolsThemedIcons.Method.Id;
      myIcons[CoverageNodeKind.PropertySetter] = PsiSymbolsThemedIcons.Method.Id;
      myIcons[CoverageNodeKind.Event] = PsiSymbolsThemedIcons.Event.Id;
      myIcons[CoverageNodeKind.EventAdder] = PsiSymbolsThemedIcons.Method.Id;
      myIcons[CoverageNodeKind.EventRemover] = PsiSymbolsThemedIcons.Method.Id;
      myIcons[CoverageNodeKind.EventRaiser] = PsiSymbolsThemedIcons.Method.Id;
      myIcons[CoverageNodeKind.Indexer] = PsiSymbolsThemedIcons.Method.Id;
      myIcons[CoverageNodeKind.Constructor] = PsiSymbolsThemedIcons.Constructor.Id;
      myIcons[CoverageNodeKind.AnonymousMethod] = PsiSymbolsThemedIcons.AnonymousMethod.Id;
      myIcons[CoverageNodeKind.OwnCoverage] = PsiSymbolsThemedIcons.Method.Id;
      myIcons[CoverageNodeKind.ExtensionMethod] = PsiSymbolsThemedIcons.ExtensionMethod.Id;
      myIcons[CoverageNodeKind.InternalCompiledMethod] = PsiSymbolsThemedIcons.Method.Id;

      // Each stored icon goes through iconHost.Transform once at construction, and the returned
      // value is not kept.
      foreach (var icon in myIcons.Values)
        iconHost.Transform(icon);
    }

    /// <summary>
    /// Returns false for any kind not in the table, with iconId left at its default, so callers
    /// must handle unmapped kinds such as the solution-based ones.
    /// </summary>
    public bool TryGetIcon(CoverageNodeKind kind, out IconId iconId)
    {
      return myIcons.TryGetValue(kind, out iconId);
    }
  }
}
