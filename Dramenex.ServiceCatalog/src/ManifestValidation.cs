/*
 * Carries a manifest validation outcome: a validity flag plus path-tagged error messages.
 */
namespace Dramenex.ServiceCatalog;

public sealed record ManifestValidationResult(
    bool IsValid,
    IReadOnlyList<ManifestValidationError> Errors);

public sealed record ManifestValidationError(
    string Path,
    string Message);
