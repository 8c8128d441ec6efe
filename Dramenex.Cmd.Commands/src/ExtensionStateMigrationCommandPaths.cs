/*
 * Groups the paths a state-migration command uses, with an optional string callback.
 */
namespace Dramenex.Cmd.Commands;

internal sealed record ExtensionStateMigrationCommandPaths(
    string HomeRoot,
    string RecoveryKeyPath,
    string MigrationWorkspaceRoot,
    Action<string>? AfterCellDatabaseExport = null);
