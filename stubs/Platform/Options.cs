// Stand-in for the IDE's options dialog (JetBrains.Application.UI.Options, JetBrains.IDE.UI.Options, .IDE.UI.Extensions) and
// the front end's controls (JetBrains.Rider.Model.UIAutomation): a page holds controls bound to settings entries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.IDE.UI.Options;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.RichText;

namespace JetBrains.Application.UI.Options
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class OptionsPageAttribute : Attribute
  {
    /// <summary>
    /// The icon argument is dropped in this stub and only the id and name are kept, while the real
    /// attribute also exposes the icon it is given.
    /// </summary>
    public OptionsPageAttribute(string id, string name, Type icon)
    {
      Id = id;
      Name = name;
    }

    public string Id { get; }
    public string Name { get; }
    public string ParentId { get; set; }
  }
}

namespace JetBrains.Application.UI.Icons.CommonThemedIcons
{
  public static class CommonThemedIcons
  {
    public sealed class Error { public static readonly JetBrains.UI.Icons.IconId Id = new JetBrains.UI.Icons.IconId("Error"); }
  }
}

namespace JetBrains.Application.Environment.RunsProducts
{
  /// <summary>How the product runs: the start's <c>--internal</c> plays Rider's internal mode.</summary>
  [ShellComponent]
  public class ProductConfigurations
  {
    public static bool InternalMode { get; set; }
  }
}

namespace JetBrains.Application.Environment.Helpers
{
  public static class ProductConfigurationsEx
  {
    public static bool IsInternalMode(this RunsProducts.ProductConfigurations configurations) => RunsProducts.ProductConfigurations.InternalMode;
  }
}

namespace JetBrains.Rider.Model.UIAutomation
{
  public abstract class BeControl
  {
    public string Description { get; set; }
    public abstract string Label { get; }
    public abstract string Present();
    public virtual void SetText(string text) => throw new InvalidOperationException(Label + " can't be edited");
  }

  public class BeSpacer : BeControl
  {
    public override string Label => "";
    public override string Present() => "";
  }

  public class BeLabel : BeControl
  {
    public BeLabel(string text) { Text = text; }
    public string Text { get; }
    public IProperty<string> Target { get; } = new Property<string>(EternalLifetime.Instance, "BeLabel.Target");
    public override string Label => Text;
    public override string Present() => Text;
  }

  public class BeCheckbox : BeControl
  {
    private readonly Func<bool> myGet;
    private readonly Action<bool> mySet;

    public BeCheckbox(string text, Func<bool> get, Action<bool> set)
    {
      Text = text;
      myGet = get;
      mySet = set;
    }

    public string Text { get; }
    public override string Label => Text;
    public override string Present() => (myGet() ? "[x] " : "[ ] ") + Text;
    public override void SetText(string text) => mySet(bool.Parse(text));
  }

  public class BeRadioGroup : BeControl
  {
    private readonly Func<object> myGet;
    private readonly Action<object> mySet;

    public BeRadioGroup(string text, IList<KeyValuePair<object, string>> options, Func<object> get, Action<object> set)
    {
      Text = text;
      Options = options;
      myGet = get;
      mySet = set;
    }

    public string Text { get; }
    public IList<KeyValuePair<object, string>> Options { get; }
    public override string Label => Text;

    public override string Present() => Text + " " + string.Join("  ", Options.Select(option => (Equals(option.Key, myGet()) ? "(o) " : "( ) ") + option.Value));

    public override void SetText(string text) =>
      mySet(Options.First(option => option.Value == text || option.Key.ToString() == text).Key);
  }

  public class BeTextBox : BeControl
  {
    public BeTextBox(IProperty<string> text) { Text = text; }
    public IProperty<string> Text { get; }
    public Platform.RdFramework.Impl.RdProperty<string> ControlId { get; } =
      new Platform.RdFramework.Impl.RdProperty<string>(Platform.RdFramework.Serializers.ReadString, Platform.RdFramework.Serializers.WriteString);
    public Func<string, string> Validation { get; set; }
    public IconModel ErrorIcon { get; set; }
    public override string Label => Description;
    public string Error => Validation?.Invoke(Text.Value);
    public override string Present() => Description + " '" + Text.Value + "'" + (Error == null ? "" : "  (" + ErrorIcon + ": " + Error + ")");
    public override void SetText(string text) => Text.Value = text;
  }

  /// <summary>A grid of rows of controls.</summary>
  public class BeSpanGrid : BeControl
  {
    public List<BeControl> Controls { get; } = new List<BeControl>();
    public override string Label => "";
    public override string Present() => string.Join("\n", Controls.OfType<BeTextBox>().Select(control => control.Present()));

    public void AddColumnElementsToNewRow(string height, bool stretch, params (BeControl control, string width)[] elements)
    {
      // a label names the text box that follows it
      for (var i = 0; i < elements.Length; i++)
        if (elements[i].control is BeTextBox box && i > 0 && elements[i - 1].control is BeLabel label) box.Description = label.Text;
      Controls.AddRange(elements.Select(element => element.control));
    }
  }
}

namespace JetBrains.IDE.UI.Extensions
{
  public static class BeControls
  {
    /// <summary>
    /// The columns argument is ignored in this stub, and the grid keeps one flat list of controls,
    /// unlike the real span grid, which lays its elements out by that column specification.
    /// </summary>
    public static BeSpanGrid GetSpanGrid(string columns) => new BeSpanGrid();

    public static BeControl GetBeRadioGroup<T>(this IProperty<T> property, Lifetime lifetime, string description, IList<T> values, Func<T, string> present) =>
      new BeRadioGroup(description, values.Select(value => new KeyValuePair<object, string>(value, present(value))).ToList(), () => property.Value, value => property.Value = (T) value);

    public static BeTextBox GetBeTextBox(this IProperty<string> property, Lifetime lifetime) => new BeTextBox(property);

    public static BeTextBox WithValidationRule(this BeTextBox textBox, Lifetime lifetime, Func<string, string> validate, IconModel errorIcon)
    {
      textBox.Validation = validate;
      textBox.ErrorIcon = errorIcon;
      return textBox;
    }

    public static BeControl WithDescription(this BeControl control, string description, Lifetime lifetime)
    {
      control.Description = description;
      return control;
    }

    public static BeLabel GetBeLabelWithShortCut(this string text, Lifetime lifetime) => new BeLabel(text);
  }
}

namespace JetBrains.IDE.UI.Options
{
  /// <summary>The settings that the options dialog edits: the application-wide layer.</summary>
  public class OptionsSettingsSmartContext
  {
    private readonly IContextBoundSettingsStoreLive myStore;

    public OptionsSettingsSmartContext(Lifetime lifetime, ISettingsStore settingsStore)
    {
      myStore = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
    }

    /// <summary>Keeps the property and the settings entry equal, both ways.</summary>
    public void SetBinding<TKey, TValue>(Lifetime lifetime, Expression<Func<TKey, TValue>> entry, IProperty<TValue> property) =>
      PropertyBinding.CreateBidirectional(lifetime, myStore.GetValueProperty(lifetime, entry), property);
  }

  /// <summary>An options page: its controls, in order, each bound to what it edits.</summary>
  public class BeSimpleOptionsPage
  {
    private readonly Lifetime myLifetime;
    private int myIndent;

    public BeSimpleOptionsPage(Lifetime lifetime, OptionsSettingsSmartContext optionsSettingsSmartContext)
    {
      myLifetime = lifetime;
      OptionsSettingsSmartContext = optionsSettingsSmartContext;
    }

    public OptionsSettingsSmartContext OptionsSettingsSmartContext { get; }
    public List<KeyValuePair<int, BeControl>> Controls { get; } = new List<KeyValuePair<int, BeControl>>();
    public List<string> Keywords { get; } = new List<string>();

    /// <summary>
    /// isCompactRow is ignored in this stub, so every control becomes its own entry at the current
    /// indent, whereas the real page uses the flag to choose the row layout.
    /// </summary>
    public void AddControl(BeControl control, bool isCompactRow) => Controls.Add(new KeyValuePair<int, BeControl>(myIndent, control));

    public void AddKeyword(string keyword) => Keywords.Add(keyword);

    public BeCheckbox AddBoolOption<TKey, TValue>(Expression<Func<TKey, TValue>> entry, string text) => AddBoolOption(entry, new RichText(text));

    public BeCheckbox AddBoolOption<TKey, TValue>(Expression<Func<TKey, TValue>> entry, RichText text)
    {
      var value = new Property<TValue>(myLifetime, "BeSimpleOptionsPage.BoolOption");
      OptionsSettingsSmartContext.SetBinding(myLifetime, entry, value);
      var checkbox = new BeCheckbox(text.ToString(), () => (bool) (object) value.Value, isChecked => value.Value = (TValue) (object) isChecked);
      AddControl(checkbox, false);
      return checkbox;
    }

    public void AddHeader(string text) => AddControl(new BeLabel("== " + text + " =="), false);

    public void AddText(string text) => AddControl(new BeLabel(text), false);

    public IDisposable Indent()
    {
      myIndent++;
      return new Unindent(() => myIndent--);
    }

    private class Unindent : IDisposable
    {
      private readonly Action myAction;
      public Unindent(Action action) { myAction = action; }
      public void Dispose() => myAction();
    }
  }
}
