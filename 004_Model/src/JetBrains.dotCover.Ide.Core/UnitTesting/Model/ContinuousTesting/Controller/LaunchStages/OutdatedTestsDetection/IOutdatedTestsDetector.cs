/*
 * Contract for a task that yields outdated tests as UnitTestSessionTestId values, each holding a
 * session id and a persistent element id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller.LaunchStages.OutdatedTestsDetection
{
  public interface IOutdatedTestsDetector
  {
    Task<IEnumerable<UnitTestSessionTestId>> GetOrCreateDetectOutdatedTestsTask();
  }
}
