/*
 * Reads the JSON capability file that sits in a given home directory and turns it into a
 * PgliteCapability record, or null when no usable capability is present. Each field is read on its
 * own, and a field that is missing or has the wrong JSON type becomes null. The record is returned
 * only when both apiUrl and token are non-blank. HasPgVectorMemoryBackend is simply a null check
 * on that result.
 */
using System.Text.Json;

namespace Dramenex.PlatformServices;

/// <summary>Client-side reader for pgvector memory backend capability.</summary>
public static class LanvedorCellCapabilities
{
    public const string PgliteCapabilityFileName = ".pglite-capability";
    public const int DefaultPgliteApiPort = 33154;

    /// <summary>
    /// Every optional field stays null when the file lacks it, and TryReadPgliteCapability always
    /// sets Kind to "pglite-loopback" whatever the file says.
    /// </summary>
    public sealed record PgliteCapability(
        string ApiUrl,
        string Token,
        string PgliteDir,
        string Kind = "pglite-loopback",
        int? Pid = null,
        string? Owner = null,
        DateTimeOffset? StartedAt = null,
        string? Host = null,
        int? Port = null,
        string? LaunchNonce = null,
        int? HostPid = null,
        DateTimeOffset? HostStartedAt = null);

    /// <summary>
    /// True only when the file parses and has a non-blank apiUrl and token.
    /// </summary>
    public static bool HasPgVectorMemoryBackend(string homeDir) =>
        TryReadPgliteCapability(homeDir) is not null;

    public static PgliteCapability? TryReadPgliteCapability(string homeDir)
    {
        // This check runs outside the try block, so a null or blank homeDir throws to the caller
        // instead of returning null.
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        // A relative homeDir resolves against the current directory.
        var path = Path.Combine(Path.GetFullPath(homeDir), PgliteCapabilityFileName);
        // A missing file is the normal "no backend" case and returns null without raising an
        // exception.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // If the root is not a JSON object, TryGetProperty throws InvalidOperationException;
            // the catch below turns that into null.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // Fields with the wrong JSON type are treated as missing rather than failing the whole
            // read.
            var apiUrl = root.TryGetProperty("apiUrl", out var a) && a.ValueKind == JsonValueKind.String
                ? a.GetString()
                : null;
            var token = root.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString()
                : null;
            var pgliteDir = root.TryGetProperty("pgliteDir", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString()
                : null;
            // Numbers that are not whole or do not fit in an int become null.
            int? pid = root.TryGetProperty("pid", out var pe) && pe.TryGetInt32(out var pidVal) ? pidVal : null;
            var owner = root.TryGetProperty("owner", out var oe) && oe.ValueKind == JsonValueKind.String
                ? oe.GetString()
                : null;
            // Timestamp strings that DateTimeOffset.TryParse rejects become null rather than
            // failing the read.
            DateTimeOffset? startedAt = root.TryGetProperty("startedAt", out var se)
                && se.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(se.GetString(), out var st)
                    ? st
                    : null;
            var host = root.TryGetProperty("host", out var he) && he.ValueKind == JsonValueKind.String
                ? he.GetString()
                : null;
            int? port = root.TryGetProperty("port", out var pte) && pte.TryGetInt32(out var portVal) ? portVal : null;
            var launchNonce = root.TryGetProperty("launchNonce", out var le) && le.ValueKind == JsonValueKind.String
                ? le.GetString()
                : null;
            int? hostPid = root.TryGetProperty("hostPid", out var hpe) && hpe.TryGetInt32(out var hostPidVal)
                ? hostPidVal
                : null;
            DateTimeOffset? hostStartedAt = root.TryGetProperty("hostStartedAt", out var hse)
                && hse.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(hse.GetString(), out var hostSt)
                    ? hostSt
                    : null;
            // apiUrl and token are the only required fields; everything else may be absent.
            if (string.IsNullOrWhiteSpace(apiUrl) || string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            return new PgliteCapability(
                apiUrl.TrimEnd('/'),
                token.Trim(),
                pgliteDir ?? "",
                "pglite-loopback",
                pid,
                owner,
                startedAt,
                host,
                port,
                launchNonce,
                hostPid,
                hostStartedAt);
        }
        catch
        {
            // Read errors and malformed JSON end here, so HasPgVectorMemoryBackend reports false
            // instead of throwing.
            return null;
        }
    }
}
