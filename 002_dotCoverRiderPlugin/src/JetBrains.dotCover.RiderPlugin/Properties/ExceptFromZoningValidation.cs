/*
 * Build step that reports this assembly's package as having invalid zoning, given every assembly
 * in the build.
 */
using System.Reflection;
using JetBrains.Application.Build.Validation;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;

namespace JetBrains.dotCover.RiderPlugin.Properties
{
  public class ExceptFromZoningValidation
  {
    [BuildStep]
    public static ZonesValidationResult.PackageZoningInvalid MyZoningIsInvalid(AllAssembliesOnEverything p)
    {
      // The package is located from the currently executing assembly.
      return
        ZonesValidationResult.PackageZoningInvalid
          .CreateForPackageOfAssembly(Assembly.GetExecutingAssembly(), p);
    }
  }
}
