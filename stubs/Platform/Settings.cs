// Stand-in for the IDE platform's settings store: keys, entries, context ranges and file layers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;

namespace JetBrains.Application.Settings
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class SettingsKeyAttribute : Attribute
  {
    public SettingsKeyAttribute(Type parent, string description) { Parent = parent; Description = description; }
    public Type Parent { get; }
    public string Description { get; }
    public string KeyNameOverride { get; set; }
  }

  [AttributeUsage(AttributeTargets.Field)]
  public sealed class SettingsEntryAttribute : Attribute
  {
    public SettingsEntryAttribute(object defaultValue, string description) { DefaultValue = defaultValue; Description = description; }
    public object DefaultValue { get; }
    public string Description { get; }
  }

  public interface IIndexedEntry<TIndex, TValue> { }

  public interface ISettingsOptimization { }

  public interface ISettingsStore
  {
    IContextBoundSettingsStoreLive BindToContextLive(Lifetime lifetime, ContextRange contextRange);
    IContextBoundSettingsStore BindToContextTransient(ContextRange contextRange);
  }

  public interface IContextBoundSettingsStore
  {
    TValue GetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry);
    void SetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry, TValue value);
    TValue GetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index);
    void SetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index, TValue value);
    T GetKey<T>(ISettingsOptimization optimization);
  }

  public interface IContextBoundSettingsStoreLive : IContextBoundSettingsStore
  {
    IProperty<TValue> GetValueProperty<TKey, TValue>(Lifetime lifetime, Expression<Func<TKey, TValue>> entry);
  }

  /// <summary>Which layers a bound store reads (the solution's, if the context has one, then the application-wide) and writes.</summary>
  public class ContextRange
  {
    internal readonly Func<IDataContext> Context;

    private ContextRange(Func<IDataContext> context) { Context = context; }

    public static readonly ContextRange ApplicationWide = new ContextRange(() => null);

    public static ContextRange ManuallyRestrictWritesToOneContext(Func<Lifetime, IDataContexts, IDataContext> context) =>
      new ContextRange(() => context(EternalLifetime.Instance, SettingsDataContexts.Instance));

    public static ContextRange ManuallyRestrictWritesToOneContext(IDataContext context) => new ContextRange(() => context);

    public static ContextRange Smart(IDataContext context) => new ContextRange(() => context);

    internal ISolution Solution => (Context() as SolutionDataContext)?.Solution;

    private class SettingsDataContexts : IDataContexts
    {
      public static readonly SettingsDataContexts Instance = new SettingsDataContexts();
      public IDataContext Empty => null;
      public IDataContext CreateWithDataRules(Lifetime lifetime, DataRules rules) => rules;
    }
  }

  internal class SolutionDataContext : IDataContext
  {
    public SolutionDataContext(ISolution solution) { Solution = solution; }
    public ISolution Solution { get; }
  }

  /// <summary>One settings file: plain XML with a Value element per entry.</summary>
  public class SettingsLayer
  {
    private readonly Dictionary<string, string> myValues = new Dictionary<string, string>();

    /// <summary>
    /// Settings files here are plain XML with Value elements keyed by a Key attribute, unlike the
    /// platform's .DotSettings files, which are XAML resource dictionaries, so the entries of a
    /// real settings file are not picked up by SelectNodes("Value").
    /// </summary>
    public SettingsLayer(string name, string path)
    {
      Name = name;
      Path = path;
      if (!File.Exists(path)) return;
      var document = new XmlDocument();
      document.Load(path);
      foreach (XmlElement element in document.DocumentElement.SelectNodes("Value"))
        myValues[element.GetAttribute("Key")] = element.InnerText;
    }

    public string Name { get; }
    public string Path { get; }

    public bool TryGet(string key, out string value) => myValues.TryGetValue(key, out value);

    public void Set(string key, string value)
    {
      myValues[key] = value;
      Save();
    }

    public void Save()
    {
      var document = new XmlDocument();
      var root = (XmlElement) document.AppendChild(document.CreateElement("Settings"));
      foreach (var pair in myValues.OrderBy(pair => pair.Key, StringComparer.Ordinal))
      {
        var element = (XmlElement) root.AppendChild(document.CreateElement("Value"));
        element.SetAttribute("Key", pair.Key);
        element.InnerText = pair.Value;
      }
      document.Save(Path);
    }
  }

  [Application.ShellComponent]
  public class SettingsStore : ISettingsStore
  {
    private readonly Dictionary<ISolution, SettingsLayer[]> mySolutionLayers = new Dictionary<ISolution, SettingsLayer[]>();
    private readonly Storage.SettingsStorageProvidersCollection myMounted;

    public SettingsStore(Lifetime lifetime, IdeShell.Shell shell, Storage.SettingsStorageProvidersCollection mounted)
    {
      myMounted = mounted;
      mounted.MountPoints.AddRemove.Advise(lifetime, _ => Changed.Fire());
      Global = new SettingsLayer("global", System.IO.Path.Combine(shell.HostFolder, "GlobalSettingsStorage.DotSettings"));
      Changed = new SimpleSignal(lifetime, "SettingsStore.Changed");
    }

    public SettingsLayer Global { get; }

    /// <summary>Fires after any value of any layer changes, or a layer is mounted or unmounted.</summary>
    public SimpleSignal Changed { get; }

    /// <summary>Mounts the solution's personal and shared files for as long as <paramref name="lifetime"/> lives.</summary>
    public void MountSolution(Lifetime lifetime, ISolution solution)
    {
      var path = solution.SolutionFilePath.FullPath;
      mySolutionLayers[solution] = new[] { new SettingsLayer("personal", path + ".DotSettings.user"), new SettingsLayer("solution", path + ".DotSettings") };
      lifetime.AddAction(() => { mySolutionLayers.Remove(solution); Changed.Fire(); });
      Changed.Fire();
    }

    /// <summary>The layers a read falls through, in order: files mounted for the context, personal, solution shared, application-wide.</summary>
    public IList<SettingsLayer> GetReadLayers(ISolution solution, IDataContext context = null)
    {
      var layers = myMounted.MountPoints.Where(mountPoint => context != null && mountPoint.IsAvailable.IsAvailable(context)).Select(mountPoint => mountPoint.Layer).ToList();
      if (solution != null && mySolutionLayers.TryGetValue(solution, out var solutionLayers)) layers.AddRange(solutionLayers);
      layers.Add(Global);
      return layers;
    }

    public object Read(FieldInfo entry, string suffix, Type type, IEnumerable<SettingsLayer> layers)
    {
      foreach (var layer in layers)
        if (layer.TryGet(KeyOf(entry) + suffix, out var text))
          return FromText(text, type);
      var defaultValue = entry.GetCustomAttribute<SettingsEntryAttribute>()?.DefaultValue;
      if (defaultValue == null || suffix.Length > 0) return type.IsValueType ? Activator.CreateInstance(type) : null;
      return defaultValue is string text2 && type != typeof(string) ? FromText(text2, type) : Convert(defaultValue, type);
    }

    public void Write(FieldInfo entry, string suffix, object value, SettingsLayer layer)
    {
      layer.Set(KeyOf(entry) + suffix, ToText(value));
      Changed.Fire();
    }

    /// <summary>
    /// Keys here are the declaring type's short name, a dot and the field name, not the
    /// slash-separated key paths the platform writes into its settings files.
    /// </summary>
    public static string KeyOf(FieldInfo entry) => entry.DeclaringType.Name + "." + entry.Name;

    public static string ToText(object value) =>
      value == null ? "" : value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();

    public static object FromText(string text, Type type)
    {
      if (type == typeof(string)) return text;
      if (type.IsEnum) return Enum.Parse(type, text, true);
      return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
    }

    private static object Convert(object value, Type type) =>
      type.IsEnum || type.IsInstanceOfType(value) ? value : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

    /// <summary>
    /// The lifetime is ignored: a live binding is the same object a transient one gives, and
    /// nothing it creates is tied to the lifetime except what GetValueProperty attaches.
    /// </summary>
    public IContextBoundSettingsStoreLive BindToContextLive(Lifetime lifetime, ContextRange contextRange) => Bind(contextRange);

    public IContextBoundSettingsStore BindToContextTransient(ContextRange contextRange) => Bind(contextRange);

    private BoundStore Bind(ContextRange contextRange)
    {
      var context = contextRange.Context();
      return new BoundStore(this, contextRange.Solution, GetReadLayers(null, context).FirstOrDefault(layer => layer != Global), context);
    }

    internal SettingsLayer SolutionLayer(ISolution solution, int index) => mySolutionLayers[solution][index];

    internal class BoundStore : IContextBoundSettingsStoreLive
    {
      private readonly SettingsStore myStore;
      private readonly ISolution mySolution;
      private readonly SettingsLayer myWriteLayer;
      private readonly IDataContext myContext;

      public BoundStore(SettingsStore store, ISolution solution, SettingsLayer writeLayer, IDataContext context = null)
      {
        myStore = store;
        mySolution = solution;
        myContext = context;
        myWriteLayer = writeLayer ?? (solution == null ? store.Global : store.SolutionLayer(solution, 0));
      }

      private static FieldInfo EntryOf(LambdaExpression expression)
      {
        var body = expression.Body is UnaryExpression unary ? unary.Operand : expression.Body;
        return (FieldInfo) ((MemberExpression) body).Member;
      }

      private object Read(FieldInfo entry, string suffix, Type type) => myStore.Read(entry, suffix, type, myStore.GetReadLayers(mySolution, myContext));

      public TValue GetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry) => (TValue) Read(EntryOf(entry), "", typeof(TValue));

      public void SetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry, TValue value) => myStore.Write(EntryOf(entry), "", value, myWriteLayer);

      public TValue GetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index) =>
        (TValue) Read(EntryOf(entry), "[" + ToText(index) + "]", typeof(TValue));

      public void SetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index, TValue value) =>
        myStore.Write(EntryOf(entry), "[" + ToText(index) + "]", value, myWriteLayer);

      public T GetKey<T>(ISettingsOptimization optimization)
      {
        var key = (T) FormatterServices.GetUninitializedObject(typeof(T));
        foreach (var field in typeof(T).GetFields().Where(field => field.IsDefined(typeof(SettingsEntryAttribute))))
          field.SetValue(key, Read(field, "", field.FieldType));
        return key;
      }

      public IProperty<TValue> GetValueProperty<TKey, TValue>(Lifetime lifetime, Expression<Func<TKey, TValue>> entry)
      {
        var field = EntryOf(entry);
        var property = new Property<TValue>(lifetime, KeyOf(field), (TValue) Read(field, "", typeof(TValue)));
        property.Change.Advise_NoAcknowledgement(lifetime, args =>
        {
          if (!Equals(args.New, Read(field, "", typeof(TValue)))) myStore.Write(field, "", args.New, myWriteLayer);
        });
        myStore.Changed.Advise(lifetime, () => property.Value = (TValue) Read(field, "", typeof(TValue)));
        return property;
      }
    }
  }
}

namespace JetBrains.Application.Settings.Implementation.Optimizations
{
  [Application.ShellComponent]
  public class SettingsOptimization : ISettingsOptimization { }
}

namespace JetBrains.Application.Settings.Storage
{
  /// <summary>Where a settings file is mounted in the store, and for which data contexts.</summary>
  public class SettingsStorageMountPoint
  {
    public SettingsStorageMountPoint(SettingsLayer layer, IIsAvailable isAvailable = null)
    {
      Layer = layer;
      IsAvailable = isAvailable;
    }

    public SettingsLayer Layer { get; }
    public IIsAvailable IsAvailable { get; }
  }

  public interface IIsAvailable
  {
    bool IsAvailable(IDataContext context);
  }

  /// <summary>Available in the data contexts that give the constant this value.</summary>
  public class IsAvailableByDataConstant<T> : IIsAvailable
  {
    private readonly DataConstant<T> myConstant;
    private readonly T myValue;

    /// <summary>
    /// The lifetime is ignored here, and the constant is looked up only in a DataRules context.
    /// </summary>
    public IsAvailableByDataConstant(Lifetime lifetime, DataConstant<T> constant, T value)
    {
      myConstant = constant;
      myValue = value;
    }

    public bool IsAvailable(IDataContext context) =>
      context is DataRules rules && rules.Values.TryGetValue(myConstant, out var value) && Equals(value, myValue);
  }

  public static class SettingsStorageMountPointPriorityClasses
  {
    public const double HierarchyStorage = 100;
  }

  /// <summary>The settings files mounted besides the store's own layers (such as a snapshot's settings file).</summary>
  [Application.ShellComponent]
  public class SettingsStorageProvidersCollection
  {
    public SettingsStorageProvidersCollection(Lifetime lifetime)
    {
      Storages = new CollectionEvents<Persistence.XmlFileStorage>(lifetime, "SettingsStorageProvidersCollection.Storages");
      MountPoints = new CollectionEvents<SettingsStorageMountPoint>(lifetime, "SettingsStorageProvidersCollection.MountPoints");
    }

    public CollectionEvents<Persistence.XmlFileStorage> Storages { get; }
    public CollectionEvents<SettingsStorageMountPoint> MountPoints { get; }
  }

  public class InternKeyPathComponent { }
}

namespace JetBrains.Application.Settings.Implementation
{
  [Application.ShellComponent]
  public class SettingsInternKeyPathComponent : Storage.InternKeyPathComponent { }
}

namespace JetBrains.Application.Settings.UserInterface
{
  public class PropertyId
  {
    private PropertyId(string name) { Name = name; }
    public string Name { get; }
    public static PropertyId Of(string name) => new PropertyId(name);
  }

  public static class UserFriendlySettingsLayers
  {
    public static readonly PropertyId LayerId = PropertyId.Of("LayerId");
    public static readonly PropertyId Origin = PropertyId.Of("Origin");
    public static readonly PropertyId IsHiddenFromUserFriendlyLayers = PropertyId.Of("IsHiddenFromUserFriendlyLayers");
  }
}

namespace JetBrains.Application.FileSystemTracker
{
  public interface IFileSystemTracker { }

  [Application.ShellComponent]
  public class FileSystemTracker : IFileSystemTracker { }
}

namespace JetBrains.Application.Settings.Storage.Persistence
{
  using JetBrains.Application.FileSystemTracker;
  using JetBrains.Application.Settings.UserInterface;
  using JetBrains.Application.Threading;
  using JetBrains.Util;

  public interface IFileSettingsStorageBehavior { }

  [Application.ShellComponent]
  public class FileSettingsStorageBehavior : IFileSettingsStorageBehavior { }

  public static class SettingsStoreSerializationToXmlDiskFile
  {
    public enum SavingEmptyContent
    {
      DeleteDiskFile,
      SaveDiskFile,
    }
  }

  /// <summary>A settings file's content, as the store reads and writes it.</summary>
  public class XmlFileStorage
  {
    public XmlFileStorage(SettingsLayer layer) { Layer = layer; }
    public SettingsLayer Layer { get; }
    public void SaveToDiskNow() => Layer.Save();
  }

  public static class CollectionBridges
  {
    public class Bridge
    {
      public bool AllowForeignTargetRemovals { get; set; }
    }

    /// <summary>Puts each item into the target for as long as it is in the source.</summary>
    public static Bridge BridgeInto<T, TTarget>(this CollectionEvents<T> source, Lifetime lifetime, CollectionEvents<TTarget> target, Func<T, TTarget> map)
    {
      // The returned bridge is inert: AllowForeignTargetRemovals has no effect on how items are
      // added to or removed from the target.
      source.View(lifetime, (itemLifetime, item) => target.Add(itemLifetime, map(item)));
      return new Bridge();
    }
  }

  /// <summary>Mounts a settings file (XML, a value an entry) into the store for the contexts where it is available.</summary>
  public abstract class FileSettingsStorageProviderBase
  {
    /// <summary>
    /// Only name, path, isAvailable and lifetime are used: isWritable, priority, whenNoContent,
    /// threading, fileSystemTracker, behavior, interned and metadata are ignored, and the path
    /// property is read once, so the file mounted is the one at its value when this runs and later
    /// changes to the property are not followed.
    /// </summary>
    protected FileSettingsStorageProviderBase(Lifetime lifetime, string name, IProperty<FileSystemPath> path, bool isWritable, double priority,
      IIsAvailable isAvailable, SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent whenNoContent, IThreading threading,
      IFileSystemTracker fileSystemTracker, IFileSettingsStorageBehavior behavior, InternKeyPathComponent interned,
      IEnumerable<KeyValuePair<PropertyId, object>> metadata)
    {
      Items = new CollectionEvents<XmlFileStorage>(lifetime, name + ".Items");
      MountPoints = new CollectionEvents<SettingsStorageMountPoint>(lifetime, name + ".MountPoints");
      var layer = new SettingsLayer(name, path.Value.FullPath);
      XmlFileStorage = new XmlFileStorage(layer);
      Items.Add(lifetime, XmlFileStorage);
      MountPoints.Add(lifetime, new SettingsStorageMountPoint(layer, isAvailable));
    }

    public CollectionEvents<XmlFileStorage> Items { get; }
    public CollectionEvents<SettingsStorageMountPoint> MountPoints { get; }
    public XmlFileStorage XmlFileStorage { get; }
  }
}

namespace JetBrains.Application.Settings.Storage.DefaultBody
{
  public class DefaultFileStorages
  {
    public static readonly DefaultFileStorages GlobalSettings = new DefaultFileStorages();

    /// <summary>A store that reads through <paramref name="contextRange"/> and writes to the file at <paramref name="mountPoint"/>.</summary>
    public Func<IContextBoundSettingsStore> BindForSmartWritingToReadonlyContext(
      ISettingsStore settingsStore, SettingsStorageMountPoint mountPoint, ContextRange contextRange) =>
      () => new SettingsStore.BoundStore((SettingsStore) settingsStore, contextRange.Solution, mountPoint.Layer);
  }
}
