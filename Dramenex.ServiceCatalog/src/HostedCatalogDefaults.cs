using Dramenex.ServiceCatalog;
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Known hosted catalog endpoint.
/// </summary>
public static class HostedCatalogDefaults
{
    /// <summary>Production hosted catalog URL.</summary>
    public const string CatalogUrl = "https://api.extension-catalog.example/v1/extensions/catalog";
    /// <summary>Stable local source id for the public hosted catalog.</summary>
    public const string SourceId = "dramenex-public-catalog";
}
