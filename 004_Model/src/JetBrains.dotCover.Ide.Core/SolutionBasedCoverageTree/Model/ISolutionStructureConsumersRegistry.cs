/*
 * Internal registry where consumers are registered for a lifetime and exposed as a viewable
 * collection that others can observe.
 */
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model
{
  internal interface ISolutionStructureConsumersRegistry
  {
    void RegisterConsumer(Lifetime lifetime, ISolutionStructureConsumer consumer);
    IViewable<ISolutionStructureConsumer> Consumers { get; }
  }
}
