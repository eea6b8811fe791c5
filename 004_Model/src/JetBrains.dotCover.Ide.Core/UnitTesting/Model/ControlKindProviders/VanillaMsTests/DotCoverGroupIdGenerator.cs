/*
 * Builds unit-test group ids for the dotCover MSTest support by wrapping a raw id in a persistent
 * element id that reuses the project, provider and target framework of a test run. CreateFromRun
 * takes those three parts from the first non-null element of the run and fixes them for the
 * generator's lifetime, so every id it produces shares them.
 */
using JetBrains.Common.UnitTesting.ControlKindProviders.ControlKindProviders.VanillaMsTests;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ControlKindProviders.VanillaMsTests
{
  public class DotCoverGroupIdGenerator : IGroupIdGenerator
  {
    private readonly string myProjectId;
    private readonly string myProviderId;
    private readonly string myTargetFrameworkId;

    private DotCoverGroupIdGenerator(string projectId, string providerId, string targetFrameworkId, string defaultGroupId)
    {
      myProjectId = projectId;
      myProviderId = providerId;
      myTargetFrameworkId = targetFrameworkId;
      DefaultGroupId = defaultGroupId;
    }

    public string GenerateGroupId(string id)
    {
      // A null id yields a null group id instead of a persistent id with no name.
      if (id == null)
        return null;

      var elementId = new UnitTestPersistentElementId(
        id,
        myProjectId,
        myTargetFrameworkId,
        myProviderId);
      return elementId.ToString();
    }

    public string DefaultGroupId { get; }

    public static DotCoverGroupIdGenerator CreateFromRun(IUnitTestRun run, string defaultGroupName="Auxiliary")
    {
      var element = run.Elements.FirstNotNull();
      if (element == null)
        return null;

      var projectId = element.Id.ProjectId;
      var providerId = element.Id.ProviderId;
      var frameworkId = element.Id.TargetFrameworkId.UniqueString;

      return new DotCoverGroupIdGenerator(projectId, providerId, frameworkId, defaultGroupName);
    }
  }
}
