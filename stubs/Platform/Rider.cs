// Stand-in for the Rider host around the plug-in: its zones and zone activators, build-script steps, icons, the unit-test
// coverage availability checker, and the Rider back end's services that the plug-in reaches.
using System;
using System.IO;
using System.Reflection;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.Application.Environment
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ZoneActivatorAttribute : Attribute { }

  public interface IActivate<TZone> where TZone : IZone
  {
    bool ActivatorEnabled();
  }
}

namespace JetBrains.Application.Environment.NativeFacades.Interface
{
  public class NativeFacadesNamespace { }
}

namespace JetBrains.ReSharper.Host.Features
{
  public interface IReSharperHostFeatureEnvironmentZone : IZone { }
}

namespace JetBrains.Build
{
  /// <summary>Marks a method that the product's build runs as a step.</summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class BuildStepAttribute : Attribute { }
}

namespace JetBrains.Application.BuildScript
{
  public class SubplatformName
  {
    public SubplatformName(RelativePath path) { Path = path; }
    public RelativePath Path { get; }
    public override bool Equals(object obj) => obj is SubplatformName other && other.Path.Path == Path.Path;
    public override int GetHashCode() => Path.Path.GetHashCode();
    public override string ToString() => Path.Path;
  }

  public static class GlobalDefines
  {
    private static readonly Version ourVersion = typeof(GlobalDefines).Assembly.GetName().Version;
    public static readonly string SemanticVersion = ourVersion.ToString(3);
    public static readonly string FullMarketingVersionString = ourVersion.Major + "." + ourVersion.Minor;
  }

  public static class UltimateLicensingConstants
  {
    /// <summary>When the product was built: its assembly's write time.</summary>
    public static readonly DateTime ProductBuiltDateUsedForSubscriptionCheck = File.GetLastWriteTimeUtc(typeof(UltimateLicensingConstants).Assembly.Location).Date;
  }
}

namespace JetBrains.Application.BuildScript.Compile
{
  /// <summary>The subplatforms whose assemblies the build has on sources.</summary>
  public class AllAssembliesOnSources
  {
    private readonly SubplatformName[] mySubplatforms;
    public AllAssembliesOnSources(params SubplatformName[] subplatforms) { mySubplatforms = subplatforms; }
    public bool Has(SubplatformName name) => Array.IndexOf(mySubplatforms, name) >= 0;
  }
}

namespace JetBrains.Application.BuildScript.PackageSpecification
{
  public class ProductInfo
  {
    public DateTime SubscriptionCheckDate { get; set; }
    public string ProductPresentableName { get; set; }
    public string ProductTechnicalName { get; set; }
    public string ProductDetails { get; set; }
    public DateTime BuildDate { get; set; }
    public string ProductUrl { get; set; }
    public string ProductUrlEvaluate { get; set; }
    public string CompanyName { get; set; }
    public string CompanyNameLegal { get; set; }
    public string Version { get; set; }
    public string VersionMarketingString { get; set; }
  }

  public class JetPackageMetadata
  {
    public ProductInfo ProductInfo { get; set; }
  }

  public class SubplatformComponentForPackagingFast
  {
    public SubplatformComponentForPackagingFast(SubplatformName name, JetPackageMetadata metadata)
    {
      Name = name;
      Metadata = metadata;
    }

    public SubplatformName Name { get; }
    public JetPackageMetadata Metadata { get; }
  }
}

namespace JetBrains.Application.BuildScript.Solution
{
  /// <summary>Every assembly the build knows, by the package it ships in.</summary>
  public class AllAssembliesOnEverything
  {
    public AllAssembliesOnEverything(params Assembly[] assemblies) { Assemblies = assemblies; }
    public Assembly[] Assemblies { get; }
  }
}

namespace JetBrains.Application.Build.Validation
{
  public static class ZonesValidationResult
  {
    /// <summary>Tells the zoning validation to skip the package of an assembly.</summary>
    public class PackageZoningInvalid
    {
      private PackageZoningInvalid(Assembly assembly) { Assembly = assembly; }
      public Assembly Assembly { get; }

      public static PackageZoningInvalid CreateForPackageOfAssembly(Assembly assembly, BuildScript.Solution.AllAssembliesOnEverything all) =>
        Array.IndexOf(all.Assemblies, assembly) >= 0 ? new PackageZoningInvalid(assembly) : throw new ArgumentException(assembly.GetName().Name + " is in no package");
    }
  }
}

namespace JetBrains.ReSharper.Host.Product
{
  public class ReSharperHostBundledProductArtifact
  {
    public ReSharperHostBundledProductArtifact(string productTechnicalName) { ProductTechnicalName = productTechnicalName; }
    public string ProductTechnicalName { get; }
  }
}

namespace JetBrains.Rider.Model
{
  /// <summary>An icon as the front end is sent it.</summary>
  public class IconModel
  {
    public IconModel(string name) { Name = name; }
    public string Name { get; }
    public override string ToString() => Name;
  }
}

namespace JetBrains.ReSharper.Host.Features.Icons
{
  /// <summary>Turns the back end's icons into the front end's.</summary>
  [ShellComponent]
  public class IconHost
  {
    public Rider.Model.IconModel Transform(IconId icon) => icon == null ? null : new Rider.Model.IconModel(icon.Name);
  }
}

namespace JetBrains.ReSharper.Host.Features.UnitTesting
{
  public interface IRiderUnitTestCoverageAvailabilityChecker
  {
    HostProviderAvailability GetAvailability(IUnitTestElement element);
  }

  /// <summary>Rider doesn't offer Cover for a test whose framework doesn't support it.</summary>
  [ShellComponent]
  public class RiderUnitTestCoverageAvailabilityChecker : IRiderUnitTestCoverageAvailabilityChecker
  {
    public HostProviderAvailability GetAvailability(IUnitTestElement element) => HostProviderAvailability.NotAvailable;
  }
}

namespace JetBrains.ReSharper.Host.Features.Services
{
  public class HostServicesNamespace { }
}

namespace JetBrains.ProjectModel.Resources
{
  public static class ProjectModelThemedIcons
  {
    public sealed class SolutionFolder { public static readonly IconId Id = new IconId("SolutionFolder"); }
    public sealed class Assembly { public static readonly IconId Id = new IconId("Assembly"); }
    public sealed class Project { public static readonly IconId Id = new IconId("Project"); }
  }
}

namespace JetBrains.ReSharper.Psi.Resources
{
  public static class PsiSymbolsThemedIcons
  {
    public sealed class Namespace { public static readonly IconId Id = new IconId("Namespace"); }
    public sealed class Class { public static readonly IconId Id = new IconId("Class"); }
    public sealed class Method { public static readonly IconId Id = new IconId("Method"); }
    public sealed class Property { public static readonly IconId Id = new IconId("Property"); }
    public sealed class Event { public static readonly IconId Id = new IconId("Event"); }
    public sealed class Constructor { public static readonly IconId Id = new IconId("Constructor"); }
    public sealed class AnonymousMethod { public static readonly IconId Id = new IconId("AnonymousMethod"); }
    public sealed class ExtensionMethod { public static readonly IconId Id = new IconId("ExtensionMethod"); }
    public sealed class ModifiersPrivate { public static readonly IconId Id = new IconId("ModifiersPrivate"); }
    public sealed class ModifiersProtected { public static readonly IconId Id = new IconId("ModifiersProtected"); }
    public sealed class ModifiersInternal { public static readonly IconId Id = new IconId("ModifiersInternal"); }
    public sealed class ModifiersProtectedInternal { public static readonly IconId Id = new IconId("ModifiersProtectedInternal"); }
    public sealed class ModifiersStatic { public static readonly IconId Id = new IconId("ModifiersStatic"); }
  }
}
