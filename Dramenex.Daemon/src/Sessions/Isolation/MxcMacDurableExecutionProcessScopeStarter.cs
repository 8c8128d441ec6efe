/*
 * Runs native execution process scopes on a macOS host, in two ways. Start goes ahead only if
 * IsAvailable returns true for the memory limit. It then checks the platform and the memory limit,
 * copies the environment, launches a NativeMacBoundedStdioProcess and wraps it in
 * MacOwnedProcessScope. StartIsolated checks its arguments and the host, then always throws
 * PlatformNotSupportedException. As shown, IsAvailable returns false for every limit, so Start
 * stops at its first availability check.
 */
using Dramenex.NativeProcessIsolation;

namespace Dramenex.Daemon.Sessions.Isolation;

internal sealed class MxcMacDurableExecutionProcessScopeStarter : IDurableNativeExecutionOwnedProcessScopeStarter
{
    /// <summary>
    /// Returns false for every memoryLimitBytes, null included, so a caller that asks for
    /// availability never picks this starter.
    /// </summary>
    public bool IsAvailable(long? memoryLimitBytes)
    {
        // Qualification for this platform variant decides. This implementation must never become an enforcement path until
        // a reviewed Darwin exact-containment, aggregate-memory, and detachment-resistant mechanism is complete.
        return false;
    }

    public IDurableNativeExecutionOwnedProcessScope Start(System.Diagnostics.ProcessStartInfo startInfo, long? memoryLimitBytes)
    {
        ArgumentNullException.ThrowIfNull(startInfo);

        // Start checks availability itself, so a caller that skips IsAvailable still gets
        // native_process_scope_unavailable before any platform or limit check runs.
        if (!IsAvailable(memoryLimitBytes))
        {
            throw new InvalidOperationException("native_process_scope_unavailable");
        }

        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("native_mac_bounded_stdio_unavailable_on_non_macos");
        }

        // The limit must be present and lie between 64 MiB (67,108,864 bytes) and 256 GiB, both
        // ends included. Null, or for example 32 MiB, throws
        // native_process_memory_limit_unqualified.
        if (memoryLimitBytes is not long limit || limit is < 64L * 1024 * 1024 or > 256L * 1024L * 1024L * 1024L)
        {
            throw new InvalidOperationException("native_process_memory_limit_unqualified");
        }

        // Copies the environment into a dictionary with ordinal keys. An entry whose value is null
        // stops the start instead of being dropped or passed as empty.
        Dictionary<string, string> environment = new(StringComparer.Ordinal);
        foreach (var variable in startInfo.Environment)
        {
            if (variable.Value is null)
            {
                throw new InvalidOperationException("native_process_environment_value_missing");
            }

            environment.Add(variable.Key, variable.Value);
        }

        var process = NativeMacBoundedStdioProcess.Start(
            startInfo.FileName,
            startInfo.ArgumentList.ToArray(),
            startInfo.WorkingDirectory,
            environment,
            memoryLimitBytes.Value);

        return new MacOwnedProcessScope(process, DateTime.UtcNow);
    }

    public IDurableNativeExecutionOwnedProcessScope StartIsolated(
        DurableNativeExecutionIsolatedProcessSpec spec,
        string processScopeId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Cancellation is checked only here, on entry; nothing after this point observes the
        // token.
        cancellationToken.ThrowIfCancellationRequested();

        // A valid id is exactly 38 characters: the ordinal prefix "scope_" followed by 32 more
        // characters, whose content is not checked here.
        if (string.IsNullOrWhiteSpace(processScopeId) || processScopeId.Length != "scope_".Length + 32
            || !processScopeId.StartsWith("scope_", StringComparison.Ordinal))
        {
            throw new ArgumentException("process_scope_id_invalid", nameof(processScopeId));
        }

        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("mxc_mac_requires_macos_host");
        }

        // Verified Microsoft.Mxc.Sdk v1.0.0 declares osx-arm64 as its .NET 10 native runtime. There is no osx-x64 asset
        // for Intel Darwin, so Intel macOS must never receive a non-isolated fallback.
        if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.X64)
        {
            throw new PlatformNotSupportedException("mxc_mac_x64_native_asset_missing: Microsoft.Mxc.Sdk 1.0.0 does not ship an osx-x64 native asset for Intel Darwin; Intel x64 is unsupported without a separately reviewed native dependency closure.");
        }

        // An arm64 macOS host gets past the earlier checks and reaches this unconditional throw,
        // so StartIsolated never returns a scope.
        throw new PlatformNotSupportedException("darwin_missing_exact_descendant_containment_primitive: Darwin lacks native whole-tree containment, aggregate memory limits, and detachment-resistant tracking; no registered macOS isolation profile exists in ExecutionNativeIsolationPolicy.");
    }

    /// <summary>
    /// Wraps the started native process. The four identity members report no kernel proof, no
    /// verified binding, no scope id and no verified provenance, while streams, counts, waits,
    /// Terminate and Dispose forward to the process.
    /// </summary>
    private sealed class MacOwnedProcessScope : IDurableNativeExecutionOwnedProcessScope
    {
        private readonly NativeMacBoundedStdioProcess _process;

        public MacOwnedProcessScope(NativeMacBoundedStdioProcess process, DateTime startedAtUtc)
        {
            _process = process;
            StartedAtUtc = startedAtUtc;
        }

        public bool KernelScopeProofAvailable => false;
        public Dramenex.Contracts.Execution.ExecutionNativeIsolationBinding? VerifiedIsolationBinding => null;
        public string? ProcessScopeId => null;
        public bool IsolationProvenanceVerified => false;

        public int ProcessId => _process.ProcessId;
        public int GetActiveScopeProcessCount() => _process.GetActiveScopeProcessCount();
        public DateTime StartedAtUtc { get; }
        public Stream StandardInput => _process.StandardInput;
        public Stream StandardOutput => _process.StandardOutput;
        public Stream StandardError => _process.StandardError;

        public Task<int> WaitForExitAsync(CancellationToken cancellationToken)
            => _process.WaitForExitAsync(cancellationToken);

        public Task<bool> WaitForScopeEmptyAsync(TimeSpan timeout, CancellationToken cancellationToken)
            => _process.WaitForScopeEmptyAsync(timeout, cancellationToken);

        /// <summary>
        /// Terminate maps straight to Kill on the native process, and Dispose forwards in the same
        /// way.
        /// </summary>
        public void Terminate() => _process.Kill();
        public void Dispose() => _process.Dispose();
    }
}
