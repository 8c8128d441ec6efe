/*
 * Starts and stops WASM component sessions through a shared sidecar registry. The lazy wrapper
 * builds its inner host on first use and forwards every call to it. The production host validates
 * both digests, hashes the component file, claims a registry entry keyed by package digest and
 * owner, and opens an install session. It returns a session whose handle releases that claim on
 * disposal. StopAsync releases the same claim by rebuilding the owner from the component id.
 */
using Dramenex.Extensions.Broker;
using Dramenex.ExtensionHost;
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Forwards all calls to an <see cref="IWasmComponentHost"/> instance, creating it
/// synchronously on the first call.
/// </summary>
public sealed class LazyWasmComponentHost(Func<IWasmComponentHost> create) : IWasmComponentHost
{
    /// <summary>
    /// Lazy&lt;T&gt; built from a factory defaults to thread-safe execution, so concurrent first
    /// calls run create once; if create throws, that exception is cached and rethrown on later
    /// calls.
    /// </summary>
    private readonly Lazy<IWasmComponentHost> _host = new(create);

    /// <inheritdoc/>
    public Task<WasmComponentSession> StartAsync(WasmComponentStartRequest request, CancellationToken ct = default)
        => _host.Value.StartAsync(request, ct);

    /// <inheritdoc/>
    public Task StopAsync(WasmComponentSession session, CancellationToken ct = default)
        => _host.Value.StopAsync(session, ct);
}

/// <summary>
/// Production wasm-component host backed by the shared
/// <see cref="Dramenex.ExtensionHost.ExtensionSidecarRegistry"/>.
/// </summary>
public sealed class ExtensionHostWasmComponentHost : IWasmComponentHost
{
    private readonly string _hostExecutable;
    private readonly ExtensionSidecarRegistry _sidecars;

    /// <summary>Creates the host, discovering dramenex-extension-host if not supplied.</summary>
    public ExtensionHostWasmComponentHost(
        string? hostExecutable = null,
        ExtensionSidecarRegistry? sidecars = null)
    {
        _sidecars = sidecars ?? new ExtensionSidecarRegistry();
        if (hostExecutable is not null)
        {
            _hostExecutable = hostExecutable;
            // A supplied executable must have a runner manifest next to it or construction fails;
            // the default path instead comes from the resolver over the app directory.
            if (RunnerArtifactResolver.FindManifestPath(hostExecutable) is null)
                throw new FileNotFoundException("runner-manifest-missing", hostExecutable);
        }
        else
        {
            _hostExecutable = LocateHostArtifact().ExecutablePath;
        }
    }

    /// <inheritdoc/>
    public async Task<WasmComponentSession> StartAsync(
        WasmComponentStartRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Verify artifact digest before activation.
        if (!PackageDigest.IsCanonical(request.PackageDigest) &&
            !PackageDigest.TryParse(request.PackageDigest, out _))
            throw new InvalidOperationException("wasm-component activation requires a package digest.");
        if (!PackageDigest.IsCanonical(request.ComponentDigest) &&
            !PackageDigest.TryParse(request.ComponentDigest, out _))
            throw new InvalidOperationException("wasm-component activation requires a component digest.");

        if (!File.Exists(request.ComponentPath))
            throw new FileNotFoundException("wasm-component artifact was not found.", request.ComponentPath);

        // Hashing the file on disk and comparing with the declared digest means a replaced or
        // altered component fails here, before any sidecar is acquired.
        var actual = await PackageDigest.ComputeFileAsync(request.ComponentPath, ct).ConfigureAwait(false);
        var expected = PackageDigest.Parse(request.ComponentDigest);
        if (!actual.Equals(expected))
            throw new InvalidOperationException(
                $"Component digest mismatch. Expected {expected}, got {actual}.");

        // Checked on every start, not only at construction, because the executable can disappear
        // after the host is built.
        if (string.IsNullOrWhiteSpace(_hostExecutable) || !File.Exists(_hostExecutable))
            throw new InvalidOperationException("dramenex-extension-host executable was not found.");

        // Created before the sidecar options refer to this directory.
        Directory.CreateDirectory(request.CacheDirectory);

        // This parsed digest value keys the registry entry, the claim and the returned session, so
        // StopAsync releases under the same key.
        var packageDigest = PackageDigest.Parse(request.PackageDigest).Value;
        // The owner comes only from the component id, which lets StopAsync rebuild it without the
        // handle.
        var sidecarOwner = InstalledPackageSidecar.StartOwner(request.ComponentId);
        // A missing broker falls back to a new ExtensionCapabilityBroker. The package digest goes
        // in as packageDigest and the component file digest as launchComponentDigest.
        var supervisor = _sidecars.Acquire(
            packageDigest,
            sidecarOwner,
            request.ComponentPath,
            request.ComponentDigest,
            () => InstalledPackageSidecar.OptionsFor(
                packageId: request.PackageId,
                packageVersion: request.PackageVersion,
                packageDigest: packageDigest,
                launchComponentPath: request.ComponentPath,
                launchComponentDigest: request.ComponentDigest,
                hostExecutable: _hostExecutable,
                broker: request.Broker ?? new ExtensionCapabilityBroker(),
                cacheDirectory: request.CacheDirectory,
                startAuthorization: request.ProcessStartAuthorization));
        // Any failure while opening the session, cancellation included, releases the claim taken
        // by Acquire and then rethrows.
        try
        {
            // The session object is disposed once the result is built; the sidecar stays claimed
            // through the returned handle, not through this session.
            using (var session = await supervisor.GetSessionAsync(
                "install",
                request.ComponentId,
                request.PackageId,
                request.PackageVersion,
                ct,
                invocationIdentity: InvokeContextIdentity.ForExtensionHost(
                    null, "broker-call", request.PackageId, packageDigest)).ConfigureAwait(false))
            {
                // Process id and start ticks are null when the supervisor has no active process.
                return new WasmComponentSession(
                    PackageId: request.PackageId,
                    PackageDigest: packageDigest,
                    ComponentId: request.ComponentId,
                    ProcessId: supervisor.ActiveProcess?.Id,
                    StartTimeUtcTicks: supervisor.ActiveProcess?.StartTime.ToUniversalTime().Ticks,
                    Endpoint: supervisor.ActiveEndpoint,
                    Handle: new SidecarClaim(_sidecars, packageDigest, sidecarOwner));
            }
        }
        catch
        {
            await _sidecars.ReleaseAsync(packageDigest, sidecarOwner).ConfigureAwait(false);
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task StopAsync(WasmComponentSession session, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Uses the same digest and owner that StartAsync claimed under; disposing the session
        // Handle issues the same release.
        await _sidecars.ReleaseAsync(session.PackageDigest,
            InstalledPackageSidecar.StartOwner(session.ComponentId)).ConfigureAwait(false);
    }

    private static VerifiedRunnerArtifact LocateHostArtifact() =>
        RunnerArtifactResolver.ResolveFromAppDirectory(AppContext.BaseDirectory);

    // Defers the registry claim's release until the handle is disposed.
    private sealed class SidecarClaim(
        ExtensionSidecarRegistry sidecars,
        string digest,
        string owner) : IAsyncDisposable
    {
        /// <summary>
        /// Releases the claim captured when the session started.
        /// </summary>
        public async ValueTask DisposeAsync()
            => await sidecars.ReleaseAsync(digest, owner).ConfigureAwait(false);
    }
}
