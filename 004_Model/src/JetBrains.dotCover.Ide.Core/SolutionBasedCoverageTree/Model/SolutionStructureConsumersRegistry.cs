/*
 * Shell-wide collection of solution-structure consumers. Each consumer stays in the collection
 * only for the lifetime it registered with, and Consumers lets viewers react to additions and
 * removals.
 */
using JetBrains.Application;
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model
{
    [ShellComponent]
    internal class SolutionStructureConsumersRegistry : ISolutionStructureConsumersRegistry
    {
        private readonly CollectionEvents<ISolutionStructureConsumer> myConsumers;

        public SolutionStructureConsumersRegistry(Lifetime lifetime)
        {
            myConsumers = new CollectionEvents<ISolutionStructureConsumer>(lifetime, "SolutionStructureConsumersRegistry.Consumers");
        }

        public void RegisterConsumer(Lifetime lifetime, ISolutionStructureConsumer consumer)
        {
            // The consumer is removed automatically when the given lifetime ends.
            myConsumers.Add(lifetime, consumer);
        }
        
        public IViewable<ISolutionStructureConsumer> Consumers
        {
            get { return myConsumers; }
        }
    }
}
