/*
 * Declares an environment-level settings key with one boolean entry for the document coverage
 * indicator, defaulting to on.
 */
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;

namespace JetBrains.dotCover.Ide.Core.DocumentSummary.Model.Interface
{
  [SettingsKey(typeof(EnvironmentSettings), "Document Coverage Indicator")]
  public class DocumentSummarySettings
  {
    [SettingsEntry(true, "ShowDocumentCoverageIndicator")]
    public readonly bool ShowDocumentCoverageIndicator;
  }
}
