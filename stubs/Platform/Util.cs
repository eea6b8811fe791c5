// Stand-in for the IDE platform's JetBrains.Util: logging, paths, collections and XML helpers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace JetBrains.Util
{
  public interface ILogger
  {
    void Verbose(string format, params object[] args);
    void Info(string format, params object[] args);
    void Warn(string format, params object[] args);
    void Error(Exception exception, string text = null);
  }

  public static class LoggerExtensions
  {
    public static void LogExceptionSilently(this ILogger logger, Exception exception) => logger.Error(exception);

    public static void Catch(this ILogger logger, Action action)
    {
      try { action(); }
      catch (Exception e) { logger.Error(e); }
    }

    public static void CatchSilent(this ILogger logger, Action action)
    {
      try { action(); }
      catch (Exception) { }
    }

    /// <summary>
    /// Both checks are fixed at false here, so code that logs only when verbose or trace logging is
    /// enabled never logs. In the platform, these follow the logger's configured level.
    /// </summary>
    public static bool IsVerboseEnabled(this ILogger logger) => false;
    public static bool IsTraceEnabled(this ILogger logger) => false;

    public static void Trace(this ILogger logger, string format, params object[] args) => logger.Verbose(format, args);
  }

  public class FileSystemPath
  {
    private FileSystemPath(string fullPath) { FullPath = fullPath; }

    public static readonly FileSystemPath Empty = new FileSystemPath("");

    public string FullPath { get; }
    public string Name => Path.GetFileName(FullPath);
    public string NameWithoutExtension => Path.GetFileNameWithoutExtension(FullPath);
    public FileSystemPath Directory => new FileSystemPath(Path.GetDirectoryName(FullPath));
    public bool ExistsDirectory => System.IO.Directory.Exists(FullPath);
    public bool ExistsFile => File.Exists(FullPath);

    public static FileSystemPath Parse(string path) => new FileSystemPath(Path.GetFullPath(path));

    public FileSystemPath AddSuffix(string suffix) => new FileSystemPath(FullPath + suffix);

    public FileSystemPath Combine(string name) => new FileSystemPath(Path.Combine(FullPath, name));

    public FileSystemPath Combine(RelativePath path) => Combine(path.Path);

    public void CreateDirectory() => System.IO.Directory.CreateDirectory(FullPath);

    public static FileSystemPath operator /(FileSystemPath path, string name) => path.Combine(name);

    public override bool Equals(object obj) => obj is FileSystemPath other && other.FullPath == FullPath;
    public override int GetHashCode() => FullPath.GetHashCode();
    public override string ToString() => FullPath;
  }

  public struct TextRange
  {
    public TextRange(int startOffset, int endOffset)
    {
      StartOffset = startOffset;
      EndOffset = endOffset;
    }

    public static readonly TextRange InvalidRange = new TextRange(-1, -1);

    public int StartOffset { get; }
    public int EndOffset { get; }
    public int Length => EndOffset - StartOffset;
    public bool IsEmpty => Length == 0;
    public TextRange Shift(int offset) => new TextRange(StartOffset + offset, EndOffset + offset);
    public TextRange ExtendRight(int length) => new TextRange(StartOffset, EndOffset + length);
    public TextRange ExtendLeft(int length) => new TextRange(StartOffset - length, EndOffset);
    public bool Contains(TextRange range) => StartOffset <= range.StartOffset && range.EndOffset <= EndOffset;
    public override string ToString() => "(" + StartOffset + ":" + EndOffset + ")";
  }

  public static class FileSystemPathEx
  {
    public static bool IsNullOrEmpty(this FileSystemPath path) => path == null || path.FullPath.Length == 0;
  }

  /// <summary>A sequence that is enumerated once, as given; it equals another with the same items.</summary>
  public class CustomEnumerable<T> : IEnumerable<T>
  {
    private IEnumerable<T> myItems;
    public CustomEnumerable() : this(new T[0]) { }
    public CustomEnumerable(IEnumerable<T> items) { myItems = items; }
    public IEnumerator<T> GetEnumerator() => myItems.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public void Insert(int index, T item)
    {
      var items = myItems.ToList();
      items.Insert(index, item);
      myItems = items;
    }

    public override bool Equals(object obj) => obj is CustomEnumerable<T> other && this.SequenceEqual(other);
    public override int GetHashCode() => 0;
  }

  public static class CustomEnumerable
  {
    public static CustomEnumerable<T> Empty<T>() => new CustomEnumerable<T>(new T[0]);
    public static CustomEnumerable<T> ToCustomEnumerable<T>(this IEnumerable<T> items) => new CustomEnumerable<T>(items);
  }

  public class RelativePath
  {
    private RelativePath(string path) { Path = path; }

    public static readonly RelativePath Empty = new RelativePath("");

    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);

    public RelativePath Combine(string name) => new RelativePath(System.IO.Path.Combine(Path, name));

    public static explicit operator RelativePath(string path) => new RelativePath(path);

    public static RelativePath operator /(RelativePath path, string name) => path.Combine(name);

    public override string ToString() => Path;
  }

  public static class EmptyArray<T>
  {
    public static readonly T[] Instance = new T[0];
  }

  public static class EmptyArray
  {
    public static T[] GetInstance<T>() => EmptyArray<T>.Instance;
  }

  /// <summary>What the platform is: the start's <c>--windows</c> plays Rider on Windows.</summary>
  public static class PlatformUtil
  {
    /// <summary>
    /// This is settable here so the start can pretend to run on Windows. In the platform, it only
    /// reports the actual operating system.
    /// </summary>
    public static bool IsRunningUnderWindows { get; set; } = Environment.OSVersion.Platform == PlatformID.Win32NT;
  }

  public static class FileSystemDefinition
  {
    public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;

    public static FileSystemPath GetTempPath() => FileSystemPath.Parse(System.IO.Path.GetTempPath());

    /// <summary>
    /// The folder and the last argument are ignored here. The file is created empty in the system
    /// temp folder, named prefix + a 32-character hex GUID + extension (e.g. prefix "a", extension
    /// ".txt" gives "a" + 32 hex digits + ".txt"). The platform creates the file in the given
    /// folder.
    /// </summary>
    public static FileSystemPath CreateTemporaryFile(FileSystemPath folder, string extension, string prefix, string unused)
    {
      var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N") + extension);
      File.WriteAllText(path, "");
      return FileSystemPath.Parse(path);
    }
  }

  public struct Pair<TFirst, TSecond>
  {
    public Pair(TFirst first, TSecond second)
    {
      First = first;
      Second = second;
    }

    public TFirst First { get; }
    public TSecond Second { get; }

    public override bool Equals(object obj) => obj is Pair<TFirst, TSecond> other && Equals(other.First, First) && Equals(other.Second, Second);
    public override int GetHashCode() => (First?.GetHashCode() ?? 0) * 31 + (Second?.GetHashCode() ?? 0);
    public override string ToString() => First + ": " + Second;
  }

  public static class Pair
  {
    public static Pair<TFirst, TSecond> Of<TFirst, TSecond>(TFirst first, TSecond second) => new Pair<TFirst, TSecond>(first, second);
  }

  public static class StringUtil
  {
    public static string Join(IEnumerable<string> items, string separator) => string.Join(separator, items);

    /// <summary>A hash of the text that is the same on every platform and in every process.</summary>
    public static bool IsNullOrWhitespace(this string text) => string.IsNullOrWhiteSpace(text);

    public static int GetPlatformIndependentHashCode(this string text) =>
      text.Aggregate(17, (hash, character) => unchecked(hash * 31 + character));
  }

  public class OneToListMap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, IList<TValue>>>
  {
    private readonly Dictionary<TKey, List<TValue>> myMap = new Dictionary<TKey, List<TValue>>();
    public void AddValue(TKey key, TValue value) => this[key].Add(value);
    public void AddValueRange(TKey key, IEnumerable<TValue> values) => ((List<TValue>) this[key]).AddRange(values);
    public IList<TValue> this[TKey key] => myMap.TryGetValue(key, out var values) ? values : myMap[key] = new List<TValue>();
    public IEnumerable<TKey> Keys => myMap.Keys;
    public IEnumerable<TValue> Values => myMap.Values.SelectMany(values => values);
    public IEnumerator<KeyValuePair<TKey, IList<TValue>>> GetEnumerator() =>
      myMap.Select(pair => new KeyValuePair<TKey, IList<TValue>>(pair.Key, pair.Value)).ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class OneToSetMap<TKey, TValue>
  {
    private readonly Dictionary<TKey, HashSet<TValue>> myMap = new Dictionary<TKey, HashSet<TValue>>();
    public IEnumerable<TKey> Keys => myMap.Keys;
    public bool Add(TKey key, TValue value) { if (!myMap.TryGetValue(key, out var values)) myMap[key] = values = new HashSet<TValue>(); return values.Add(value); }
    /// <summary>Adds the values; true when one of them was new.</summary>
    public bool AddRange(TKey key, IEnumerable<TValue> values) => values.Aggregate(false, (added, value) => Add(key, value) | added);
    public IReadOnlyCollection<TValue> this[TKey key] => myMap.TryGetValue(key, out var values) ? values : (IReadOnlyCollection<TValue>) new TValue[0];
    public void Remove(TKey key, TValue value) { if (myMap.TryGetValue(key, out var values) && values.Remove(value) && values.Count == 0) myMap.Remove(key); }
    public void Clear() => myMap.Clear();
    public void RemoveKey(TKey key) => myMap.Remove(key);
    public int Count => myMap.Count;
    public bool ContainsKey(TKey key) => myMap.ContainsKey(key);
    public bool ContainsPair(TKey key, TValue value) => myMap.TryGetValue(key, out var values) && values.Contains(value);
  }

  public class JetHashSet<T> : HashSet<T>, IReadOnlySet<T>
  {
    public JetHashSet() { }
    public JetHashSet(IEnumerable<T> items) : base(items) { }
  }

  public static class CollectionUtil
  {
    public static bool IsNullOrEmpty(string text) => string.IsNullOrEmpty(text);

    public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> create) =>
      dictionary.TryGetValue(key, out var value) ? value : dictionary[key] = create();

    public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> create) =>
      dictionary.TryGetValue(key, out var value) ? value : dictionary[key] = create(key);

    /// <summary>Adds the entry for as long as the lifetime lasts.</summary>
    public static void Add<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, DataFlow.Lifetime lifetime, TKey key, TValue value)
    {
      dictionary[key] = value;
      lifetime.AddAction(() => dictionary.Remove(key));
    }

    public static TValue GetValueSafe<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) =>
      dictionary.TryGetValue(key, out var value) ? value : default(TValue);

    public static TValue GetValueSafe<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue) =>
      dictionary.TryGetValue(key, out var value) ? value : defaultValue;
  }

  public static class EmptyList<T>
  {
    public static readonly IList<T> InstanceList = new T[0];
    public static readonly T[] Instance = new T[0];
    public static readonly IEnumerable<T> Enumerable = InstanceList;
  }

  public static class SequenceUtil
  {
    public static HashSet<T> ToSet<T>(this IEnumerable<T> items) => new HashSet<T>(items);

    public static bool IsEmpty<T>(this IEnumerable<T> items) => !items.Any();

    public static string AggregateString<T>(this IEnumerable<T> items, string separator) => string.Join(separator, items);


    public static IEnumerable<TResult> SelectNotNull<T, TResult>(this IEnumerable<T> items, Func<T, TResult> select) where TResult : class =>
      items.Select(select).Where(item => item != null);

    public static IEnumerable<TResult> SelectNotNull<T, TResult>(this IEnumerable<T> items, Func<T, TResult?> select) where TResult : struct =>
      items.Select(select).Where(item => item.HasValue).Select(item => item.Value);

    public static string Join(this IEnumerable<string> items, string separator) => string.Join(separator, items);

    public static JetHashSet<T> ToJetHashSet<T>(this IEnumerable<T> items) => new JetHashSet<T>(items);
    public static List<T> AsList<T>(this IEnumerable<T> items) => items as List<T> ?? items.ToList();
    public static bool IsSingle<T>(this IEnumerable<T> items) => items.Take(2).Count() == 1;
    public static List<T> AsCollection<T>(this IEnumerable<T> items) => items as List<T> ?? items.ToList();
    public static bool IsEquivalentTo<T>(this IEnumerable<T> items, IEnumerable<T> others) => new HashSet<T>(items).SetEquals(others);
    public static IList<T> AsIList<T>(this IEnumerable<T> items) => items as IList<T> ?? items.ToList();
    public static T FirstNotNull<T>(this IEnumerable<T> items) where T : class => items.FirstOrDefault(item => item != null);

    public static T[] AsArray<T>(this IEnumerable<T> items) => items as T[] ?? items.ToArray();

    public static IEnumerable<T> Concat<T>(this IEnumerable<T> items, T item) => Enumerable.Concat(items, new[] { item });
    public static IOrderedEnumerable<T> OrderBy<T>(this IEnumerable<T> items) => items.OrderBy(item => item);

    public static int IndexWhere<T>(this IList<T> items, Func<T, bool> predicate)
    {
      for (var i = 0; i < items.Count; i++)
        if (predicate(items[i])) return i;
      return -1;
    }

    /// <summary>Visits the item and, depth first, all below it.</summary>
    public static void Dfs<T>(this T root, Func<T, IEnumerable<T>> children, Action<T> visit)
    {
      visit(root);
      foreach (var child in children(root)) child.Dfs(children, visit);
    }
  }

  public static class EmptyAction<T>
  {
    public static readonly Action<T> Instance = _ => { };
  }

  public static class XmlUtil
  {
    public static XmlElement CreateElement(XmlElement parent, string name)
    {
      var element = parent.OwnerDocument.CreateElement(name);
      parent.AppendChild(element);
      return element;
    }

    public static T? GetAttribute<T>(this XmlElement element, string name) where T : struct
    {
      try
      {
        return (T) TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(element.GetAttribute(name));
      }
      catch (Exception)
      {
        return null;
      }
    }
  }
}

namespace JetBrains.Util.Logging
{
  public static class Logger
  {
    public static ILogger GetLogger(Type type) => new ShellLogger(type.Name);

    public static ILogger GetLogger(string name) => new ShellLogger(name);

    public static void Catch(Action action) => CatchIgnore(action);

    public static void CatchIgnore(Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        IdeShell.Log.Write("error", e.GetType().Name + ": " + e.Message);
      }
    }

    private class ShellLogger : ILogger
    {
      private readonly string myCategory;
      public ShellLogger(string category) { myCategory = category; }
      public void Verbose(string format, params object[] args) => IdeShell.Log.Write(myCategory, string.Format(CultureInfo.InvariantCulture, format, args));
      public void Info(string format, params object[] args) => IdeShell.Log.Write(myCategory, string.Format(CultureInfo.InvariantCulture, format, args));
      public void Warn(string format, params object[] args) => IdeShell.Log.Write(myCategory, string.Format(CultureInfo.InvariantCulture, format, args));
      public void Error(Exception exception, string text) => IdeShell.Log.Write("error", (text == null ? "" : text + ": ") + exception.GetType().Name + ": " + exception.Message);
    }
  }
}

namespace JetBrains.Util.Reflection
{
  public static class TypeConverterUtil
  {
    public static T FromStringThruXml<T>(string xml, Func<XmlElement, T> read)
    {
      var document = new XmlDocument();
      document.LoadXml(xml);
      return read(document.DocumentElement);
    }

    public static string ToStringThruXml(Action<XmlElement> write, string rootName)
    {
      var document = new XmlDocument();
      var root = document.CreateElement(rootName);
      document.AppendChild(root);
      write(root);
      return root.OuterXml;
    }
  }
}

namespace JetBrains.Common.WCF
{
  public static class ExceptionUtil
  {
    public static bool Is<T>(this Exception exception) where T : Exception => exception is T;
  }
}

namespace JetBrains.Util.Extension
{
  public static class UtilExtensionNamespace { }
}

namespace JetBrains.Util
{
  public interface IReadOnlySet<T> : IReadOnlyCollection<T>
  {
    bool Contains(T item);
  }


  public static class ArrayUtil
  {
    public static bool Equals(byte[] a, byte[] b) => a == null ? b == null : b != null && a.SequenceEqual(b);
    public static int GetHashCode<T>(IList<T> items) => items.Aggregate(17, (hash, item) => hash * 31 + (item?.GetHashCode() ?? 0));
  }

  public class BinarySearchResult<T>
  {
    public BinarySearchResult(int notBelow, int notAbove)
    {
      NearestIndexNotBelowTargetOrCount = notBelow;
      NearestIndexNotAboveTargetOrMinus1 = notAbove;
    }

    public int NearestIndexNotBelowTargetOrCount { get; }
    public int NearestIndexNotAboveTargetOrMinus1 { get; }
  }

  public static class BinarySearchUtil
  {
    /// <summary>Searches a list sorted by <paramref name="compare"/> (an item's order against the target).</summary>
    public static BinarySearchResult<T> BinarySearchEx<T>(this IList<T> items, Func<T, int> compare)
    {
      int low = 0, high = items.Count;
      while (low < high)
      {
        var middle = (low + high) / 2;
        if (compare(items[middle]) < 0) low = middle + 1;
        else high = middle;
      }
      var notBelow = low;
      high = items.Count;
      while (low < high)
      {
        var middle = (low + high) / 2;
        if (compare(items[middle]) <= 0) low = middle + 1;
        else high = middle;
      }
      return new BinarySearchResult<T>(notBelow, low - 1);
    }
  }

  public static class QuickSorter
  {
    public static void QuickSort<T>(IList<T> items, Comparison<T> comparison)
    {
      var sorted = items.ToList();
      sorted.Sort(comparison);
      for (var i = 0; i < sorted.Count; i++) items[i] = sorted[i];
    }
  }

  public static class FileSystemPathParser
  {
    public static string Normalize(string path, bool unused) => Path.GetFullPath(path);
  }

  public static class EnumerableEx
  {
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class => items.Where(item => item != null);
    public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
      foreach (var item in items) collection.Add(item);
    }

    public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
      foreach (var item in items) collection.Remove(item);
    }
  }
}

namespace JetBrains.Util.Collections
{
  public class EmptySet<T> : HashSet<T>, IReadOnlySet<T>
  {
    public static readonly EmptySet<T> Instance = new EmptySet<T>();
  }
}

namespace JetBrains.Util.DataStructures
{
  public class ChunkHashMap<TKey, TValue> : Dictionary<TKey, TValue> { }
  public class ChunkHashSet<T> : HashSet<T> { }
}

namespace JetBrains.Collections
{
  public class ChunkList<T> : List<T>
  {
    public ChunkList(bool unused) { }
  }
}

namespace JetBrains.Collections.Viewable
{
  public class ViewableNamespace { }
}

namespace JetBrains.Util.Concurrency
{
  public interface ISync
  {
    void Acquire();
    void Release();
  }

  public static class SyncEx
  {
    public static IDisposable Using(this ISync sync)
    {
      sync.Acquire();
      return new Releaser(sync.Release);
    }

    private class Releaser : IDisposable
    {
      private readonly Action myRelease;
      public Releaser(Action release) { myRelease = release; }
      public void Dispose() => myRelease();
    }
  }
}

namespace JetBrains.Threading
{
  using JetBrains.Util.Concurrency;

  public abstract class ReadWriteLock
  {
    public abstract ISync ReadLock { get; }
    public abstract ISync WriteLock { get; }
  }

  public class ReentrantWriterPreferenceReadWriteLock : ReadWriteLock
  {
    private readonly System.Threading.ReaderWriterLockSlim myLock = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion);
    public override ISync ReadLock => new Sync(myLock.EnterReadLock, myLock.ExitReadLock);
    public override ISync WriteLock => new Sync(myLock.EnterWriteLock, myLock.ExitWriteLock);

    private class Sync : ISync
    {
      private readonly Action myAcquire;
      private readonly Action myRelease;
      public Sync(Action acquire, Action release)
      {
        myAcquire = acquire;
        myRelease = release;
      }
      public void Acquire() => myAcquire();
      public void Release() => myRelease();
    }
  }
}

namespace JetBrains.Util.Threading.Tasks
{
  public enum TaskPriority
  {
    Low,
    Normal,
    High,
  }
}
