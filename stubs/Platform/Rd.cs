// Stand-in for the RD protocol framework (JetBrains.Platform.RdFramework.*) and the host's Rider model root (Solution, SolutionModel,
// IdeRoot): the back end and the front end share one in-process object graph per open solution, with no wire between them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IdeShell;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Platform.RdFramework;
using JetBrains.Platform.RdFramework.Base;
using JetBrains.Platform.RdFramework.Impl;
using JetBrains.Platform.RdFramework.Tasks;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.ProjectModel;

namespace JetBrains.Platform.RdFramework
{
  /// <summary>The value of a signal or request that carries none.</summary>
  public sealed class RdVoid
  {
    public static readonly RdVoid Instance = new RdVoid();
    private RdVoid() { }
    public override string ToString() => "void";
  }

  /// <summary>The identity of an RD object; both sides name the object by it.</summary>
  public struct RdId
  {
    private static long ourLast;
    private readonly long myValue;

    private RdId(long value) { myValue = value; }

    internal static RdId Next() => new RdId(Interlocked.Increment(ref ourLast));

    public static RdId Read(UnsafeReader reader) => new RdId(reader.ReadLong());
    public void Write(UnsafeWriter writer) => writer.Write(myValue);
    public override string ToString() => myValue.ToString(CultureInfo.InvariantCulture);
  }

  public class SerializationCtx { }

  public delegate T CtxReadDelegate<T>(SerializationCtx ctx, UnsafeReader reader);

  public delegate void CtxWriteDelegate<T>(SerializationCtx ctx, UnsafeWriter writer, T value);

  public interface ISerializers
  {
    void Register<T>(CtxReadDelegate<T> read, CtxWriteDelegate<T> write);

    /// <summary>Runs <paramref name="register"/> the first time that <paramref name="toplevel"/> is named.</summary>
    void RegisterToplevelOnce(Type toplevel, Action<ISerializers> register);
  }

  /// <summary>The built-in value serializers, and a registry of the serializers that models declare.</summary>
  public class Serializers : ISerializers
  {
    public static readonly CtxReadDelegate<string> ReadString = (ctx, reader) => reader.ReadString();
    public static readonly CtxWriteDelegate<string> WriteString = (ctx, writer, value) => writer.Write(value);
    public static readonly CtxReadDelegate<bool> ReadBool = (ctx, reader) => reader.ReadBool();
    public static readonly CtxWriteDelegate<bool> WriteBool = (ctx, writer, value) => writer.Write(value);
    public static readonly CtxReadDelegate<DateTime> ReadDateTime = (ctx, reader) => reader.ReadDateTime();
    public static readonly CtxWriteDelegate<DateTime> WriteDateTime = (ctx, writer, value) => writer.Write(value);
    public static readonly CtxReadDelegate<RdVoid> ReadVoid = (ctx, reader) => RdVoid.Instance;
    public static readonly CtxWriteDelegate<RdVoid> WriteVoid = (ctx, writer, value) => { };

    private readonly Dictionary<Type, Delegate[]> myRegistered = new Dictionary<Type, Delegate[]>();
    private readonly HashSet<Type> myToplevels = new HashSet<Type>();

    public void Register<T>(CtxReadDelegate<T> read, CtxWriteDelegate<T> write)
    {
      lock (myRegistered) myRegistered[typeof(T)] = new Delegate[] { read, write };
    }

    public void RegisterToplevelOnce(Type toplevel, Action<ISerializers> register)
    {
      lock (myToplevels)
        if (!myToplevels.Add(toplevel)) return;
      register(this);
    }
  }

  public static class SerializersEx
  {
    public static CtxReadDelegate<T> NullableClass<T>(CtxReadDelegate<T> read) where T : class =>
      (ctx, reader) => reader.ReadBool() ? read(ctx, reader) : null;

    public static CtxWriteDelegate<T> NullableClass<T>(CtxWriteDelegate<T> write) where T : class =>
      (ctx, writer, value) =>
      {
        writer.Write(value != null);
        if (value != null) write(ctx, writer, value);
      };

    public static CtxReadDelegate<List<T>> List<T>(CtxReadDelegate<T> read) =>
      (ctx, reader) =>
      {
        var count = reader.ReadInt();
        if (count < 0) return null;
        var items = new List<T>(count);
        for (var i = 0; i < count; i++) items.Add(read(ctx, reader));
        return items;
      };

    public static CtxWriteDelegate<List<T>> List<T>(CtxWriteDelegate<T> write) =>
      (ctx, writer, value) =>
      {
        writer.Write(value?.Count ?? -1);
        if (value != null)
          foreach (var item in value) write(ctx, writer, item);
      };
  }

  /// <summary>Writes values into a byte buffer: little-endian numbers, strings as a length (-1 for null) and UTF-16 units.</summary>
  public class UnsafeWriter
  {
    private readonly MemoryStream myBuffer = new MemoryStream();
    private readonly BinaryWriter myWriter;

    public UnsafeWriter() { myWriter = new BinaryWriter(myBuffer, Encoding.Unicode); }

    public void Write(bool value) => myWriter.Write(value);
    public void Write(int value) => myWriter.Write(value);
    public void Write(long value) => myWriter.Write(value);

    public void Write(string value)
    {
      if (value == null)
      {
        myWriter.Write(-1);
        return;
      }
      myWriter.Write(value.Length);
      foreach (var unit in value) myWriter.Write((short) unit);
    }

    public void Write(DateTime value)
    {
      myWriter.Write(value.Ticks);
      myWriter.Write((int) value.Kind);
    }

    /// <summary>The bytes written so far.</summary>
    public byte[] ToArray()
    {
      myWriter.Flush();
      return myBuffer.ToArray();
    }
  }

  /// <summary>Reads back what an <see cref="UnsafeWriter"/> wrote.</summary>
  public class UnsafeReader
  {
    private readonly BinaryReader myReader;

    public UnsafeReader(byte[] bytes) { myReader = new BinaryReader(new MemoryStream(bytes, false), Encoding.Unicode); }

    public bool ReadBool() => myReader.ReadBoolean();
    public int ReadInt() => myReader.ReadInt32();
    public long ReadLong() => myReader.ReadInt64();

    public string ReadString()
    {
      var length = myReader.ReadInt32();
      if (length < 0) return null;
      var units = new char[length];
      for (var i = 0; i < length; i++) units[i] = (char) myReader.ReadInt16();
      return new string(units);
    }

    public DateTime ReadDateTime()
    {
      var ticks = myReader.ReadInt64();
      return new DateTime(ticks, (DateTimeKind) myReader.ReadInt32());
    }
  }
}

namespace JetBrains.Platform.RdFramework.Base
{
  /// <summary>A source of values that the other side fires.</summary>
  public interface ISource<T>
  {
    void Advise(Lifetime lifetime, Action<T> handler);
  }

  public interface IRdProperty<T> : IProperty<T>
  {
    /// <summary>Runs the handler for the current value and each next one, with a lifetime that ends when the value changes.</summary>
    void View(Lifetime lifetime, Action<Lifetime, T> handler);
  }

  /// <summary>An object of a protocol model: it has an id, named children and prints itself.</summary>
  public abstract class RdBindableBase : IPrintable
  {
    protected RdBindableBase() { RdId = RdId.Next(); }

    public RdId RdId { get; internal set; }

    protected List<KeyValuePair<string, object>> BindableChildren { get; } = new List<KeyValuePair<string, object>>();

    public abstract void Print(PrettyPrinter printer);

    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
  }

  /// <summary>A model that extends another (such as the Rider solution) under a name, declaring the serializers of its types.</summary>
  public abstract class RdExtBase : RdBindableBase
  {
    /// <summary>The check that both sides were generated from the same model.</summary>
    protected abstract long SerializationHash { get; }

    protected abstract Action<ISerializers> Register { get; }

    internal void RegisterSerializers(ISerializers serializers) => Register(serializers);
  }

  public static class RdBindableEx
  {
    public static T WithId<T>(this T bindable, RdId id) where T : RdBindableBase
    {
      bindable.RdId = id;
      return bindable;
    }
  }
}

namespace JetBrains.Platform.RdFramework.Impl
{
  /// <summary>What the shell's console does on the front end's side: read or set a property's value.</summary>
  internal interface IRdValue
  {
    Type ValueType { get; }
    object Value { get; set; }
  }

  /// <summary>What the shell's console does on the front end's side: fire a signal.</summary>
  internal interface IRdFireable
  {
    Type ValueType { get; }
    void Fire(object value);
  }

  /// <summary>What the shell's console does on the front end's side: call an endpoint and wait for its answer.</summary>
  internal interface IRdCallable
  {
    Type RequestType { get; }
    object Call(object request);
  }

  /// <summary>What the front end sees change: a property's new values, a signal's firings, a collection's additions and removals.</summary>
  internal interface IRdWatchable
  {
    void Advise(Lifetime lifetime, Action<object> handler);
  }

  /// <summary>An entry of a map by its key, or of a list by its index.</summary>
  internal interface IRdIndexable
  {
    Type KeyType { get; }
    object Get(object key);
  }

  internal static class RdNames
  {
    public static string Of(Type type) =>
      !type.IsGenericType ? type.Name
        : type.Name.Substring(0, type.Name.IndexOf('`')) + "<" + string.Join(", ", type.GetGenericArguments().Select(Of)) + ">";
  }

  public class RdProperty<T> : RdBindableBase, IRdProperty<T>, IRdValue, IRdWatchable
  {
    private readonly CtxWriteDelegate<T> myWriteValue;
    private readonly Property<T> myProperty = new Property<T>(EternalLifetime.Instance, "RdProperty");

    public RdProperty(CtxReadDelegate<T> readValue, CtxWriteDelegate<T> writeValue) { myWriteValue = writeValue; }

    /// <summary>A property of a model written by hand, which no wire carries.</summary>
    public RdProperty() : this(null, null) { }

    public bool OptimizeNested { get; set; }

    public T Value
    {
      get => myProperty.Value;
      set => myProperty.Value = value;
    }

    public ISignal<PropertyChangedEventArgs<T>> Change => myProperty.Change;

    public void View(Lifetime lifetime, Action<Lifetime, T> handler) => myProperty.ForEachValue(lifetime, handler);

    /// <summary>Reads the id and the value that <see cref="Write"/> wrote.</summary>
    public static RdProperty<T> Read(SerializationCtx ctx, UnsafeReader reader, CtxReadDelegate<T> readValue, CtxWriteDelegate<T> writeValue)
    {
      var property = new RdProperty<T>(readValue, writeValue).WithId(RdId.Read(reader));
      if (reader.ReadBool()) property.Value = readValue(ctx, reader);
      return property;
    }

    public static void Write(SerializationCtx ctx, UnsafeWriter writer, RdProperty<T> value)
    {
      value.RdId.Write(writer);
      writer.Write(value.Value != null);
      if (value.Value != null) value.myWriteValue(ctx, writer, value.Value);
    }

    public override void Print(PrettyPrinter printer) => Value.PrintEx(printer);

    Type IRdValue.ValueType => typeof(T);

    object IRdValue.Value
    {
      get => Value;
      set => Value = (T) value;
    }

    void IRdWatchable.Advise(Lifetime lifetime, Action<object> handler) => Change.Advise_NoAcknowledgement(lifetime, args => handler(args.New));
  }

  public class RdSignal<T> : RdBindableBase, ISource<T>, IRdFireable, IRdWatchable
  {
    private readonly Signal<T> mySignal = new Signal<T>(EternalLifetime.Instance, "RdSignal");

    public RdSignal(CtxReadDelegate<T> readValue, CtxWriteDelegate<T> writeValue) { }

    public RdSignal() { }

    /// <summary>Whether it may be fired from any thread.</summary>
    public bool Async { get; set; }

    public void Advise(Lifetime lifetime, Action<T> handler) => mySignal.Advise(lifetime, handler);

    public void Fire(T value) => mySignal.Fire(value);

    public static RdSignal<T> Read(SerializationCtx ctx, UnsafeReader reader, CtxReadDelegate<T> readValue, CtxWriteDelegate<T> writeValue) =>
      new RdSignal<T>(readValue, writeValue).WithId(RdId.Read(reader));

    public static void Write(SerializationCtx ctx, UnsafeWriter writer, RdSignal<T> value) => value.RdId.Write(writer);

    public override void Print(PrettyPrinter printer) => printer.Print(RdNames.Of(GetType()));

    Type IRdFireable.ValueType => typeof(T);
    void IRdFireable.Fire(object value) => Fire((T) value);
    void IRdWatchable.Advise(Lifetime lifetime, Action<object> handler) => Advise(lifetime, value => handler(value));
  }

  public class RdMap<TKey, TValue> : RdBindableBase, IEnumerable<KeyValuePair<TKey, TValue>>, IRdIndexable, IRdWatchable
  {
    private readonly Dictionary<TKey, TValue> myEntries = new Dictionary<TKey, TValue>();
    private readonly Signal<string> myChanges = new Signal<string>(EternalLifetime.Instance, "RdMap");

    public TValue this[TKey key]
    {
      get
      {
        lock (myEntries) return myEntries.TryGetValue(key, out var value) ? value : throw new KeyNotFoundException("No entry " + key);
      }
    }

    public int Count
    {
      get { lock (myEntries) return myEntries.Count; }
    }

    /// <summary>Sets the entry for as long as the lifetime lasts.</summary>
    public void Add(Lifetime lifetime, TKey key, TValue value)
    {
      lock (myEntries) myEntries[key] = value;
      myChanges.Fire("added " + key);
      lifetime.AddAction(() =>
      {
        lock (myEntries)
          if (!myEntries.TryGetValue(key, out var current) || !Equals(current, value) || !myEntries.Remove(key)) return;
        myChanges.Fire("removed " + key);
      });
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      lock (myEntries) return myEntries.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override void Print(PrettyPrinter printer)
    {
      printer.Print(RdNames.Of(GetType()) + " [");
      var entries = this.ToList();
      if (entries.Count == 0)
      {
        printer.Print("]");
        return;
      }
      printer.Println();
      using (printer.IndentCookie())
        foreach (var entry in entries)
        {
          printer.Print(entry.Key + " => ");
          entry.Value.PrintEx(printer);
          printer.Println();
        }
      printer.Print("]");
    }

    Type IRdIndexable.KeyType => typeof(TKey);
    object IRdIndexable.Get(object key) => this[(TKey) key];
    void IRdWatchable.Advise(Lifetime lifetime, Action<object> handler) => myChanges.Advise(lifetime, handler);
  }

  public class RdList<T> : RdBindableBase, IEnumerable<T>, IRdIndexable, IRdWatchable
  {
    private readonly List<T> myItems = new List<T>();
    private readonly Signal<T> myAdded = new Signal<T>(EternalLifetime.Instance, "RdList");

    public T this[int index]
    {
      get { lock (myItems) return myItems[index]; }
    }

    public int Count
    {
      get { lock (myItems) return myItems.Count; }
    }

    public void Add(T item)
    {
      lock (myItems) myItems.Add(item);
      myAdded.Fire(item);
    }

    public void AddRange(IEnumerable<T> items)
    {
      foreach (var item in items) Add(item);
    }

    public IEnumerator<T> GetEnumerator()
    {
      lock (myItems) return myItems.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override void Print(PrettyPrinter printer)
    {
      printer.Print(RdNames.Of(GetType()) + " ");
      this.ToList().PrintEx(printer);
    }

    Type IRdIndexable.KeyType => typeof(int);
    object IRdIndexable.Get(object key) => this[(int) key];
    void IRdWatchable.Advise(Lifetime lifetime, Action<object> handler) => myAdded.Advise(lifetime, item => handler(item));
  }
}

namespace JetBrains.Platform.RdFramework.Tasks
{
  /// <summary>The answer of an endpoint: a value, or the exception that it failed with.</summary>
  public class RdTask<T>
  {
    internal RdTask(Task<T> task) { Task = task; }

    internal Task<T> Task { get; }

    public static RdTask<T> Successful(T value) => new RdTask<T>(System.Threading.Tasks.Task.FromResult(value));

    public static RdTask<T> Faulted(Exception exception) => new RdTask<T>(System.Threading.Tasks.Task.FromException<T>(exception));
  }

  public static class RdTaskEx
  {
    public static RdTask<T> ToRdTask<T>(this Task<T> task) => new RdTask<T>(task);
  }

  /// <summary>A call that the front end makes and the back end answers with the handler that it sets.</summary>
  public class RdEndpoint<TReq, TRes> : RdBindableBase, IRdCallable
  {
    private Func<Lifetime, TReq, RdTask<TRes>> myHandler;

    public RdEndpoint() : this(null, null, null, null) { }

    public RdEndpoint(CtxReadDelegate<TReq> readRequest, CtxWriteDelegate<TReq> writeRequest, CtxReadDelegate<TRes> readResponse,
      CtxWriteDelegate<TRes> writeResponse) { }

    /// <summary>Whether the answer may be null.</summary>
    public bool ValueCanBeNull { get; set; }

    public void Set(Func<Lifetime, TReq, RdTask<TRes>> handler) => myHandler = handler;

    public void Set(Func<Lifetime, TReq, Task<TRes>> handler) => Set((lifetime, request) => handler(lifetime, request).ToRdTask());

    public void Set(Func<TReq, TRes> handler) => Set((lifetime, request) => RdTask<TRes>.Successful(handler(request)));

    /// <summary>The front end's call: runs the handler and waits for its answer, pumping the main thread when called on it.</summary>
    public TRes Sync(TReq request)
    {
      var handler = myHandler ?? throw new InvalidOperationException(RdNames.Of(GetType()) + " has no handler");
      var call = new LifetimeDefinition();
      try
      {
        Task<TRes> task;
        try { task = handler(call.Lifetime, request).Task; }
        catch (Exception e) { task = Task.FromException<TRes>(e); }
        while (!task.IsCompleted)
        {
          if (Idle.IsMainThread) Idle.Pump();
          Task.WaitAny(new Task[] { task }, 10);
        }
        if (task.IsFaulted) ExceptionDispatchInfo.Capture(task.Exception.InnerException).Throw();
        if (task.IsCanceled) throw new OperationCanceledException(RdNames.Of(GetType()) + " was cancelled");
        return task.Result;
      }
      finally
      {
        call.Terminate();
      }
    }

    public static RdEndpoint<TReq, TRes> Read(SerializationCtx ctx, UnsafeReader reader, CtxReadDelegate<TReq> readRequest,
      CtxWriteDelegate<TReq> writeRequest, CtxReadDelegate<TRes> readResponse, CtxWriteDelegate<TRes> writeResponse) =>
      new RdEndpoint<TReq, TRes>(readRequest, writeRequest, readResponse, writeResponse).WithId(RdId.Read(reader));

    public static void Write(SerializationCtx ctx, UnsafeWriter writer, RdEndpoint<TReq, TRes> value) => value.RdId.Write(writer);

    public override void Print(PrettyPrinter printer) => printer.Print(RdNames.Of(GetType()));

    Type IRdCallable.RequestType => typeof(TReq);
    object IRdCallable.Call(object request) => Sync((TReq) request);
  }
}

namespace JetBrains.Platform.RdFramework.Util
{
  public static class RdPropertyEx
  {
    /// <summary>Whether the property has been given a value.</summary>
    public static bool HasValue<T>(this Impl.RdProperty<T> property) where T : class => property.Value != null;
  }

  public interface IPrintable
  {
    void Print(PrettyPrinter printer);
  }

  /// <summary>Prints a model over lines, indented by nesting.</summary>
  public class PrettyPrinter
  {
    private readonly StringBuilder myText = new StringBuilder();
    private int myIndent;
    private bool myAtLineStart = true;

    protected virtual bool SingleLine => false;

    public void Print(string text)
    {
      if (myAtLineStart && !SingleLine) myText.Append(' ', myIndent * 2);
      myAtLineStart = false;
      myText.Append(text);
    }

    public void Println(string text)
    {
      Print(text);
      Println();
    }

    public void Println()
    {
      myText.Append(SingleLine ? " " : "\n");
      myAtLineStart = true;
    }

    public IDisposable IndentCookie()
    {
      myIndent++;
      return new Cookie(() => myIndent--);
    }

    public override string ToString() => myText.ToString();

    private class Cookie : IDisposable
    {
      private readonly Action myDispose;
      public Cookie(Action dispose) { myDispose = dispose; }
      public void Dispose() => myDispose();
    }
  }

  /// <summary>Prints a model on one line.</summary>
  public class SingleLinePrettyPrinter : PrettyPrinter
  {
    protected override bool SingleLine => true;
  }

  public static class PrintExtensions
  {
    /// <summary>Prints a model, a string (quoted), a list (one item a line) or any other value.</summary>
    public static void PrintEx<T>(this T value, PrettyPrinter printer)
    {
      switch (value)
      {
        case null:
          printer.Print("<null>");
          return;
        case IPrintable printable:
          printable.Print(printer);
          return;
        case string text:
          printer.Print("\"" + text + "\"");
          return;
        case IEnumerable items:
          var list = items.Cast<object>().ToList();
          printer.Print("[");
          if (list.Count > 0)
          {
            printer.Println();
            using (printer.IndentCookie())
              foreach (var item in list)
              {
                item.PrintEx(printer);
                printer.Println();
              }
          }
          printer.Print("]");
          return;
        default:
          printer.Print(System.Convert.ToString(value, CultureInfo.InvariantCulture));
          return;
      }
    }
  }

  /// <summary>Binds back-end properties to RD properties both ways; the back end's changes may come from any thread.</summary>
  public class RdFreeThreadedBinder
  {
    private readonly Lifetime myLifetime;
    private readonly IShellLocks myLocks;
    private readonly string myName;

    public RdFreeThreadedBinder(Lifetime lifetime, IShellLocks locks, string name)
    {
      myLifetime = lifetime;
      myLocks = locks;
      myName = name;
    }

    /// <summary>The RD property takes the back end's value now and at each change (on the main thread); the front end's changes go back.</summary>
    public void Bind<T>(IProperty<T> property, IRdProperty<T> rdProperty, string name)
    {
      property.Change.Advise(myLifetime, args => myLocks.ExecuteOrQueue(myLifetime, myName + ": " + name, () => rdProperty.Value = args.New));
      rdProperty.Change.Advise_NoAcknowledgement(myLifetime, args => property.Value = args.New);
    }
  }
}

namespace JetBrains.Util.Collections
{
  public static class Collections
  {
    /// <summary>A hash of the items in order.</summary>
    public static int GetHashCode(IEnumerable items)
    {
      if (items == null) return 0;
      unchecked
      {
        var hash = 0;
        foreach (var item in items) hash = hash * 31 + (item?.GetHashCode() ?? 0);
        return hash;
      }
    }
  }
}

namespace JetBrains.Rider.Model
{
  /// <summary>The Rider solution of the protocol: the root that the models of the back end and the front end extend by name.</summary>
  public class Solution : RdBindableBase
  {
    private readonly List<KeyValuePair<string, object>> myExtensions = new List<KeyValuePair<string, object>>();
    private readonly Serializers mySerializers = new Serializers();

    /// <summary>The extension of that name; the first caller, back end or front end, creates it.</summary>
    public T GetOrCreateExtension<T>(string name, Func<T> create) where T : class
    {
      lock (myExtensions)
      {
        var existing = myExtensions.FirstOrDefault(extension => extension.Key == name).Value;
        if (existing != null) return (T) existing;
        var created = create();
        (created as RdExtBase)?.RegisterSerializers(mySerializers);
        myExtensions.Add(new KeyValuePair<string, object>(name, created));
        return created;
      }
    }

    internal IReadOnlyList<KeyValuePair<string, object>> Extensions
    {
      get { lock (myExtensions) return myExtensions.ToList(); }
    }

    public override void Print(PrettyPrinter printer)
    {
      printer.Println("Solution (");
      using (printer.IndentCookie())
        foreach (var extension in Extensions)
        {
          printer.Print(extension.Key + " = ");
          extension.Value.PrintEx(printer);
          printer.Println();
        }
      printer.Print(")");
    }
  }

  /// <summary>The host's root model.</summary>
  public static class IdeRoot
  {
    /// <summary>Registers the host's own value types: in this stand-in, the protocol's built-in ones.</summary>
    public static void RegisterDeclaredTypesSerializers(ISerializers serializers)
    {
      serializers.Register(Serializers.ReadString, Serializers.WriteString);
      serializers.Register(Serializers.ReadBool, Serializers.WriteBool);
      serializers.Register(Serializers.ReadDateTime, Serializers.WriteDateTime);
      serializers.Register(Serializers.ReadVoid, Serializers.WriteVoid);
    }
  }

  /// <summary>The open solution's protocol root, created with the solution's components.</summary>
  [SolutionComponent]
  public class SolutionModel
  {
    private readonly Solution mySolution = new Solution();

    public Solution GetCurrentSolution() => mySolution;
  }
}
