// Stand-in for JetBrains.Annotations: the code-analysis attributes that the plug-in's code carries.
using System;

namespace JetBrains.Annotations
{
  [AttributeUsage(AttributeTargets.All)]
  public sealed class NotNullAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class CanBeNullAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class ItemNotNullAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class UsedImplicitlyAttribute : Attribute { }
}
