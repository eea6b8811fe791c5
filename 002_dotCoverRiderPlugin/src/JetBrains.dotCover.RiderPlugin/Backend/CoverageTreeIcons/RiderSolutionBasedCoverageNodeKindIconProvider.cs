/*
 * Gives icons for the two solution-based node kinds, solution folder and project, through the same
 * lookup interface as the ordinary kind provider.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.ProjectModel.Resources;
using JetBrains.ReSharper.Host.Features.Icons;
using JetBrains.UI.Icons;
using JetBrains.dotCover.Shared.CoverageTree;

namespace JetBrains.dotCover.RiderPlugin.Backend.CoverageTreeIcons
{
  [ShellComponent]
  internal class RiderSolutionBasedCoverageNodeKindIconProvider : ICoverageNodeKindIconProvider, IHideImplementation<SolutionBasedCoverageNodeKindIconProvider>
  {
    readonly IDictionary<CoverageNodeKind, IconId> myIcons = new Dictionary<CoverageNodeKind, IconId>();

    public RiderSolutionBasedCoverageNodeKindIconProvider(IconHost iconHost)
    {
      // These values are stored under CoverageNodeKind keys, so they share one key space with the
      // ordinary kinds.
      myIcons[SolutionBasedCoverageNodeKind.SolutionFolder] = ProjectModelThemedIcons.SolutionFolder.Id;
      myIcons[SolutionBasedCoverageNodeKind.Project] = ProjectModelThemedIcons.Project.Id;

      foreach (var icon in myIcons.Values)
        iconHost.Transform(icon);
    }

    /// <summary>
    /// Any kind other than the two stored ones returns false.
    /// </summary>
    public bool TryGetIcon(CoverageNodeKind kind, out IconId iconId)
    {
      return myIcons.TryGetValue(kind, out iconId);
    }
  }
}
