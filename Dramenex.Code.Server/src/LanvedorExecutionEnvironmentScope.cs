/*
 * Groups account, machine, session, workspace and environment ids with a server URL and bearer
 * token.
 */
namespace Dramenex.Code.Server;

internal sealed record LanvedorExecutionEnvironmentScope(
    string AccountId,
    string MachineId,
    string SessionId,
    string WorkspaceId,
    string ExecutionEnvironmentId,
    string ServerUrl,
    string BearerToken);
