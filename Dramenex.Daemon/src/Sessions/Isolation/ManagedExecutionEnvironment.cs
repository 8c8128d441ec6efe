/*
 * Immutable positional record describing one managed execution environment; two instances are
 * equal only when all ten string fields match.
 */
namespace Dramenex.Daemon.Sessions.Isolation;

public sealed record ManagedExecutionEnvironment(
    string Id,
    string Kind,
    string Name,
    string Backend,
    string Image,
    string LifecycleState,
    string HealthStatus,
    string OperationTaskId,
    string LocalRoot,
    string WorkspacesRoot);
