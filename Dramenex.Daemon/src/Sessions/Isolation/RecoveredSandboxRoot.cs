/*
 * Readonly value-type record for a recovered sandbox root, compared field by field.
 */
namespace Dramenex.Daemon.Sessions.Isolation;

public readonly record struct RecoveredSandboxRoot(
    string Id,
    string PersistentRoot,
    long CreatedAtMs,
    string OwnerFingerprint);
