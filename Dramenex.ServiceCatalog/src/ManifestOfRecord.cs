/*
 * Holds a package manifest's identity, digest, contributions element and raw JSON.
 */
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

public sealed record ManifestOfRecord(string Id, string Version, string Digest, JsonElement Contributions, string Json);
