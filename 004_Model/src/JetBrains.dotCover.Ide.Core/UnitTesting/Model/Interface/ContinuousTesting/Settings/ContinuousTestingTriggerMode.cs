/*
 * When continuous testing fires: after a build or on save. OnBuild is the default value.
 */
namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings
{
  public enum ContinuousTestingTriggerMode
  {
    OnBuild,
    OnSave
  }
}
