/*
 * Immutable record pairing a recovery backup result with snapshot success, readiness status, code,
 * blockers and an optional database provider.
 */
using Dramenex.ServiceCatalog;

namespace Dramenex.Cmd.Commands;

internal sealed record ExtensionStateRecoveryBackupCommandResult(
    bool LocalSnapshotSucceeded,
    bool RecoveryReady,
    string ReadinessStatus,
    string Code,
    IReadOnlyList<string> ReadinessBlockers,
    string? DatabaseProvider,
    ExtensionStateRecoveryBackupResult Backup);
