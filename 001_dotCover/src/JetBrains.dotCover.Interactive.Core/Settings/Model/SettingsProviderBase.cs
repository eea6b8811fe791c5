/*
 * Implements ISettingsProvider on top of two stores that subclasses supply: every read goes to the
 * live read store and every write goes to the write store. GetValueProperty returns the read
 * store's property directly when both stores are the same object. Otherwise it builds a separate
 * property that mirrors the read value and writes changes made to it back through SetValue.
 */
using System;
using System.Linq.Expressions;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Implementation.Optimizations;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;

namespace JetBrains.dotCover.Interactive.Core.Settings.Model
{
    public abstract class SettingsProviderBase : ISettingsProvider
    {
        /// <summary>
        /// Must be live so GetValueProperty can observe changes; the write store needs only plain
        /// set access.
        /// </summary>
        protected abstract IContextBoundSettingsStoreLive ReadContextBoundSettingsStore { get; }
        protected abstract IContextBoundSettingsStore WriteContextBoundSettingsStore { get; }

        #region ISettingsProvider members

        public TEntryValue GetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> getterExpression)
        {
            return ReadContextBoundSettingsStore.GetValue(getterExpression);
        }

        public IProperty<TEntryValue> GetValueProperty<TKeyClass, TEntryValue>(Lifetime lifetime, Expression<Func<TKeyClass, TEntryValue>> getterExpression)
        {
            var readOnlyProp = ReadContextBoundSettingsStore.GetValueProperty(lifetime, getterExpression);
            if (WriteContextBoundSettingsStore == ReadContextBoundSettingsStore)
                return readOnlyProp;

            // If both settings stores are the same one - just return readOnlyProp.Otherwise create new property
            var prop = new Property<TEntryValue>(lifetime, "SettingsProviderBase.ValueProperty");
            // FlowInto keeps prop updated whenever the stored value changes, for as long as the
            // lifetime lasts.
            readOnlyProp.FlowInto(lifetime, prop);
            // The inequality guard skips values that just came from the store, so a change read
            // from the store is not written back again and cannot loop.
            prop.Change.Advise_When(lifetime, newValue => !Equals(readOnlyProp.Value, newValue), 
                newValue => SetValue(getterExpression, newValue));

            return prop;
        }

        public void SetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> getterExpression, TEntryValue value)
        {
            WriteContextBoundSettingsStore.SetValue(getterExpression, value);
        }

        public TEntryValue GetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression, TEntryIndex index)
        {
            return ReadContextBoundSettingsStore.GetIndexedValue(getterExpression, index);
        }

        public void SetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression, TEntryIndex index,
                                                                         TEntryValue value)
        {
            WriteContextBoundSettingsStore.SetIndexedValue(getterExpression, index, value);
        }

        #endregion
    }
}
