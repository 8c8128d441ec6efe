/*
 * Defines the contract for starting and stopping wasm components, plus the request and session
 * records passed through it; a session's PackageDigest and ComponentId identify its sidecar claim,
 * and its optional Handle releases that claim when disposed.
 */
using Dramenex.Extensions.Broker;

namespace Dramenex.ServiceCatalog;

public interface IWasmComponentHost
{
    /// <summary>
    /// Implementations may throw before launching anything, such as on a bad digest or a missing
    /// file.
    /// </summary>
    Task<WasmComponentSession> StartAsync(WasmComponentStartRequest request, CancellationToken ct = default);
    /// <summary>
    /// Release is keyed by the session's PackageDigest and ComponentId, so a session whose fields
    /// were altered may not release its claim.
    /// </summary>
    Task StopAsync(WasmComponentSession session, CancellationToken ct = default);
}

/// <summary>Typed activation request for a single wasm-component package component.</summary>
public sealed record WasmComponentStartRequest(
    string PackageId,
    string PackageVersion,
    string PackageDigest,
    string ComponentId,
    string ComponentPath,
    string ComponentDigest,
    string CacheDirectory,
    string? World,
    IExtensionCapabilityBroker? Broker,
    Func<CancellationToken, Task>? ProcessStartAuthorization = null);

/// <summary>Live wasm-component session descriptor.</summary>
public sealed record WasmComponentSession(
    string PackageId,
    string PackageDigest,
    string ComponentId,
    int? ProcessId,
    long? StartTimeUtcTicks,
    string? Endpoint,
    IAsyncDisposable? Handle = null);
