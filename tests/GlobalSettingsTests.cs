/*
 * Checks how stored global settings reach components through a TestShell. The areas covered are
 * coverage and attribute filters kept as XML setting strings, the one-time application of default
 * attribute filters, the predefined filter type, proxy settings and activity tracking. A command
 * of the form call Interface.Method args returns the formatted result, with out parameters printed
 * after the return value. A restart reloads the components from the stored settings, so the tests
 * use it to check persistence.
 */
using System;
using System.Threading.Tasks;
using JetBrains.dotCover.Interactive.Core;
using Xunit;

namespace Tests
{
  public class GlobalSettingsTests
  {
    /// <summary>
    /// Prefix for the coverage filter lookup; each use appends the scope name.
    /// </summary>
    private const string Coverage = "call IFilterSettingsManager.TryGetCoverageFiltersForScope ";
    private const string Attributes = "call IFilterSettingsManager.TryGetAttributeFiltersForScope Global";
    private const string ExcludeFromCoverage = "System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute";
    private const string GeneratedCode = "System.CodeDom.Compiler.GeneratedCodeAttribute";

    [Fact]
    public void GlobalFiltersAreKeptAsXmlAndSurviveRestart()
    {
      using (var shell = new TestShell())
      {
        // The @ form takes the setting's value from the named file rather than from the literal
        // text.
        shell.Run("settings set GlobalFilterSettingsManagerSettings.CoverageFilterXml @filters.xml");
        shell.Run("restart");
        var filters = shell.Run(Coverage + "Global");
        Assert.StartsWith("True", filters);
        Assert.Contains("{ModuleMask=Sample.Calculator, ModuleVersionMask=*, ClassMask=*, FunctionMask=*, IsEnabled=True}", filters);
        Assert.Contains("FunctionMask=Divide, IsEnabled=False", filters);
        // Only the global scope has stored filters, so the Solution lookup returns False.
        Assert.StartsWith("False", shell.Run(Coverage + "Solution"));

        // Malformed XML makes the lookup return False with a null set instead of throwing.
        shell.Run("settings set GlobalFilterSettingsManagerSettings.CoverageFilterXml <data><broken>");
        Assert.Equal("False\nfilters = null", shell.Run(Coverage + "Global"));
      }
    }

    [Fact]
    public void DefaultAttributeFiltersAreAppliedOnce()
    {
      using (var shell = new TestShell())
      {
        var filters = shell.Run(Attributes);
        Assert.Contains(ExcludeFromCoverage, filters);
        Assert.Contains(GeneratedCode, filters);
        // The applied-defaults setting records, joined by semicolons, the default attribute
        // filters already applied.
        Assert.EndsWith(ExcludeFromCoverage + ";" + GeneratedCode, shell.Run("settings get GlobalFilterSettingsManagerSettings.AppliedDefaultAttributeFilterString"));

        // After restarting with a user list that lacks ExcludeFromCodeCoverage, that default is
        // not added back.
        shell.Run("settings set GlobalFilterSettingsManagerSettings.AttributeFilterXml @attributes.xml");
        shell.Run("restart");
        Assert.DoesNotContain(ExcludeFromCoverage, shell.Run(Attributes));
      }
    }

    [Fact]
    public void DefaultFilterThatTheUserHadIsNotAppliedAgainOnceRemoved()
    {
      using (var shell = new TestShell())
      {
        // The user's list already holds one default, but the applied record is reset, so on
        // restart the missing default GeneratedCode is added.
        shell.Write("mine.xml", "<data><AttributeFilter ClassMask=\"" + ExcludeFromCoverage + "\" IsEnabled=\"True\" /></data>");
        shell.Run("settings set GlobalFilterSettingsManagerSettings.AttributeFilterXml @mine.xml");
        shell.Run("settings set GlobalFilterSettingsManagerSettings.AppliedDefaultAttributeFilterString none");
        shell.Run("restart");
        Assert.Contains(GeneratedCode, shell.Run(Attributes));

        // Now the defaults are recorded as applied, so replacing the list without one of them
        // keeps it removed after the restart.
        shell.Run("settings set GlobalFilterSettingsManagerSettings.AttributeFilterXml @attributes.xml");
        shell.Run("restart");
        Assert.DoesNotContain(ExcludeFromCoverage, shell.Run(Attributes));
      }
    }

    [Fact]
    public void EffectiveGlobalFiltersFollowThePredefinedType()
    {
      using (var shell = new TestShell())
      {
        // With the default predefined type, the user's include comes first and predefined
        // excludes, such as mscorlib and the compiler-generated attribute, are added.
        shell.Run("settings set GlobalFilterSettingsManagerSettings.CoverageFilterXml @filters.xml");
        var filters = shell.Run("call IGlobalFiltersProvider.GetCoverageFilters");
        Assert.StartsWith("{IncludeFilters=[{ModuleMask=Sample.Calculator,", filters);
        Assert.Contains("ModuleMask=mscorlib", filters);
        Assert.Contains("System.Runtime.CompilerServices.CompilerGeneratedAttribute", shell.Run("call IGlobalFiltersProvider.GetAttributeFilters"));

        // Setting the predefined type to None drops those additions from both the coverage filters
        // and the attribute filters.
        shell.Run("settings set GeneralSettingsKey.PredefinedFiltersType None");
        Assert.DoesNotContain("mscorlib", shell.Run("call IGlobalFiltersProvider.GetCoverageFilters"));
        Assert.DoesNotContain("CompilerGeneratedAttribute", shell.Run("call IGlobalFiltersProvider.GetAttributeFilters"));
      }
    }

    [Fact]
    public void WebProxySettingsReachTheEngineOnlyWhenCustom()
    {
      using (var shell = new TestShell())
      {
        shell.Run("settings set WebProxySettings.Hostname proxy.local");
        shell.Run("settings set WebProxySettings.Port 3128");
        shell.Run("settings set WebProxySettings.Username tester");
        shell.Run("settings set WebProxySettings.Password secret");
        // Until the custom flag is set, the provider reports null and zero values whatever fields
        // are stored.
        Assert.Equal("{Hostname=null, Port=0, Username=null, Password=null}", shell.Run("call ICustomWebProxySettingsProvider.GetSettings"));

        shell.Run("settings set WebProxySettings.IsCustomProxy true");
        Assert.Equal("{Hostname=proxy.local, Port=3128, Username=tester, Password=secret}", shell.Run("call ICustomWebProxySettingsProvider.GetSettings"));
      }
    }

    [Fact]
    public void ActivityIsTrackedOnlyWhileTheUserAllowsIt()
    {
      using (var shell = new TestShell())
      {
        // This action happens before tracking is allowed, so it must not reach the log.
        shell.Run("call IActivityTracker.TrackAction CoverTests Before");
        shell.Run("settings set FeedbackSettings.SendActivityLogs true");
        shell.Run("call IActivityTracker.TrackAction CoverTests During");
        shell.Run("call IActivityTracker.TrackStringParameterValue Mode Solution");
        shell.Run("settings set FeedbackSettings.SendActivityLogs false");
        shell.Run("settings set FeedbackSettings.SendActivityLogs true");
        shell.Run("call IActivityTracker.TrackAction CoverTests After");

        var log = shell.Log;
        Assert.DoesNotContain("Before", log);
        Assert.Contains("[analytics] TrackViewShown Action/CoverTests (During)", log);
        Assert.Contains("[analytics] TrackStringValue Parameters/Mode = Solution", log);
        Assert.Contains("[analytics] TrackViewShown Action/CoverTests (After)", log);
        // Equal first and last indices mean the environment was reported exactly once, even though
        // the setting was switched off and on again.
        Assert.Equal(log.IndexOf("TrackEnvironment", StringComparison.Ordinal), log.LastIndexOf("TrackEnvironment", StringComparison.Ordinal));
      }
    }

    [Fact]
    public void ErrorMessageJoinsAggregatedMessagesAndSkipsCancellations()
    {
      // Nested aggregates are flattened in order and cancellation exceptions contribute nothing.
      // The remaining messages are joined with a period and a space.
      var exception = new AggregateException(new InvalidOperationException("Disk full"),
        new AggregateException(new TaskCanceledException(), new OperationCanceledException(), new Exception("Host lost")));
      Assert.Equal("Disk full. Host lost", ErrorsProcessingHelper.GetErrorMessageByException(exception));
      Assert.Equal("Plain", ErrorsProcessingHelper.GetErrorMessageByException(new Exception("Plain")));
    }
  }
}
