/*
 * Immutable record of four strings describing one cached compiled component.
 */
namespace Dramenex.ServiceCatalog;

/// <summary>
/// Positional record, so entries with identical strings compare equal.
/// </summary>
public sealed record ExtensionCompileCacheComponent(
    string ComponentId,
    string ArtifactPath,
    string Digest,
    string World);
