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
  }

  public class FileSystemPath
  {
    private FileSystemPath(string fullPath) { FullPath = fullPath; }

    public string FullPath { get; }

    public static FileSystemPath Parse(string path) => new FileSystemPath(Path.GetFullPath(path));

    public FileSystemPath AddSuffix(string suffix) => new FileSystemPath(FullPath + suffix);

    public override string ToString() => FullPath;
  }

  public static class EmptyList<T>
  {
    public static readonly IList<T> InstanceList = new T[0];
    public static readonly IList<T> Instance = InstanceList;
  }

  public static class SequenceUtil
  {
    public static HashSet<T> ToSet<T>(this IEnumerable<T> items) => new HashSet<T>(items);

    public static bool IsEmpty<T>(this IEnumerable<T> items) => !items.Any();

    public static string AggregateString<T>(this IEnumerable<T> items, string separator) => string.Join(separator, items);

    public static string Join(this IEnumerable<string> items, string separator) => string.Join(separator, items);

    public static IEnumerable<T> Concat<T>(this IEnumerable<T> items, T item) => Enumerable.Concat(items, new[] { item });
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
