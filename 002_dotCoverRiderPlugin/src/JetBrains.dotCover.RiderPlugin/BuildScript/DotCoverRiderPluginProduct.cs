/*
 * Build step that yields packaging metadata for this plugin subplatform. When the assemblies on
 * sources do not include the subplatform, it yields an empty array. Otherwise it yields exactly
 * one component carrying the product names, URL, company and version values from the static fields
 * below and the global defines.
 */
using System;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Application.BuildScript.PackageSpecification;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Application.Build.Validation;
using JetBrains.Application.BuildScript;
using JetBrains.Build;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.BuildScript
{
  public class DotCoverRiderPluginProduct
  {
    [BuildStep]
    public static SubplatformComponentForPackagingFast[] ProductMetaDependency(AllAssembliesOnSources allassSrc)
    {
      // An absent subplatform yields no metadata rather than a component for it.
      if (!allassSrc.Has(ThisSubplatformName))
        return EmptyArray.GetInstance<SubplatformComponentForPackagingFast>();

      // BuildDate is taken in UTC at the moment the step runs, and the same URL fills both the
      // product URL and the evaluation URL.
      return new[]
      {
        new SubplatformComponentForPackagingFast(ThisSubplatformName, new JetPackageMetadata
        {
          ProductInfo = new ProductInfo
          {
            SubscriptionCheckDate = UltimateLicensingConstants.ProductBuiltDateUsedForSubscriptionCheck,
            ProductPresentableName = ProductPresentableName,
            ProductTechnicalName = ProductTechnicalName,
            ProductDetails = ProductDetails,
            BuildDate = DateTime.UtcNow,
            ProductUrl = ProductUrl,
            ProductUrlEvaluate = ProductUrl,
            CompanyName = "Example Vendor",
            CompanyNameLegal = "Example Vendor s.r.o.",
            Version = GlobalDefines.SemanticVersion,
            VersionMarketingString = GlobalDefines.FullMarketingVersionString
          }
        })
      };
    }
    
    public static readonly string ProductDetails = "DotCover integration into Rider";
    public static readonly string ProductTechnicalName = "DotCoverRider";
    public static readonly string ProductPresentableName = "DotCover for Rider";
    public static readonly string ProductUrl = "http://vendor.example/coverage";
    /// <summary>
    /// Two-segment relative path that names this subplatform for both the guard and the packaged
    /// component.
    /// </summary>
    public static SubplatformName ThisSubplatformName = new SubplatformName((RelativePath)"dotCover" / "RiderPlugin");
  }
}
