/*
 * Adds two helpers to BeSimpleOptionsPage. Each creates a lifetime-scoped Property and binds it,
 * through the page's OptionsSettingsSmartContext, to the settings entry the lambda selects. It
 * then builds a control over that property, places it on the page and registers the description as
 * a page keyword. AddRadioOption shows a radio group over a fixed list of values. AddTextBox shows
 * a text box with an optional validator, either as its own described row or as a label-and-box row
 * in a span grid the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Implementation;
using JetBrains.Application.UI.Icons.CommonThemedIcons;
using JetBrains.DataFlow;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Options;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.ReSharper.Host.Features.Icons;
using JetBrains.Rider.Model.UIAutomation;

// ReSharper disable HeapView.SlowDelegateCreation

namespace JetBrains.dotCover.RiderPlugin.Backend.Options
{
  internal static class BeSimpleOptionsPageExtentions
  {
    /// <summary>
    /// present turns each value into its radio button caption, and values fixes both the choices
    /// and their order.
    /// </summary>
    public static void AddRadioOption<TKeyClass, TEntryMemberType>(this BeSimpleOptionsPage optionsPage,
      Lifetime lifetime, string description,
      Expression<Func<TKeyClass, TEntryMemberType>> lambdaExpression, Func<TEntryMemberType, string> present,
      IList<TEntryMemberType> values)
    {
      var property = new Property<TEntryMemberType>(lifetime, "BeSimpleOptionsPageExtentions.RadioOptionProperty");
      optionsPage.OptionsSettingsSmartContext.SetBinding(lifetime, lambdaExpression, property);

      var radioGroupControl = property.GetBeRadioGroup(lifetime, description, values, present);

      optionsPage.AddControl(radioGroupControl, false);
      optionsPage.AddKeyword(description);
    }
    
    public static void AddTextBox<TKeyClass>(this BeSimpleOptionsPage optionsPage,
      Lifetime lifetime, string description, Expression<Func<TKeyClass, string>> lambdaExpression,
      BeSpanGrid toGrid = null, Func<string, string> validate = null, IconHost iconHost = null)
    {
      var property = new Property<string>(lifetime, "BeSimpleOptionsPageExtentions.TextBoxProperty");
      optionsPage.OptionsSettingsSmartContext.SetBinding(lifetime, lambdaExpression, property);

      var beTextBox = property.GetBeTextBox(lifetime);

      if (validate != null)
      {
        // iconHost is optional, so errorIcon is null when it is not given.
        var errorIcon = iconHost?.Transform(CommonThemedIcons.Error.Id);
        beTextBox = beTextBox.WithValidationRule(lifetime, validate, errorIcon);
      }

      if (toGrid == null)
        optionsPage.AddControl(beTextBox.WithDescription(description, lifetime), false);
      else
      {
        var textLabel = description.GetBeLabelWithShortCut(lifetime);
        // The label is pointed at the text box only when the box has a control id.
        if(beTextBox.ControlId.HasValue())
          textLabel.Target.Value = beTextBox.ControlId.Value;
        toGrid.AddColumnElementsToNewRow("*", true, (textLabel, "auto"), (beTextBox, "*"));
      }

      optionsPage.AddKeyword(description);
    }
  }
}
