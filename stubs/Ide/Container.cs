// The stand-in IDE shell's component container: creates components eagerly, injecting constructor parameters by type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace IdeShell
{
  public class ComponentContainer : JetBrains.dotCover.Shared.LightContainer.ILightContainer
  {
    private readonly ComponentContainer myParent;
    private readonly Lifetime myLifetime;
    private readonly List<Type> myTypes;
    private readonly List<object> myComponents = new List<object>();
    private readonly Dictionary<Type, object> myCreated = new Dictionary<Type, object>();
    private readonly HashSet<Type> myCreating = new HashSet<Type>();

    public ComponentContainer(ComponentContainer parent, Lifetime lifetime, IEnumerable<Type> types, params object[] instances)
    {
      myParent = parent;
      myLifetime = lifetime;
      myTypes = types.ToList();
      myComponents.AddRange(instances);
    }

    public IReadOnlyList<object> Components => myComponents;

    /// <summary>The component classes that carry one of <paramref name="attributes"/>, less the hidden ones and those that another one derives from.</summary>
    public static List<Type> SelectTypes(IEnumerable<Assembly> assemblies, params Type[] attributes)
    {
      var types = assemblies.SelectMany(assembly => assembly.GetTypes())
        .Where(type => !type.IsAbstract && attributes.Any(attribute => type.IsDefined(attribute, false))).ToList();
      var hidden = types.SelectMany(type => type.GetInterfaces())
        .Where(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IHideImplementation<>))
        .Select(type => type.GetGenericArguments()[0]);
      return types.Except(hidden).Where(type => !types.Any(other => other != type && type.IsAssignableFrom(other))).ToList();
    }

    public void CreateAll()
    {
      foreach (var type in myTypes) GetOrCreate(type);
    }

    public T GetComponent<T>() => (T) Resolve(typeof(T), typeof(T));

    private object GetOrCreate(Type type)
    {
      if (myCreated.TryGetValue(type, out var existing)) return existing;
      if (!myCreating.Add(type)) throw new InvalidOperationException("Circular component dependency at " + type.Name);
      var constructor = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
        .OrderByDescending(candidate => candidate.GetParameters().Length).First();
      var arguments = constructor.GetParameters().Select(parameter => Resolve(parameter.ParameterType, type)).ToArray();
      object component;
      try { component = constructor.Invoke(arguments); }
      catch (TargetInvocationException e) { throw new InvalidOperationException("Creating " + type.Name + ": " + e.InnerException.Message, e.InnerException); }
      myCreating.Remove(type);
      myCreated[type] = component;
      myComponents.Add(component);
      if (component is IDisposable disposable) myLifetime.AddDispose(disposable);
      return component;
    }

    private IEnumerable<object> All(Type type)
    {
      var inherited = myParent?.All(type) ?? Enumerable.Empty<object>();
      return inherited.Concat(myComponents.Where(type.IsInstanceOfType).Concat(myTypes.Where(type.IsAssignableFrom).Select(GetOrCreate)).Distinct());
    }

    private object Resolve(Type type, Type requester)
    {
      if (type == typeof(Lifetime)) return myLifetime;
      if (type == typeof(ILogger)) return Logger.GetLogger(requester);
      if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
      {
        var itemType = type.GetGenericArguments()[0];
        var items = All(itemType).ToArray();
        var array = Array.CreateInstance(itemType, items.Length);
        items.CopyTo(array, 0);
        return array;
      }
      var instances = myComponents.Where(type.IsInstanceOfType).ToList();
      var types = myTypes.Where(candidate => type.IsAssignableFrom(candidate) && !myCreated.ContainsKey(candidate)).ToList();
      if (instances.Count + types.Count > 1) throw new InvalidOperationException("More than one component is a " + type.Name);
      if (instances.Count == 1) return instances[0];
      if (types.Count == 1) return GetOrCreate(types[0]);
      if (myParent != null) return myParent.Resolve(type, requester);
      throw new InvalidOperationException("No component is a " + type.Name + " (needed by " + requester.Name + ")");
    }
  }
}
