/*
 * Request and result records for applying a disposition to one owner's package data, where the
 * result reports acceptance, a code, a message and optional shared-artifact removal.
 */
namespace Dramenex.ServiceCatalog;

public sealed record NativeDependencyScopedDataDispositionRequest(
    string AccountId,
    string ApplicationId,
    string OwnerId,
    string PackageId,
    string Disposition);

public sealed record NativeDependencyScopedDataDispositionResult(
    bool Accepted,
    string Disposition,
    string Code,
    string Message,
    bool SharedArtifactRemovalAllowed = false);
