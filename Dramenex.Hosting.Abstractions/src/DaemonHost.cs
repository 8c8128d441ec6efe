/*
 * Declares the daemon host contracts: the loopback API profile, a record of the running process's
 * ports, bearer tokens and start details, and a JSON client for that API. SandboxRecoveryOwnership
 * derives a per-account owner key by hashing the account id.
 */
using System.Text.Json;

namespace Dramenex.Hosting.Abstractions;

public enum DaemonLoopbackApiProfile
{
    FullDesktop,
    BundledLocal,
    BrowserDemo,
    BrowserSandbox
}

public sealed record DaemonHostState(
    int ProcessId,
    int HttpPort,
    string ControlServerBearerToken,
    int DaemonLoopbackApiPort,
    string DaemonLoopbackApiBearerToken,
    DateTimeOffset StartTime,
    string CliVersion,
    string ScreenUrl);

public interface IDaemonHost
{
    DaemonLoopbackApiProfile Profile { get; }
    Task RunAsync(CancellationToken stoppingToken);
    DaemonHostState State { get; }
}

public interface IDaemonLoopbackApiClient
{
    Task<JsonElement?> GetAsync(string path, CancellationToken ct = default);
    Task<JsonElement?> PostAsync(string path, JsonElement? body = null, CancellationToken ct = default);
    Task<bool> HealthOkAsync(CancellationToken ct = default);
}

public static class SandboxRecoveryOwnership
{
    /// <summary>
    /// Prefixed to the account id before hashing, so these digests differ from SHA-256 of the bare
    /// id.
    /// </summary>
    private const string Domain = "dramenex-sandbox-recovery-owner-v1\n";

    public static string ForAccount(string accountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Domain + accountId));
        // URL-safe Base64 without padding, so a 32-byte digest becomes 43 characters.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
