using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Prepares execution sources for native work on this machine, handed to the loopback API. A
/// prepare request is authorized by the server (the fetch authority for the pinned commit), the
/// commit is materialized under the declared workspace root the route checked, the requested
/// toolchain is proven from the measured inventory and the target's isolation policy, and the
/// receipt is recorded with the server as verified evidence before the accepted response goes back.
/// </summary>
public sealed class ExecutionNativeSourcePreparationHost
{
    private readonly IExecutionMeasuredToolchainInventory _inventory;

    public ExecutionNativeSourcePreparationHost(ExecutionNativeSourcePreparationHttpClient client, IExecutionMeasuredToolchainInventory inventory)
    {
        Client = client;
        _inventory = inventory;
    }

    internal ExecutionNativeSourcePreparationHttpClient Client { get; }

    public async Task<ExecutionNativeSourcePreparationResponse> PrepareAsync(
        ExecutionNativeSourcePreparationRequest request,
        string workspaceRoot,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var scope = request.Scope;
        if (request.Mode != ExecutionNativeSourcePreparationProtocol.PrepareMode) return Denied(request, "validation_failed");

        ExecutionNativeSourcePreparationAuthorization authorization;
        try { authorization = await Client.AuthorizeAsync(request, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (exception is HttpRequestException or ExecutionNativeMachineTransportException or ExecutionNativeSourcePreparationProtocolException)
        {
            return Denied(request, "authority_denied");
        }

        ExecutionNativeSourcePreparationToolchainProof? toolchain;
        try
        {
            var measurements = await _inventory.MeasureAsync(cancellationToken).ConfigureAwait(false);
            var policy = await Client.ResolveTargetPolicyAsync(new DurableNativeExecutionTargetScope(scope.AccountId, scope.MachineId, scope.TargetId), cancellationToken).ConfigureAwait(false);
            toolchain = policy is null ? null : CreateToolchainProof(scope, measurements, policy);
        }
        catch (Exception exception) when (exception is HttpRequestException or ExecutionNativeMachineTransportException or ExecutionNativeMachineProtocolException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            toolchain = null;
        }
        if (toolchain is null) return Denied(request, "toolchain_unavailable");

        var access = new ExecutionSourceRepositoryAccess(
            scope.RepositoryId,
            authorization.CanonicalRepositoryUrl,
            authorization.GitTransportUrl,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                // The gateway's authorization rides as a Git extra header, never in the transport URL.
                ["GIT_CONFIG_COUNT"] = "1",
                ["GIT_CONFIG_KEY_0"] = "http.extraHeader",
                ["GIT_CONFIG_VALUE_0"] = "Authorization: " + authorization.HttpAuthorization
            });
        var materializer = new ExecutionSourceWorkspaceMaterializer(workspaceRoot, new AuthorizedSourceAccess(access));
        ExecutionSourceWorkspaceMaterialization materialization;
        ExecutionNativeSourcePreparationResponse response;
        try { (materialization, response) = await MaterializeAsync(request, materializer, authorization.CanonicalRepositoryUrl, toolchain, cancellationToken).ConfigureAwait(false); }
        catch (ExecutionSourceWorkspaceException)
        {
            return Denied(request, "materialization_failed");
        }
        catch (ExecutionNativeSourcePreparationProtocolException)
        {
            return Denied(request, "validation_failed");
        }
        try
        {
            await Client.RecordEvidenceAsync(CreateEvidenceRefresh(response.Receipt), cancellationToken).ConfigureAwait(false);
            return response;
        }
        catch (Exception exception) when (exception is HttpRequestException or ExecutionNativeMachineTransportException or ExecutionNativeSourcePreparationProtocolException)
        {
            await materializer.CleanupAsync(materialization, CancellationToken.None).ConfigureAwait(false);
            return Denied(request, "validation_failed");
        }
    }

    /// <summary>
    /// Checks the scope's pinned commit out under the materializer's workspace root and answers the
    /// request with the accepted receipt for it (the source root is the checked-out tree, inside its
    /// private owner directory).
    /// </summary>
    internal static async Task<(ExecutionSourceWorkspaceMaterialization Materialization, ExecutionNativeSourcePreparationResponse Response)> MaterializeAsync(
        ExecutionNativeSourcePreparationRequest request,
        ExecutionSourceWorkspaceMaterializer materializer,
        string canonicalRepositoryUrl,
        ExecutionNativeSourcePreparationToolchainProof toolchain,
        CancellationToken cancellationToken)
    {
        var scope = request.Scope;
        var materialization = await materializer.MaterializeAsync(new ExecutionSourceWorkspaceRequest
        {
            ContractVersion = ExecutionSourcePolicy.ContractVersion,
            AccountId = scope.AccountId,
            WorkId = scope.AttemptId,
            AttemptId = scope.AttemptId,
            WorkspaceId = scope.WorkspaceId,
            RepositoryId = scope.RepositoryId,
            RepositoryUrl = canonicalRepositoryUrl,
            CommitSha = scope.CommitSha,
            CredentialHandle = null,
            // The materializer fetches neither submodules nor LFS objects.
            SubmodulePolicy = "deny",
            LfsPolicy = "deny"
        }, cancellationToken).ConfigureAwait(false);
        var closure = materialization.Receipt;
        var receipt = new ExecutionNativeSourcePreparationReceipt(
            scope,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            canonicalRepositoryUrl,
            materialization.OwnerRoot,
            materialization.WorkspacePath,
            closure.TreeSha,
            materialization.PinnedTreeDigest,
            closure.SourceClosureDigest,
            // The materialization digest covers where the pinned tree was laid out and what it holds.
            ExecutionMeasuredToolchainInventory.Digest(string.Join('\n', materialization.OwnerRoot, materialization.WorkspacePath, closure.TreeSha, closure.SourceClosureDigest)),
            toolchain);
        try
        {
            var response = ExecutionNativeSourcePreparationProtocol.RequireResponse(
                new ExecutionNativeSourcePreparationResponse(
                    true, null!, request.Nonce, ExecutionNativeSourcePreparationProtocol.ComputeRequestDigest(request), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), receipt),
                request,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return (materialization, response);
        }
        catch
        {
            await materializer.CleanupAsync(materialization, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>The verify-mode pair the server checks before it records the receipt as current evidence.</summary>
    internal static ExecutionNativeSourcePreparationEvidenceRefresh CreateEvidenceRefresh(ExecutionNativeSourcePreparationReceipt receipt)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var verify = new ExecutionNativeSourcePreparationRequest
        {
            ContractVersion = ExecutionNativeSourcePreparationProtocol.ContractVersion,
            Mode = ExecutionNativeSourcePreparationProtocol.VerifyMode,
            Nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            IssuedAtUnixMilliseconds = receipt.PreparedAtUnixMilliseconds,
            ExpiresAtUnixMilliseconds = receipt.PreparedAtUnixMilliseconds + ExecutionNativeSourcePreparationProtocol.MaximumTtlMilliseconds,
            Scope = receipt.Scope,
            ReceiptDigest = ExecutionNativeSourcePreparationProtocol.ComputeReceiptDigest(receipt)
        };
        return new ExecutionNativeSourcePreparationEvidenceRefresh(
            verify,
            new ExecutionNativeSourcePreparationResponse(
                true, null!, verify.Nonce, ExecutionNativeSourcePreparationProtocol.ComputeRequestDigest(verify), now, receipt));
    }

    /// <summary>
    /// The scope's toolchain as measured here (its observed version and content matching the
    /// manifest), under the target's isolation policy; null when it was not measured or the policy
    /// names another isolation profile.
    /// </summary>
    internal static ExecutionNativeSourcePreparationToolchainProof? CreateToolchainProof(
        ExecutionNativeSourcePreparationScope scope,
        IReadOnlyList<ExecutionMeasuredToolchainMeasurement> measurements,
        ExecutionNativeMachineTargetPolicy policy)
    {
        var measured = measurements.FirstOrDefault(m => m.Id == scope.ToolchainId
            && m.Version == scope.ToolchainVersion
            && m.LogicalExecutable == scope.LogicalExecutable
            && m.ObservedVersion == scope.ToolchainVersion
            && !string.IsNullOrEmpty(m.ExpectedContentDigest)
            && m.ExpectedContentDigest == m.ContentDigest);
        var executable = measured?.Files.FirstOrDefault(file =>
            string.Equals(Path.GetFullPath(Path.Combine(measured.ToolchainRoot, file.RelativePath)), measured.ExecutablePath, StringComparison.Ordinal));
        if (measured is null || executable is null || policy.IsolationProfile != scope.TargetIsolationProfile) return null;
        return new ExecutionNativeSourcePreparationToolchainProof(
            measured.Id,
            measured.Version,
            measured.LogicalExecutable,
            scope.TargetOperatingSystem,
            RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            measured.ExecutablePath,
            measured.ToolchainRoot,
            measured.ObservedVersion,
            measured.ExpectedContentDigest,
            measured.ContentDigest,
            measured.VersionProbeDigest,
            executable.Digest,
            // The same inventory digest the worker report publishes as the machine's toolchain digest.
            ExecutionMeasuredToolchainInventory.Digest(string.Join('\n', measurements.Select(m => m.Id + "\t" + m.ContentDigest).Order(StringComparer.Ordinal))),
            [ExecutionNativeSourcePreparationProtocol.ProcessCapability])
        {
            ContainerImageDigest = policy.ContainerImageDigest,
            IsolationProfile = policy.IsolationProfile,
            IsolationCapabilityDigest = policy.IsolationCapabilityDigest,
            ContainerRuntimeId = policy.ContainerRuntimeId
        };
    }

    private static ExecutionNativeSourcePreparationResponse Denied(ExecutionNativeSourcePreparationRequest request, string code) => new(
        false, code, request.Nonce, ExecutionNativeSourcePreparationProtocol.ComputeRequestDigest(request), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null!);

    /// <summary>The fetch authority the server authorized for this one preparation.</summary>
    private sealed class AuthorizedSourceAccess(ExecutionSourceRepositoryAccess access) : IExecutionSourceRepositoryAccessResolver
    {
        public Task<ExecutionSourceRepositoryAccess> ResolveAsync(ExecutionSourceWorkspaceRequest request, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(access);
        }
    }
}
