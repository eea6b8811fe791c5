/*
 * Gives access to a solution's shared settings through separate stores for reading and writing.
 * Reads use a live store bound to the solution's data context with a Smart context range. Writes
 * use a store that BindForSmartWritingToReadonlyContext creates against the mount point of the
 * shared solution settings storage, with the same Smart range. The base provider picks the right
 * store through the two overridden properties.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.DefaultBody;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.Settings.Model;
using JetBrains.dotCover.Ide.Core.Settings.Model.Interface;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ProjectModel.Settings.Storages;

namespace JetBrains.dotCover.Ide.Core.Settings.Model
{
  [SolutionComponent]
  public class SharedSolutionSettingsProvider : SettingsProviderBase, ISharedSolutionSettingsProvider
  {
    private readonly IContextBoundSettingsStoreLive myReadContextBoundSettingsStore;
    private readonly IContextBoundSettingsStore myWriteContextBoundSettingsStore;

    public SharedSolutionSettingsProvider(
      [NotNull] Lifetime lifetime, 
      [NotNull] ISolution solution,
      [NotNull] ISettingsStore settingsStore, 
      [NotNull] SolutionSettingsStorageShared sharedSolutionSettingsStorage)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (solution == null) throw new ArgumentNullException("solution");
      if (settingsStore == null) throw new ArgumentNullException("settingsStore");
      if (sharedSolutionSettingsStorage == null) throw new ArgumentNullException("sharedSolutionSettingsStorage");

      myReadContextBoundSettingsStore = settingsStore.BindToContextLive(lifetime, ContextRange.Smart(solution.ToDataContext()));
      // The returned factory is invoked once here, so every write reuses this single store for the
      // component's lifetime.
      myWriteContextBoundSettingsStore = DefaultFileStorages.GlobalSettings.BindForSmartWritingToReadonlyContext(
        settingsStore,
        sharedSolutionSettingsStorage.MountPoint,
        ContextRange.Smart(solution.ToDataContext())).Invoke();
    }

    protected override IContextBoundSettingsStoreLive ReadContextBoundSettingsStore
    {
      get { return myReadContextBoundSettingsStore; }
    }

    protected override IContextBoundSettingsStore WriteContextBoundSettingsStore
    {
      get { return myWriteContextBoundSettingsStore; }
    }
  }
}
