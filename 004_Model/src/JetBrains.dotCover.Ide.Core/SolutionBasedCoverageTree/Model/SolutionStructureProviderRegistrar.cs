/*
 * Gives the solution's structure provider to every registered consumer, including consumers
 * registered later. Each hand-off is scoped to a per-consumer lifetime that ends when the consumer
 * is removed or this component's lifetime ends.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.ProjectModel;

namespace JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model
{
    [SolutionComponent]
    internal class SolutionStructureProviderRegistrar
    {
        public SolutionStructureProviderRegistrar(Lifetime lifetime, ISolutionStructureProvider provider, ISolutionStructureConsumersRegistry consumersRegistry)
        {
            consumersRegistry.Consumers.View(lifetime, (lt, consumer) =>
            {
                consumer.SetSolutionStructureProvider(lt, provider);
            });
        }
    }
}
