/*
 * Declares settings access where each entry is named by a lambda expression selecting a member of
 * a key class, with plain and indexed forms for reading and writing, and a form that exposes an
 * entry as a property bound to a lifetime.
 */
using System;
using System.Linq.Expressions;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Interactive.Core.Settings.Model.Interface
{
  public interface ISettingsProvider
  {
    /// <summary>
    /// Annotated CanBeNull, so callers must handle a null result.
    /// </summary>
    [CanBeNull]
    TEntryValue GetValue<TKeyClass, TEntryValue>([NotNull] Expression<Func<TKeyClass, TEntryValue>> getterExpression);
    
    /// <summary>
    /// Exposes the entry as an IProperty tied to the given lifetime.
    /// </summary>
    IProperty<TEntryValue> GetValueProperty<TKeyClass, TEntryValue>(
      [NotNull] Lifetime lifetime, [NotNull] Expression<Func<TKeyClass, TEntryValue>> getterExpression);

    void SetValue<TKeyClass, TEntryValue>(
      [NotNull] Expression<Func<TKeyClass, TEntryValue>> getterExpression, [NotNull] TEntryValue value);

    /// <summary>
    /// The expression selects an indexed entry, and the index picks one value inside it.
    /// </summary>
    [CanBeNull]
    TEntryValue GetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(
      [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression, TEntryIndex index);

    void SetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(
      [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression, TEntryIndex index,
      TEntryValue value);
  }
}
