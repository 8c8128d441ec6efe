using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.ExtensionHost;
using Dramenex.ServiceCatalog;

namespace Dramenex.ServiceCatalog;

/// <summary>Materializes enabled catalog sources to local package-index inputs.</summary>
public interface ICatalogSourceMaterializer
{
    /// <summary>Materializes a source into a local package-index.json path.</summary>
    Task<CatalogSourceCheckout> MaterializeAsync(
        CatalogSource source,
        CancellationToken ct = default);
}
