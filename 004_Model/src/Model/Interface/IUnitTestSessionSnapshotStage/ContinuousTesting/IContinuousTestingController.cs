namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  public interface IContinuousTestingController
  {
    void StartAnalysis(bool buildNeeded);
    void StopAnalysis();
  }
}
