/*
 * Holds a storage entry's id, root path, owner fingerprint and a creation time that may be null.
 */
namespace Dramenex.Code.Server
{
    internal sealed record RecoveredSandboxStorage(
        string Id,
        string PersistentRoot,
        long? CreatedAt,
        string OwnerFingerprint);
}
