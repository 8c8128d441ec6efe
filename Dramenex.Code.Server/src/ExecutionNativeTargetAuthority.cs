using Dramenex.Auth;
using Dramenex.Contracts.Execution;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

/// <summary>
/// The server-owned authenticated scope identifies a target but does not implicitly
/// authorize process execution on the target's native host.
/// </summary>
internal sealed record ExecutionNativeHostTargetPolicySnapshot(
				string AccountId,
				string MachineId,
				string TargetId,
				string TargetOperatingSystem,
				string PolicyRevision,
				string ExpectedToolchainDigest,
				long ProcessMemoryLimitBytes,
				IReadOnlyList<string> AllowedCanonicalDirectories,
				IReadOnlyList<string> AllowedEnvironmentNames,
				int ClaimLeaseMilliseconds,
				int HeartbeatIntervalMilliseconds,
				int MaximumOutputBytesPerStream,
				bool AllowsHostProcess,
				string IsolationProfile,
				string IsolationPolicyRevision,
				string ContainerImageDigest,
				string ContainerRuntimeId,
				int? ProcessLimit,
				int? CpuLimitMillicores);

/// <summary>
/// Null from either method means no policy snapshot was resolved for that scope.
/// </summary>
internal interface IExecutionNativeHostTargetPolicyAuthority
{
				Task<ExecutionNativeHostTargetPolicySnapshot?> ResolveAsync(
								ExecutionNativeMachineAuthenticatedScope authenticatedScope,
								CancellationToken cancellationToken);

				/// <summary>
				/// The default returns null, so implementers that do not override this resolve no
				/// registered target.
				/// </summary>
				Task<ExecutionNativeHostTargetPolicySnapshot?> ResolveRegisteredTargetAsync(
								string accountId,
								string machineId,
								string targetId,
								CancellationToken cancellationToken)
				=> Task.FromResult<ExecutionNativeHostTargetPolicySnapshot?>(null);
}

/// <summary>
/// Empty by default. Production activation must explicitly enumerate every native
/// host scope that may execute.
/// </summary>
internal sealed class ExecutionNativeHostPolicyOptions
{
				/// <summary>
				/// Defaults to an empty array, so unconfigured options list no targets and the list
				/// is never null.
				/// </summary>
				public IReadOnlyList<ExecutionNativeHostPolicyEntry> Targets { get; init; } =
								Array.Empty<ExecutionNativeHostPolicyEntry>();
}
