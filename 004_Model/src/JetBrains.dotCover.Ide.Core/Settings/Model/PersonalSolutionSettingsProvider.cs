/*
 * Gives settings access scoped to one solution, reading and writing through a single live store
 * bound to that solution's data context. Writes are restricted manually to that one context, and
 * the same store serves as both the read store and the write store of the base provider.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.Settings.Model;
using JetBrains.dotCover.Ide.Core.Settings.Model.Interface;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;

namespace JetBrains.dotCover.Ide.Core.Settings.Model
{
  [SolutionComponent]
  public class PersonalSolutionSettingsProvider : SettingsProviderBase, IPersonalSolutionSettingsProvider
  {
    private readonly IContextBoundSettingsStoreLive myContextBoundSettingsStore;

    public PersonalSolutionSettingsProvider([NotNull] Lifetime lifetime, [NotNull] ISolution solution, [NotNull] ISettingsStore settingsStore)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (solution == null) throw new ArgumentNullException("solution");
      if (settingsStore == null) throw new ArgumentNullException("settingsStore");

      // The binding lives as long as the given lifetime, so the store stays valid for the lifetime
      // of this solution component.
      myContextBoundSettingsStore = settingsStore.BindToContextLive(lifetime, ContextRange.ManuallyRestrictWritesToOneContext(solution.ToDataContext()));
    }

    protected override IContextBoundSettingsStoreLive ReadContextBoundSettingsStore
    {
      get { return myContextBoundSettingsStore; }
    }

    protected override IContextBoundSettingsStore WriteContextBoundSettingsStore
    {
      get { return myContextBoundSettingsStore; }
    }
  }
}
