/*
 * Gives each coverage snapshot its own settings layer, kept in a file beside the snapshot and
 * exposed as an ISnapshotSettingsProvider. The constructor derives the file path from the snapshot
 * location and mounts a writable file storage for it into the shared storage collection. It then
 * binds a live store whose context carries a private identity object, and the storage's
 * availability is tied to that same identity through IsAvailableByDataConstant. All public
 * accessors delegate to that bound store, and the storage, bindings and unload action all end with
 * the constructor's lifetime.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Implementation;
using JetBrains.Application.Settings.Implementation.Optimizations;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.DefaultBody;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.SnapshotCore;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.Settings.Model
{
    [SnapshotClientModelComponent]
    internal class SnapshotSettingsProvider : ISnapshotSettingsProvider
    {
        /// <summary>
        /// Data key under which a snapshot's identity object is placed in the settings context. One
        /// static key is shared by all snapshots, and the object stored under it tells the
        /// snapshots apart.
        /// </summary>
        private static readonly DataConstant<object> ourSnapshotSettingsStorageIdentity =
            new DataConstant<object>("SnapshotSettingsStorageIdentity");

        /// <summary>
        /// File storage for one snapshot. It is writable, its priority is 1.4 times the hierarchy
        /// storage class value, it passes SaveDiskFile for the empty-content case, and it carries
        /// the metadata below.
        /// </summary>
        private class SnapshotSettingsStorageProvider : SettingsStorageProviderBaseInChildContainer
        {
            private const string LayerId = "CoverageSnapshotStorage";

            public SnapshotSettingsStorageProvider(Lifetime lifetime, string name, IProperty<FileSystemPath> path, IIsAvailable isAvailable,
                                                   IThreading threading, IFileSystemTracker fileSystemTracker, IFileSettingsStorageBehavior behavior,
                                                   SettingsStorageProvidersCollection expose, InternKeyPathComponent interned)
                : base(lifetime, name, path, true, SettingsStorageMountPointPriorityClasses.HierarchyStorage * 1.4,
                       isAvailable, SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent.SaveDiskFile,
                       threading, fileSystemTracker, behavior, expose, interned, ourMountsMetadata)
            {
            }

            /// <summary>
            /// Tags the mount with the CoverageSnapshotStorage layer id and a description of where
            /// it comes from, and marks it hidden from the user-friendly layer list.
            /// </summary>
            private static readonly Dictionary<PropertyId, object> ourMountsMetadata = new Dictionary<PropertyId, object>
                {
                    {UserFriendlySettingsLayers.LayerId, LayerId},
                    {UserFriendlySettingsLayers.Origin, "*.settings file beside the coverage snapshot file"},
                    {UserFriendlySettingsLayers.IsHiddenFromUserFriendlyLayers, true},
                };
        }

        /// <summary>
        /// File settings storage that also mirrors its storages and mount points into the
        /// collection passed as expose. The mirror lasts for the provider's lifetime, and a null
        /// collection is rejected.
        /// </summary>
        private abstract class SettingsStorageProviderBaseInChildContainer : FileSettingsStorageProviderBase
        {
            protected SettingsStorageProviderBaseInChildContainer(
                [NotNull] Lifetime lifetime,
                [NotNull] string name,
                [NotNull] IProperty<FileSystemPath> path,
                bool isWritable,
                double priority,
                [NotNull] IIsAvailable isAvailable,
                SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent whenNoContent,
                [NotNull] IThreading threading,
                [NotNull] IFileSystemTracker filetracker,
                [NotNull] IFileSettingsStorageBehavior behavior,
                [NotNull] SettingsStorageProvidersCollection expose,
                InternKeyPathComponent interned,
                IEnumerable<KeyValuePair<PropertyId, object>> metadata = null)
                : base(lifetime, name, path, isWritable, priority, isAvailable, whenNoContent, threading, filetracker, behavior, interned, metadata)
            {
                if (expose == null)
                    throw new ArgumentNullException("expose");

                // The identity selectors (s => s, m => m) expose each item unchanged.
                Items.BridgeInto(lifetime, expose.Storages, s => s).AllowForeignTargetRemovals = true;
                MountPoints.BridgeInto(lifetime, expose.MountPoints, m => m).AllowForeignTargetRemovals = true;
            }
        }

        private readonly SnapshotSettingsStorageProvider mySettingsStorageProvider;
        private readonly IContextBoundSettingsStoreLive myContextBoundSettingsStore;

        public SnapshotSettingsProvider(
            [NotNull] Lifetime lifetime,
            [NotNull] ISnapshotLocationProvider snapshotLocationProvider,
            [NotNull] ISettingsStore settingsStore,
            [NotNull] IThreading threading,
            [NotNull] IFileSystemTracker fileSystemTracker,
            [NotNull] IFileSettingsStorageBehavior fileSettingsStorageBehavior,
            [NotNull] SettingsStorageProvidersCollection settingsStorageProvidersCollection,
            [NotNull] InternKeyPathComponent internKeyPathComponent,
            [NotNull] ILogger logger)
        {
            // The path is computed once; the property below starts with it, and this class never
            // changes it.
            var snapshotPath = FileSystemPath.Parse(snapshotLocationProvider.GetSnapshotLocation());
            var settingsStoragePath = SnapshotSettingsFilePathBuilder.GetSettingsFilePath(snapshotPath);

            // When the lifetime ends, the settings path is offered to
            // ProfilingSnapshotChanged.TrySet, and the unload is logged only if TrySet returns
            // true.
            lifetime.AddAction(() => { if (ProfilingSnapshotChanged.TrySet(settingsStoragePath))logger.Verbose("Settings for '{0}' has been unloaded", snapshotPath); });
            var settingsStoragePathProperty = new Property<FileSystemPath>(lifetime, "SnapshotSettingsProvider.SettingsStoragePath", settingsStoragePath);

            // A new object per instance, compared by reference, so two providers for the same
            // snapshot path still get distinct identities.
            var settingsStorageIdentity = new object();
            var isAvailable = new IsAvailableByDataConstant<object>(lifetime, ourSnapshotSettingsStorageIdentity, settingsStorageIdentity);
            // The display name uses the snapshot file name without its extension: a snapshot named
            // run.snap gives "Coverage snapshot 'run'".
            mySettingsStorageProvider = new SnapshotSettingsStorageProvider(lifetime,
                                                                            string.Format("Coverage snapshot '{0}'", snapshotPath.NameWithoutExtension),
                                                                            settingsStoragePathProperty, isAvailable, threading,
                                                                            fileSystemTracker, fileSettingsStorageBehavior,
                                                                            settingsStorageProvidersCollection,
                                                                            internKeyPathComponent);

            // The context gets a data rule that supplies settingsStorageIdentity under the same
            // key used by isAvailable above, and writes are confined to that one context. This
            // ties this store's reads and writes to the storage mounted for this snapshot.
            var contextRange = ContextRange.ManuallyRestrictWritesToOneContext(
                (lt, ctxs) => ctxs.CreateWithDataRules(lt, DataRules.AddRule("SnapshotSettingsStorageIdentity", ourSnapshotSettingsStorageIdentity, ctx => settingsStorageIdentity)));
            myContextBoundSettingsStore = settingsStore.BindToContextLive(lifetime, contextRange);
        }

        /// <summary>
        /// Writes the snapshot's XML settings file to disk right away, through the storage
        /// provider's own file storage.
        /// </summary>
        public void SaveToDiskNow()
        {
            mySettingsStorageProvider.XmlFileStorage.SaveToDiskNow();
        }

        public TEntryValue GetValue<TKeyClass, TEntryValue>(System.Linq.Expressions.Expression<Func<TKeyClass, TEntryValue>> getterExpression)
        {
            return myContextBoundSettingsStore.GetValue(getterExpression);
        }

        /// <summary>
        /// Unlike SettingsProviderBase, this returns the store's property directly, since one store
        /// serves both reads and writes.
        /// </summary>
        public IProperty<TEntryValue> GetValueProperty<TKeyClass, TEntryValue>(Lifetime lifetime, System.Linq.Expressions.Expression<Func<TKeyClass, TEntryValue>> getterExpression)
        {
            return myContextBoundSettingsStore.GetValueProperty(lifetime, getterExpression);
        }

        public void SetValue<TKeyClass, TEntryValue>(System.Linq.Expressions.Expression<Func<TKeyClass, TEntryValue>> getterExpression, TEntryValue value)
        {
            myContextBoundSettingsStore.SetValue(getterExpression, value);
        }

        public TEntryValue GetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(System.Linq.Expressions.Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression, TEntryIndex index)
        {
            return myContextBoundSettingsStore.GetIndexedValue(getterExpression, index);
        }

        public void SetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(System.Linq.Expressions.Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression, TEntryIndex index, TEntryValue value)
        {
            myContextBoundSettingsStore.SetIndexedValue(getterExpression, index, value);
        }
    }
}
