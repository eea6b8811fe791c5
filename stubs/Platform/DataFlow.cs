// Stand-in for the IDE platform's JetBrains.DataFlow: lifetimes, signals and properties.
using System;
using System.Collections.Generic;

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
    public void Terminate() => Lifetime.Terminate();
  }

  public static class Lifetimes
  {
    public static LifetimeDefinition Define(Lifetime parent, string name = null)
    {
      var definition = new LifetimeDefinition();
      parent.AddAction(definition.Terminate);
      return definition;
    }
  }

  public static class EternalLifetime
  {
    public static readonly Lifetime Instance = new Lifetime();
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
        if (Equals(myValue, value)) return;
        var old = myValue;
        myValue = value;
        // a handler may set the property again: the handlers after it then see only the newer change
        var version = ++myVersion;
        myChange.FireCore(new PropertyChangedEventArgs<T>(true, old, value), () => version != myVersion);
      }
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
