/*
 * Filters provider that also announces, through a parameterless signal, when its filters change.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Filtering.Model.Interface;

namespace JetBrains.dotCover.Ide.Core.Filtering.Model.Interface
{
  public interface IFiltersProviderLive : IFiltersProvider
  {
    ISimpleSignal FiltersChanged { get; }
  }
}
