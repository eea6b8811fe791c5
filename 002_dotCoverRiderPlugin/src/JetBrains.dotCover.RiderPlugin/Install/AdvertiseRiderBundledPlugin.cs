using JetBrains.Build;
using JetBrains.dotCover.RiderPlugin.BuildScript;
using JetBrains.ReSharper.Host.Product;

namespace JetBrains.dotCover.RiderPlugin.Install
{
  public static class AdvertiseRiderBundledPlugin
  {
    /// <summary>
    /// Build step declaring the product, by its technical name, as bundled with the host.
    /// </summary>
    [BuildStep]
    public static ReSharperHostBundledProductArtifact ShipDotCoverWithRider() =>
      new ReSharperHostBundledProductArtifact(DotCoverRiderPluginProduct.ProductTechnicalName);
  }
}
