/*
 * Resolver contract that maps a workspace request to repository access, plus a probe measuring an
 * executable's version from arguments, toolchain directories and working directory.
 */
using Dramenex.Contracts;

namespace Dramenex.Daemon.Sessions.Isolation;

public interface IExecutionSourceRepositoryAccessResolver
{
    Task<ExecutionSourceRepositoryAccess> ResolveAsync(
        ExecutionSourceWorkspaceRequest request,
        CancellationToken cancellationToken = default);
}

internal interface IExecutionToolchainVersionProbe
{
    Task<ExecutionToolchainVersionMeasurement> MeasureVersionAsync(
        string executable,
        IReadOnlyList<string> arguments,
        IReadOnlyList<string> toolchainDirectories,
        string workingDirectory,
        CancellationToken cancellationToken);
}
