// Stand-in for the IDE platform's JetBrains.DataFlow: lifetimes, signals and properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  public class Lifetime
  {
    private readonly Stack<Action> myActions = new Stack<Action>();

    public bool IsTerminated { get; private set; }

    public void AddAction(Action action)
    {
      lock (myActions)
      {
        if (!IsTerminated)
        {
          myActions.Push(action);
          return;
        }
      }
      action();
    }

    public void AddDispose(IDisposable disposable) => AddAction(disposable.Dispose);

    public void AddBracket(Action opening, Action closing)
    {
      opening();
      AddAction(closing);
    }

    public void AssertIsAlive()
    {
      if (IsTerminated) throw new InvalidOperationException("The lifetime has ended");
    }

    internal void Terminate()
    {
      while (true)
      {
        Action action;
        lock (myActions)
        {
          IsTerminated = true;
          if (myActions.Count == 0) return;
          action = myActions.Pop();
        }
        action();
      }
    }
  }

  public class LifetimeDefinition
  {
    public Lifetime Lifetime { get; } = new Lifetime();
    public bool IsTerminated => Lifetime.IsTerminated;
    public void Terminate() => Lifetime.Terminate();
  }

  /// <summary>A lifetime that ends when it is disposed.</summary>
  public class TransientLifetime : Lifetime, IDisposable
  {
    public TransientLifetime() { }
    public TransientLifetime(Lifetime parent, string name) { parent.AddAction(Terminate); }
    public void Dispose() => Terminate();
  }

  /// <summary>One lifetime at a time: the next one ends the current one.</summary>
  public class SequentialLifetimes
  {
    private readonly Lifetime myLifetime;
    private LifetimeDefinition myCurrent;

    public SequentialLifetimes(Lifetime lifetime) { myLifetime = lifetime; }

    public void TerminateCurrent()
    {
      var current = myCurrent;
      myCurrent = null;
      current?.Terminate();
    }

    public void Next(Action<Lifetime> action)
    {
      TerminateCurrent();
      myCurrent = Lifetimes.Define(myLifetime);
      action(myCurrent.Lifetime);
    }
  }

  public static class Lifetimes
  {
    /// <summary>
    /// The name is not kept in this stub; the platform keeps it as the lifetime's id, to tell
    /// lifetimes apart in diagnostics.
    /// </summary>
    public static LifetimeDefinition Define(Lifetime parent, string name = null)
    {
      var definition = new LifetimeDefinition();
      parent.AddAction(definition.Terminate);
      return definition;
    }

    /// <summary>A lifetime that ends with the first of the given ones.</summary>
    public static LifetimeDefinition CreateIntersection2(Lifetime[] lifetimes)
    {
      var definition = new LifetimeDefinition();
      foreach (var lifetime in lifetimes) lifetime.AddAction(definition.Terminate);
      return definition;
    }
  }

  public static class EternalLifetime
  {
    public static readonly Lifetime Instance = new Lifetime();
    public static Lifetime Definition => Instance;
  }

  public static class StandardPreconditions
  {
    public class ReadonlyToken
    {
      public string Name { get; }
      public ReadonlyToken(string name) { Name = name; }
    }
  }

  public interface ISignal<T>
  {
    void Advise(Lifetime lifetime, Action<T> handler);
    void Fire(T value);
  }

  public interface ISimpleSignal
  {
    void Advise(Lifetime lifetime, Action handler);
    void Fire();
    void Fire(bool cookie, StandardPreconditions.ReadonlyToken token);
  }

  public class Signal<T> : ISignal<T>
  {
    private readonly List<Action<T>> myHandlers = new List<Action<T>>();
    internal StandardPreconditions.ReadonlyToken Token;

    public Signal(Lifetime lifetime, string name) { Name = name; }

    public string Name { get; }

    public virtual void Advise(Lifetime lifetime, Action<T> handler) => AdviseNoAcknowledgement(lifetime, handler);

    internal void AdviseNoAcknowledgement(Lifetime lifetime, Action<T> handler)
    {
      lock (myHandlers) myHandlers.Add(handler);
      lifetime.AddAction(() => { lock (myHandlers) myHandlers.Remove(handler); });
    }

    public void Fire(T value)
    {
      if (Token != null) throw new InvalidOperationException(Name + " can only be fired by its owner");
      FireCore(value);
    }

    internal void FireCore(T value, Func<bool> interrupted = null)
    {
      Action<T>[] handlers;
      lock (myHandlers) handlers = myHandlers.ToArray();
      foreach (var handler in handlers)
        if (interrupted == null || !interrupted()) handler(value);
    }
  }

  public class SimpleSignal : Signal<bool>, ISimpleSignal
  {
    public SimpleSignal(Lifetime lifetime, string name) : base(lifetime, name) { }

    public void Advise(Lifetime lifetime, Action handler) => Advise(lifetime, _ => handler());

    public void Fire() => Fire(true);

    public void Fire(bool cookie, StandardPreconditions.ReadonlyToken token)
    {
      if (Token != null && token != Token) throw new InvalidOperationException("Wrong token for " + Name);
      FireCore(cookie);
    }
  }

  public class PropertyChangedEventArgs<T>
  {
    public PropertyChangedEventArgs(bool hasOld, T old, T @new)
    {
      HasOld = hasOld;
      Old = old;
      New = @new;
    }

    public bool HasOld { get; }
    public T Old { get; }
    public bool HasNew => true;
    public T New { get; }
  }

  public interface IProperty<T>
  {
    T Value { get; set; }
    ISignal<PropertyChangedEventArgs<T>> Change { get; }
  }

  public class Property<T> : IProperty<T>
  {
    private readonly ChangeSignal myChange;
    internal StandardPreconditions.ReadonlyToken Token;
    private T myValue;
    private int myVersion;

    public Property(Lifetime lifetime, string name, T value = default(T))
    {
      myValue = value;
      myChange = new ChangeSignal(this, lifetime, name);
    }

    public ISignal<PropertyChangedEventArgs<T>> Change => myChange;

    public T Value
    {
      get => myValue;
      set
      {
        if (Token != null) throw new InvalidOperationException(myChange.Name + " can only be set by its owner");
        SetValue(value);
      }
    }

    internal void SetValue(T value)
    {
      if (Equals(myValue, value)) return;
      var old = myValue;
      myValue = value;
      // a handler may set the property again: the handlers after it then see only the newer change
      var version = ++myVersion;
      myChange.FireCore(new PropertyChangedEventArgs<T>(true, old, value), () => version != myVersion);
    }

    private class ChangeSignal : Signal<PropertyChangedEventArgs<T>>
    {
      private readonly Property<T> myOwner;
      public ChangeSignal(Property<T> owner, Lifetime lifetime, string name) : base(lifetime, name) { myOwner = owner; }

      public override void Advise(Lifetime lifetime, Action<PropertyChangedEventArgs<T>> handler)
      {
        AdviseNoAcknowledgement(lifetime, handler);
        handler(new PropertyChangedEventArgs<T>(false, default(T), myOwner.myValue));
      }
    }
  }

  public static class DataFlowExtensions
  {
    public static void SetValue<T>(this IProperty<T> property, T value) => property.Value = value;

    public static void SetValue<T>(this IProperty<T> property, T value, StandardPreconditions.ReadonlyToken token)
    {
      var owned = (Property<T>) property;
      if (owned.Token != token) throw new InvalidOperationException("Wrong token");
      owned.SetValue(value);
    }

    /// <summary>Sets the value for as long as the lifetime lasts; then it goes back to the default.</summary>
    public static void SetValue<T>(this IProperty<T> property, Lifetime lifetime, T value)
    {
      property.Value = value;
      lifetime.AddAction(() => { if (Equals(property.Value, value)) property.Value = default(T); });
    }

    public static ISignal<T> EnsureReadonly<T>(this Signal<T> signal, Lifetime lifetime, StandardPreconditions.ReadonlyToken token)
    {
      signal.Token = token;
      return signal;
    }

    /// <summary>Fires a signal that only its owner, with the token, may fire.</summary>
    public static void Fire<T>(this ISignal<T> signal, T value, StandardPreconditions.ReadonlyToken token)
    {
      var owned = (Signal<T>) signal;
      if (owned.Token != token) throw new InvalidOperationException("Wrong token for " + owned.Name);
      owned.FireCore(value);
    }

    public static IProperty<T> EnsureReadonly<T>(this IProperty<T> property, StandardPreconditions.ReadonlyToken token)
    {
      ((Property<T>) property).Token = token;
      return property;
    }

    public static TCollection EnsureReadonly<TCollection>(this TCollection collection, StandardPreconditions.ReadonlyToken token)
      where TCollection : ICollectionToken
    {
      collection.Token = token;
      return collection;
    }

    /// <summary>Runs the handler while the value is true, with a lifetime that ends when it turns false.</summary>
    public static void WhenTrue(this IProperty<bool> property, Lifetime lifetime, Action<Lifetime> handler) =>
      property.ForEachValue(lifetime, (valueLifetime, value) => { if (value) handler(valueLifetime); });

    /// <summary>Runs the action once, when the value is or first turns true.</summary>
    public static void WhenTrueOnce(this IProperty<bool> property, Lifetime lifetime, Action action)
    {
      var once = Lifetimes.Define(lifetime);
      property.WhenTrue(once.Lifetime, _ =>
      {
        once.Terminate();
        action();
      });
    }

    public static void WhenFalse(this IProperty<bool> property, Lifetime lifetime, Action<Lifetime> handler) =>
      property.ForEachValue(lifetime, (valueLifetime, value) => { if (!value) handler(valueLifetime); });

    public static void WhenNotNull<T>(this IProperty<T> property, Lifetime lifetime, Action<Lifetime, T> handler) where T : class =>
      property.ForEachValue(lifetime, (valueLifetime, value) => { if (value != null) handler(valueLifetime, value); });

    /// <summary>Runs the handler while the property has the value, with a lifetime that ends when it changes.</summary>
    public static void When<T>(this IProperty<T> property, Lifetime lifetime, T value, Action<Lifetime> handler) =>
      property.ForEachValue(lifetime, (valueLifetime, current) => { if (Equals(current, value)) handler(valueLifetime); });

    public static void ForEachValue_NotNull<T>(this IProperty<T> property, Lifetime lifetime, Action<Lifetime, T> handler) where T : class =>
      property.WhenNotNull(lifetime, handler);

    public static void FlowInto<T, TTarget>(this IProperty<T> source, Lifetime lifetime, IProperty<TTarget> target, Func<T, TTarget> convert) =>
      source.Change.Advise(lifetime, args => target.Value = convert(args.New));

    public static void LogFirings<T>(this ISignal<T> signal, Lifetime lifetime, ILogger logger) =>
      signal.Advise(lifetime, value => logger.Verbose("{0} fired", ((Signal<T>) signal).Name));

    public static void LogFirings(this ISimpleSignal signal, Lifetime lifetime, ILogger logger) =>
      signal.Advise(lifetime, () => logger.Verbose("{0} fired", ((SimpleSignal) signal).Name));

    public static ISimpleSignal EnsureReadonly(this SimpleSignal signal, Lifetime lifetime, StandardPreconditions.ReadonlyToken token) =>
      ((ISimpleSignal) signal).EnsureReadonly(lifetime, token);

    public static ISimpleSignal EnsureReadonly(this ISimpleSignal signal, Lifetime lifetime, StandardPreconditions.ReadonlyToken token)
    {
      ((SimpleSignal) signal).Token = token;
      return signal;
    }

    public static void Advise<T>(this ISignal<PropertyChangedEventArgs<T>> change, Lifetime lifetime, Action handler) =>
      change.Advise(lifetime, _ => handler());

    public static void Advise_NoAcknowledgement<T>(this ISignal<PropertyChangedEventArgs<T>> change, Lifetime lifetime, Action<PropertyChangedEventArgs<T>> handler) =>
      ((Signal<PropertyChangedEventArgs<T>>) change).AdviseNoAcknowledgement(lifetime, handler);

    public static void Advise_NoAcknowledgement<T>(this ISignal<PropertyChangedEventArgs<T>> change, Lifetime lifetime, Action handler) =>
      change.Advise_NoAcknowledgement(lifetime, _ => handler());

    public static void Advise_NoAcknowledgement<T>(this ISignal<AddRemoveEventArgs<T>> addRemove, Lifetime lifetime, Action<AddRemoveEventArgs<T>> handler) =>
      addRemove.Advise(lifetime, handler);

    public static void Advise_NoAcknowledgement<T>(this ISignal<AddRemoveEventArgs<T>> addRemove, Lifetime lifetime, Action handler) =>
      addRemove.Advise(lifetime, _ => handler());

    public static void ForEachItem<T>(this IReadonlyCollectionEvents<T> collection, Lifetime lifetime, Action<Lifetime, T> handler) =>
      collection.View(lifetime, handler);

    public static void Advise_Add<T>(this ISignal<AddRemoveEventArgs<T>> addRemove, Lifetime lifetime, Action<AddRemoveEventArgs<T>> handler) =>
      addRemove.Advise(lifetime, args => { if (args.IsAdding) handler(args); });

    public static void Advise_Remove<T>(this ISignal<AddRemoveEventArgs<T>> addRemove, Lifetime lifetime, Action<AddRemoveEventArgs<T>> handler) =>
      addRemove.Advise(lifetime, args => { if (args.IsRemoving) handler(args); });

    /// <summary>Passes the source's values on to the target once the grouping event fires.</summary>
    public static void FlowIntoViaGroupingEvent<T>(this IProperty<T> source, Lifetime lifetime, IProperty<T> target, JetBrains.Threading.GroupingEvent groupingEvent, bool unused)
    {
      source.Change.Advise_NoAcknowledgement(lifetime, () => groupingEvent.FireIncoming());
      groupingEvent.Outgoing.Advise(lifetime, () => target.Value = source.Value);
    }

    public static void Advise_HasNew<T>(this ISignal<PropertyChangedEventArgs<T>> change, Lifetime lifetime, Action<PropertyChangedEventArgs<T>> handler) =>
      change.Advise(lifetime, args => { if (args.HasNew) handler(args); });

    public static void Advise_HasNew<T>(this ISignal<PropertyChangedEventArgs<T>> change, Lifetime lifetime, Action handler) =>
      change.Advise_HasNew(lifetime, _ => handler());

    public static void Advise_When<T>(this ISignal<PropertyChangedEventArgs<T>> change, Lifetime lifetime, Func<T, bool> condition, Action<T> handler) =>
      change.Advise_HasNew(lifetime, args => { if (condition(args.New)) handler(args.New); });

    public static void FlowInto<T>(this IProperty<T> source, Lifetime lifetime, IProperty<T> target) =>
      source.Change.Advise(lifetime, args => target.Value = args.New);

    public static void FlowInto(this ISimpleSignal source, Lifetime lifetime, ISimpleSignal target) =>
      source.Advise(lifetime, target.Fire);

    public static void FlowInto<T>(this ISignal<T> source, Lifetime lifetime, ISimpleSignal target) =>
      source.Advise(lifetime, _ => target.Fire());

    public static void ForEachValue<T>(this IProperty<T> property, Lifetime lifetime, Action<Lifetime, T> handler)
    {
      LifetimeDefinition current = null;
      property.Change.Advise(lifetime, args =>
      {
        current?.Terminate();
        current = Lifetimes.Define(lifetime);
        handler(current.Lifetime, args.New);
      });
    }
  }

  public static class PropertyBinding
  {
    /// <summary>Keeps the result the function of the two properties' values.</summary>
    public static void Create2<TA, TB, TResult>(Lifetime lifetime, IProperty<TA> a, IProperty<TB> b, IProperty<TResult> result, Func<TA, TB, TResult> function)
    {
      void Update() => result.Value = function(a.Value, b.Value);
      a.Change.Advise(lifetime, _ => Update());
      b.Change.Advise(lifetime, _ => Update());
      Update();
    }

    public static readonly IProperty<bool> True = new Property<bool>(EternalLifetime.Instance, "PropertyBinding.True", true);

    public static void CreateBidirectional<T>(Lifetime lifetime, IProperty<T> a, IProperty<T> b) =>
      CreateBidirectional(lifetime, a, b, value => value, value => value);

    public static void CreateBidirectional<TA, TB>(
      Lifetime lifetime, IProperty<TA> a, IProperty<TB> b, Func<TA, TB> aToB, Func<TB, TA> bToA)
    {
      // a value that one side has just received is not sent back to it; a newer one, set by a change handler, is
      var sentA = new List<TA>();
      var sentB = new List<TB>();
      void Send<TFrom, TTo>(TFrom value, List<TFrom> received, List<TTo> sent, IProperty<TTo> target, Func<TFrom, TTo> convert)
      {
        if (received.Count > 0 && Equals(received[received.Count - 1], value)) return;
        sent.Add(convert(value));
        try { target.Value = sent[sent.Count - 1]; }
        finally { sent.RemoveAt(sent.Count - 1); }
      }
      Send(a.Value, sentA, sentB, b, aToB);
      a.Change.Advise_NoAcknowledgement(lifetime, args => Send(args.New, sentA, sentB, b, aToB));
      b.Change.Advise_NoAcknowledgement(lifetime, args => Send(args.New, sentB, sentA, a, bToA));
    }
  }
}

namespace JetBrains.DataFlow
{
  public class AddRemoveEventArgs<T>
  {
    public AddRemoveEventArgs(bool isAdding, T value, IEnumerable<T> collection)
    {
      IsAdding = isAdding;
      Value = value;
      Collection = collection;
    }

    public bool IsAdding { get; }
    public bool IsRemoving => !IsAdding;
    public override string ToString() => (IsAdding ? "added " : "removed ") + Value;
    public T Value { get; }
    public IEnumerable<T> Collection { get; }
  }

  public interface IViewable<T>
  {
    void View(Lifetime lifetime, Action<Lifetime, T> handler);
  }

  public interface ICollectionToken
  {
    StandardPreconditions.ReadonlyToken Token { get; set; }
  }

  public interface IReadonlyCollectionEvents<T> : IViewable<T>, IEnumerable<T>
  {
    ISignal<AddRemoveEventArgs<T>> AddRemove { get; }
    void ForEachItemFreeThreaded(Lifetime lifetime, Action<Lifetime, T> handler);
  }

  public interface ICollectionEvents<T> : IReadonlyCollectionEvents<T>
  {
    void Add(T item);
    void Add(Lifetime lifetime, T item);
    bool Remove(T item);
    IProperty<bool> CreateIsEmpty(Lifetime lifetime);
    IProperty<bool> CreateIsNotEmpty(Lifetime lifetime);
  }

  public interface IReadonlyListEvents<T> : IReadonlyCollectionEvents<T> { }

  public interface IListEvents<T> : ICollectionEvents<T>, IReadonlyListEvents<T> { }

  /// <summary>A collection that tells its viewers of each item, with a lifetime that ends when the item goes.</summary>
  public class CollectionEvents<T> : ICollectionEvents<T>, ICollectionToken
  {
    private readonly ICollection<T> myItems;
    private readonly Signal<AddRemoveEventArgs<T>> myAddRemove;

    public CollectionEvents(Lifetime lifetime, string name) : this(lifetime, name, new List<T>(), false) { }

    public CollectionEvents(Lifetime lifetime, string name, ICollection<T> items, bool unused)
    {
      myItems = items;
      myAddRemove = new Signal<AddRemoveEventArgs<T>>(lifetime, name);
    }

    public StandardPreconditions.ReadonlyToken Token { get; set; }
    public ISignal<AddRemoveEventArgs<T>> AddRemove => myAddRemove;

    public void Add(T item, StandardPreconditions.ReadonlyToken token)
    {
      int count;
      lock (myItems)
      {
        if (token != Token) throw new InvalidOperationException("Wrong token for " + myAddRemove.Name);
        count = myItems.Count;
        myItems.Add(item);
        if (myItems.Count == count) return;
      }
      myAddRemove.FireCore(new AddRemoveEventArgs<T>(true, item, this));
    }

    public bool Remove(T item, StandardPreconditions.ReadonlyToken token)
    {
      lock (myItems)
      {
        if (token != Token) throw new InvalidOperationException("Wrong token for " + myAddRemove.Name);
        if (!myItems.Remove(item)) return false;
      }
      myAddRemove.FireCore(new AddRemoveEventArgs<T>(false, item, this));
      return true;
    }

    public void Add(T item) => Add(item, null);
    public bool Remove(T item) => Remove(item, null);

    public void Add(Lifetime lifetime, T item)
    {
      Add(item);
      lifetime.AddAction(() => Remove(item));
    }

    public IProperty<bool> CreateIsEmpty(Lifetime lifetime) => CreateIs(lifetime, ".IsEmpty", false);

    public IProperty<bool> CreateIsNotEmpty(Lifetime lifetime) => CreateIs(lifetime, ".IsNotEmpty", true);

    private IProperty<bool> CreateIs(Lifetime lifetime, string name, bool any)
    {
      var property = new Property<bool>(lifetime, myAddRemove.Name + name, this.Any() == any);
      myAddRemove.Advise(lifetime, _ => property.Value = this.Any() == any);
      return property;
    }

    public void View(Lifetime lifetime, Action<Lifetime, T> handler)
    {
      var itemLifetimes = new List<KeyValuePair<T, LifetimeDefinition>>();
      void Added(T item)
      {
        var definition = Lifetimes.Define(lifetime);
        lock (itemLifetimes) itemLifetimes.Add(new KeyValuePair<T, LifetimeDefinition>(item, definition));
        handler(definition.Lifetime, item);
      }
      myAddRemove.AdviseNoAcknowledgement(lifetime, args =>
      {
        if (args.IsAdding)
        {
          Added(args.Value);
          return;
        }
        LifetimeDefinition removed;
        lock (itemLifetimes)
        {
          var index = itemLifetimes.FindIndex(pair => Equals(pair.Key, args.Value));
          if (index < 0) return;
          removed = itemLifetimes[index].Value;
          itemLifetimes.RemoveAt(index);
        }
        removed.Terminate();
      });
      foreach (var item in this.ToList()) Added(item);
    }

    public void ForEachItemFreeThreaded(Lifetime lifetime, Action<Lifetime, T> handler) => View(lifetime, handler);

    public IEnumerator<T> GetEnumerator()
    {
      lock (myItems) return myItems.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class ListEvents<T> : CollectionEvents<T>, IListEvents<T>
  {
    public ListEvents(Lifetime lifetime, string name) : base(lifetime, name) { }
  }
}
