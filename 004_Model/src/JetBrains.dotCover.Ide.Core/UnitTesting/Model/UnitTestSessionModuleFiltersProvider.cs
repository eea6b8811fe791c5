/*
 * Supplies default coverage exclude filters so that the test runner and dotCover client controller
 * assemblies are not themselves covered. Masks are gathered into a dictionary keyed by assembly
 * version string. Each mask then becomes an exclude filter with its key as the version and
 * wildcards for the two remaining fields.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.dotCover.Core.Filtering.Model.Interface.ExtensionPoints;
using JetBrains.dotCover.UnitTesting.ClientController;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  [DefaultCoverageFiltersProvider]
  internal class UnitTestSessionModuleFiltersProvider : IDefaultCoverageFiltersProvider
  {
    public IEnumerable<CoverageFilter> GetExcludeFilters()
    {
      var dictionary = new Dictionary<string, ICollection<string>>();
      AddTaskRunnerAssemblyMasks(dictionary);
      AddClientControllerAssemblyMasks(dictionary);

      var result = new List<CoverageFilter>();
      foreach (var pair in dictionary)
      {
        // The key "*" matches any version, which is how the UnitTestRunner mask applies regardless
        // of build.
        var version = pair.Key;
        var assemblyMasks = pair.Value;
        result.AddRange(
          assemblyMasks.Select(assemblyMask => 
            new CoverageFilter(assemblyMask, version, "*", "*", isExcludeFilter: true)));
      }
      return result;
    }

    private static void AddTaskRunnerAssemblyMasks(IDictionary<string, ICollection<string>> dictionary)
    {
      var trAgentVersion = typeof (ITaskRunnerClientController).Assembly.GetName().Version.ToString();
      // GetOrCreateValue shares one list per key: if the task runner and client controller
      // assemblies report the same version, all four of their masks land under that key, and the
      // result still holds five filters.
      var versionsToRules = dictionary.GetOrCreateValue(trAgentVersion, () => new List<string>());
      versionsToRules.Add(@"JetBrains.ReSharper.TaskRunner*");

      var maskToRules = dictionary.GetOrCreateValue(@"*", () => new List<string>());
      maskToRules.Add(@"JetBrains.ReSharper.UnitTestRunner*");
    }

    private static void AddClientControllerAssemblyMasks(IDictionary<string, ICollection<string>> dictionary)
    {
      var clientControllerAssemblyVersion = typeof (CoverageTaskRunnerClientController).Assembly.GetName().Version.ToString();

      var coverageAssemblyToRule = dictionary.GetOrCreateValue(clientControllerAssemblyVersion, ()=> new List<string>());
      coverageAssemblyToRule.Add(@"JetBrains.dotCover.UnitTesting.ClientController");
      coverageAssemblyToRule.Add(@"JetBrains.Common.UnitTesting.ClientController");
      coverageAssemblyToRule.Add(@"JetBrains.Profiler.Windows.Api");
    }
  }
}
