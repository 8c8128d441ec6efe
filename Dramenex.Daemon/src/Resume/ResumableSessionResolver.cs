/*
 * Resolves a server session for local resume or reattach: it calls the session endpoints with a
 * bearer token, parses the JSON rows and unwraps a row's per-session data key. ResolveAsync lists
 * every session, keeps the single row whose id starts with the given prefix and decrypts its
 * metadata. ResolveExactMetadataAsync fetches one row by id, checks that the returned id is the
 * one requested, then decrypts. ResolveForReattachAsync fetches one row and returns only its
 * unwrapped key. Each path prefers the machine's token and key pair over the daemon's, and reports
 * failures as InvalidOperationException with a message for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Crypto;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Resume;

/// <summary>
/// Looks up an existing Dramenex session so the daemon can resume it locally instead of
/// creating a fresh one.
///
///   - `GET /v1/sessions` (or `/v1/sessions/{id}`) with the bearer token
///   - pick the single row whose id starts with the requested session-id prefix
///   - unwrap the session's `dataEncryptionKey` with our content private key and decrypt its
///     `metadata` to reveal the original working directory, flavour, and any resume ids
/// </summary>
public sealed class ResumableSessionResolver
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly IOptions<DramenexOptions> _options;
    private readonly ILogger<ResumableSessionResolver> _logger;

    public ResumableSessionResolver(
        HttpClient http,
        IOptions<DramenexOptions> options,
        ILogger<ResumableSessionResolver> logger)
    {
        _http = http;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Resolve a session by ID prefix. Throws <see cref="InvalidOperationException"/> with a
    /// clear message when no match (or an ambiguous match) is found.
    /// </summary>
    public async Task<ResumableSession> ResolveAsync(
        string sessionIdOrPrefix,
        Persistence.Credentials daemon,
        MachineContentCredentials? agent,
        CancellationToken ct = default)
    {
        // Null and "" are rejected here, but whitespace-only input gets through and is rejected by
        // ResolveByPrefix after trimming.
        ArgumentException.ThrowIfNullOrEmpty(sessionIdOrPrefix);
        ArgumentNullException.ThrowIfNull(daemon);

        // The steps run in order: the listing, then the prefix match, then decryption. Each step
        // throws instead of returning a partial result.
        var sessions = await FetchRowsAsync(daemon, agent, ct).ConfigureAwait(false);
        var match = ResolveByPrefix(sessions, sessionIdOrPrefix);
        var metadata = DecryptMetadata(match, daemon, agent);

        // Active reflects the row as listed; a missing or non-boolean "active" field counts as
        // false.
        return new ResumableSession(match.Id, match.Active, metadata);
    }

    /// <summary>
    /// Fetch a single session row for reattaching to a known session ID. Unlike
    /// <see cref="ResolveAsync"/>, this performs no listing, prefix matching, or
    /// metadata decryption, so local reattach does not require reading plaintext metadata.
    /// </summary>
    public async Task<ReattachDescriptor> ResolveForReattachAsync(
        string sessionId,
        Persistence.Credentials daemon,
        MachineContentCredentials? agent,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        ArgumentNullException.ThrowIfNull(daemon);

        // FetchRowAsync trims and URL-escapes the id. Unlike ResolveExactMetadataAsync, this path
        // does not compare the returned row's id with the request.
        var match = await FetchRowAsync(sessionId, daemon, agent, ct).ConfigureAwait(false);
        // Only the data key is unwrapped and the metadata stays encrypted. A row whose metadata
        // cannot be decrypted can still be reattached, as long as its wrapped key opens.
        var key = ResolveEncryptionKey(match, daemon, agent);
        return new ReattachDescriptor(match.Id, match.Active, key);
    }

    /// <summary>
    /// Fetch metadata for a known session row without prefix matching; a row whose id differs
    /// from the requested one is rejected.
    /// </summary>
    public async Task<ResumableSession> ResolveExactMetadataAsync(
        string sessionId,
        Persistence.Credentials daemon,
        MachineContentCredentials? agent,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        ArgumentNullException.ThrowIfNull(daemon);

        // The id is trimmed here too, so the ordinal check below compares against the same id that
        // FetchRowAsync requests. For example, " abc " is both sent and compared as "abc".
        var canonicalId = sessionId.Trim();
        var match = await FetchRowAsync(canonicalId, daemon, agent, ct).ConfigureAwait(false);
        // An exact ordinal match is required. A server answer for a different row, such as "abc1"
        // when "abc" was asked for, is rejected before any decryption.
        if (!string.Equals(match.Id, canonicalId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Session lookup did not return the requested session.");
        }

        var metadata = DecryptMetadata(match, daemon, agent);
        return new ResumableSession(match.Id, match.Active, metadata);
    }

    private async Task<IReadOnlyList<RawSession>> FetchRowsAsync(
        Persistence.Credentials daemon,
        MachineContentCredentials? agent,
        CancellationToken ct)
    {
        // Whenever agent is non-null its token is used, even if it is empty. In that case the
        // daemon token is never consulted and the check below throws.
        var token = agent?.Token ?? daemon.Token;
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException("No bearer token available for session resolution.");

        var baseUrl = _options.Value.EffectiveServerUrl
            .TrimEnd('/');

        using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/v1/sessions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // 401 is checked before EnsureSuccessStatusCode so the user gets a re-login hint. Every
        // other non-success status throws HttpRequestException on the next line.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new InvalidOperationException(
                "Session lookup returned 401 Unauthorized. Re-run `dramenex auth login` (and `dramenex-agent auth login` for data-key sessions).");
        }
        response.EnsureSuccessStatusCode();

        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var sessions = ParseSessionList(body);
        // A blank body, a missing or non-array "sessions" property and an empty array all end
        // here, because ParseSessionList returns an empty list for each of them.
        if (sessions.Count == 0)
            throw new InvalidOperationException("No Dramenex sessions are available for this account.");

        return sessions;
    }

    private async Task<RawSession> FetchRowAsync(
        string sessionId,
        Persistence.Credentials daemon,
        MachineContentCredentials? agent,
        CancellationToken ct)
    {
        var token = agent?.Token ?? daemon.Token;
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException("No bearer token available for session resolution.");

        var canonicalId = sessionId.Trim();
        var baseUrl = _options.Value.EffectiveServerUrl
            .TrimEnd('/');

        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            baseUrl + "/v1/sessions/" + Uri.EscapeDataString(canonicalId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new InvalidOperationException(
                "Session lookup returned 401 Unauthorized. Re-run `dramenex auth login` (and `dramenex-agent auth login` for data-key sessions).");
        }

        // A 404 is given the same wording that ResolveByPrefix uses when nothing matches.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException(
                $"No Dramenex session found matching \"{canonicalId}\".");
        }

        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // ParseSessionResponse returns null for a blank body or for a row without a string id.
        // Malformed JSON throws JsonException from JsonDocument.Parse instead.
        return ParseSessionResponse(body)
            ?? throw new InvalidOperationException(
                $"Session lookup returned an invalid row for \"{canonicalId}\".");
    }

    /// <summary>
    /// A blank body or a missing "sessions" array yields an empty list, but malformed JSON still
    /// throws. Items that are not objects, or that lack a non-empty string id, are skipped, so the
    /// result can be shorter than the array.
    /// </summary>
    internal static IReadOnlyList<RawSession> ParseSessionList(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return Array.Empty<RawSession>();

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (!root.TryGetProperty("sessions", out var sessionsEl) ||
            sessionsEl.ValueKind != JsonValueKind.Array)
            return Array.Empty<RawSession>();

        var rows = new List<RawSession>(sessionsEl.GetArrayLength());
        foreach (var item in sessionsEl.EnumerateArray())
        {
            var row = ParseRawSession(item);
            if (row is not null)
                rows.Add(row);
        }

        return rows;
    }

    internal static RawSession? ParseSessionResponse(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        using var doc = JsonDocument.Parse(body);
        // The row is the body's "session" or, as GET /v1/sessions/{id} answers it, the body itself;
        // one without an id yields null, which FetchRowAsync reports as an invalid row.
        return ParseRawSession(doc.RootElement.TryGetProperty("session", out var sessionEl) ? sessionEl : doc.RootElement);
    }

    /// <summary>
    /// Only a non-empty string id is required. "active" is true only for a JSON true, so the string
    /// "true" reads as false. Metadata falls back to "" and the data key to null when the field is
    /// absent or not a string.
    /// </summary>
    private static RawSession? ParseRawSession(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
            return null;

        string? id = item.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
            ? idEl.GetString()
            : null;
        if (string.IsNullOrEmpty(id))
            return null;

        var active = item.TryGetProperty("active", out var activeEl) && activeEl.ValueKind == JsonValueKind.True;
        var metadata = item.TryGetProperty("metadata", out var metaEl) && metaEl.ValueKind == JsonValueKind.String
            ? (metaEl.GetString() ?? string.Empty)
            : string.Empty;
        string? dek = item.TryGetProperty("dataEncryptionKey", out var dekEl) && dekEl.ValueKind == JsonValueKind.String
            ? dekEl.GetString()
            : null;

        return new RawSession(id, active, metadata, dek);
    }

    /// <summary>
    /// Matching uses a case-sensitive, ordinal StartsWith on the trimmed input, so a full id
    /// matches itself. With ids "ab12" and "ab34": "ab" throws as ambiguous with count 2, "ab1"
    /// returns "ab12", and "cd" throws as not found.
    /// </summary>
    internal static RawSession ResolveByPrefix(IReadOnlyList<RawSession> rows, string sessionIdOrPrefix)
    {
        var trimmed = sessionIdOrPrefix.Trim();
        if (string.IsNullOrEmpty(trimmed)) {
            throw new ArgumentException(
                "Dramenex session ID is required: `dramenex resume <session-id>`.",
                nameof(sessionIdOrPrefix));
        }

        var matches = rows
            .Where(r => r.Id.StartsWith(trimmed, StringComparison.Ordinal))
            .ToList();
        if (matches.Count == 0)
            throw new InvalidOperationException($"No Dramenex session found matching \"{trimmed}\".");
        if (matches.Count > 1)
            throw new InvalidOperationException(
                $"Ambiguous Dramenex session \"{trimmed}\" matches {matches.Count} sessions. Be more specific.");

        return matches[0];
    }

    internal static ResumableMetadata DecryptMetadata(
        RawSession row,
        Persistence.Credentials daemon,
        MachineContentCredentials? agent)
    {
        // The key is unwrapped first, so a row with no wrapped key fails before its metadata is
        // base64-decoded.
        var decryptionKey = ResolveEncryptionKey(row, daemon, agent);
        // Metadata is base64 ciphertext. An empty string decodes to zero bytes, and invalid base64
        // throws FormatException instead of the messages below.
        var opened = NaClCrypto.DecryptWithDataKey<ResumableMetadata>(
            Convert.FromBase64String(row.Metadata),
            decryptionKey);

        if (opened is null)
            throw new InvalidOperationException($"Failed to decrypt metadata for session {row.Id}.");
        // Path is read from the JSON "directory" property. A payload that lacks it, or holds only
        // whitespace there, is rejected even though it decrypted.
        if (string.IsNullOrWhiteSpace(opened.Path))
            throw new InvalidOperationException(
                $"Session {row.Id} metadata is missing the working-directory `path` field — cannot resume.");

        return opened;
    }

    internal static byte[] ResolveEncryptionKey(
        RawSession row,
        Persistence.Credentials daemon,
        MachineContentCredentials? agent)
    {
        // A row without a wrapped key fails here, before any private key is looked up.
        if (string.IsNullOrEmpty(row.DataEncryptionKey))
        {
            throw new InvalidOperationException(
                $"Session {row.Id} has no wrapped data key; cannot resume. It was created under an unsupported (pre-AES-GCM) scheme — re-create the session.");
        }

        // Prefer the machine's content key pair; otherwise derive one from the daemon's
        // account content key.
        var privateKey = agent?.ContentKeyPair.SecretKey;
        // A machine key pair whose SecretKey is null also falls through to derivation from the
        // account content key.
        if (privateKey is null)
        {
            privateKey = daemon.AccountContentKey is not null
                ? AgentSecretDerivation.DeriveContentKeyPair(daemon.AccountContentKey).SecretKey
                : null;
        }

        // This is reached only when no machine secret key is available and the daemon holds no
        // account content key.
        if (privateKey is null)
            throw new InvalidOperationException($"Session {row.Id} cannot be resumed because this Auth V3 machine membership has no account content key. Link the machine again.");

        var sealed_ = Convert.FromBase64String(row.DataEncryptionKey);
        // The first byte of the decoded wrapped key is dropped, and only the remaining bytes are
        // opened with the private key. A null result means the key did not open.
        var opened = NaClCrypto.DecryptFromPublicKey(sealed_.AsSpan(1).ToArray(), privateKey);
        if (opened is null)
            throw new InvalidOperationException($"Failed to unwrap the per-session data key for {row.Id}.");

        return opened;
    }

    /// <summary>
    /// Holds the row as received. Metadata is still base64 ciphertext and DataEncryptionKey is the
    /// base64 wrapped key; DecryptMetadata and ResolveEncryptionKey decode them.
    /// </summary>
    public sealed record RawSession(
        string Id,
        bool Active,
        string Metadata,
        string? DataEncryptionKey);
}
