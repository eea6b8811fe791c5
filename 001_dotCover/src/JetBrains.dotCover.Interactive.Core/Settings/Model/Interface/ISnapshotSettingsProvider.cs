namespace JetBrains.dotCover.Interactive.Core.Settings.Model.Interface
{
  /// <summary>
  /// Settings provider, which can be fully synchronized with global settings store using its method SaveToDiskNow()
  /// </summary>
  public interface ISnapshotSettingsProvider:ISettingsProvider
  {
    /// <summary>
    /// Synchronizes this snapshot's values with the global settings store on disk.
    /// </summary>
    void SaveToDiskNow();
  }
}
