/*
 * Talks to the server's HTTP API to list and accept V3 signaling invitations and to find a WebRTC
 * signaling endpoint. It also builds the exact text messages signed during paired signaling and
 * defines the WebRTC wire records. Every request URL is the configured server URL plus a path.
 * Listing and accepting attach machine credentials through AuthorizeAsync, while the capabilities
 * lookup sends none. Accepting creates a fresh seed, derives a signing key pair from it and sends
 * only the public key; the seed is then handed to an AcceptedSignalingInvitation, whose Dispose
 * zeroes it.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Auth;
using Dramenex.Daemon.Api;
using Microsoft.Extensions.Options;
using Sodium;
namespace Dramenex.Daemon.Tunnel;public sealed class SignalingInvitationApiClient
{
    /// <summary>
    /// The same options are used for writing and reading: camelCase property names out, and
    /// case-insensitive matching in.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
    private readonly HttpClient _http;
    private readonly Dramenex.Daemon.Api.ServerAuthTokenSource _tokens;
    private readonly IOptions<Configuration.DramenexOptions> _options;
    public SignalingInvitationApiClient(
        HttpClient http,
        Dramenex.Daemon.Api.ServerAuthTokenSource tokens,
        IOptions<Configuration.DramenexOptions> options)
    {
        _http = http;
        _tokens = tokens;
        _options = options;
    }
    public async Task<IReadOnlyList<SignalingInvitationListItem>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ResolveUrl("/v3/signaling-invitations"));
        await AuthorizeAsync(request, cancellationToken).ConfigureAwait(false);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any non-success status throws HttpRequestException here. A JSON null body becomes an
        // empty list rather than null.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<IReadOnlyList<SignalingInvitationListItem>>(
                Json,
                cancellationToken)
            .ConfigureAwait(false) ??
            Array.Empty<SignalingInvitationListItem>();
    }
    public async Task<string?> GetSignalingEndpointAsync(CancellationToken cancellationToken = default)
    {
        // Unlike the other calls, this request carries no authorization header.
        using var request = new HttpRequestMessage(HttpMethod.Get, ResolveUrl("/v3/capabilities"));
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var capabilities = await response.Content
            .ReadFromJsonAsync<ServerCapabilities>(Json, cancellationToken)
            .ConfigureAwait(false);
        if (string.IsNullOrEmpty(capabilities?.SignalingEndpoint) ||
            capabilities.Transports is null ||
            !capabilities.Transports.Contains("webrtc", StringComparer.Ordinal) ||
            !Uri.TryCreate(capabilities.SignalingEndpoint, UriKind.Absolute, out var endpoint) ||
            endpoint.Scheme is not ("ws" or "wss") ||
            !string.Equals(
                endpoint.AbsolutePath.TrimEnd('/'),
                "/v3/connect",
                StringComparison.Ordinal))
        {
            return null;
        }
        return endpoint.ToString().TrimEnd('/');
    }
    public async Task<AcceptedSignalingInvitation> AcceptAsync(
        SignalingInvitationListItem invitation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        // A new random 32-byte seed is made for each acceptance. The signing key pair is derived
        // from it, so keeping the seed is enough to rebuild the key pair.
        var proofSeed = RandomNumberGenerator.GetBytes(32);
        try
        {
            var proofPair = PublicKeyAuth.GenerateKeyPair(proofSeed);
            try
            {
                using var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    ResolveUrl("/v3/signaling-invitations/" +
                        Uri.EscapeDataString(invitation.InvitationId) +
                        "/accept"))
                {
                    Content = JsonContent.Create(
                        new AcceptSignalingInvitationRequest(Convert.ToBase64String(proofPair.PublicKey)),
                        options: Json)
                };
                await AuthorizeAsync(request, cancellationToken).ConfigureAwait(false);
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var accepted = await response.Content
                    .ReadFromJsonAsync<AcceptSignalingInvitationResponse>(Json, cancellationToken)
                    .ConfigureAwait(false) ??
                    throw new InvalidOperationException(
                        "The signaling invitation accept response was empty.");
                // The response is rejected unless three things hold: its source ticket ID matches
                // the invitation's exactly, its ticket reports protocol version 3, and its expiry
                // in Unix milliseconds is still in the future. A response with an expiry equal to
                // now is already treated as expired.
                if (!string.Equals(
                        accepted.SourceTicketId,
                        invitation.SourceTicketId,
                        StringComparison.Ordinal) ||
                    accepted.Ticket.ProtocolVersion != 3 ||
                    accepted.ExpiresAtMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                {
                    throw new InvalidOperationException(
                        "The signaling invitation accept response did not bind the expected V3 invitation.");
                }
                return new AcceptedSignalingInvitation(invitation, accepted, proofSeed);
            }
            finally
            {
                // The private key is wiped on every exit, including success. Only the seed leaves
                // this method.
                CryptographicOperations.ZeroMemory(proofPair.PrivateKey);
            }
        }
        catch
        {
            // The seed is wiped only when something fails. On success the returned record owns it,
            // so wiping it here would hand the caller zeros.
            CryptographicOperations.ZeroMemory(proofSeed);
            throw;
        }
    }
    private async Task AuthorizeAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Without a credential the request is never sent, and the call fails with
        // InvalidOperationException.
        var credentials = await _tokens.GetCredentialsAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("This daemon has no Auth V3 machine credential.");
        request.AddDramenexAuthorization(credentials);
    }
    private Uri ResolveUrl(string path)
        => new(_options.Value.EffectiveServerUrl.TrimEnd('/') + path, UriKind.Absolute);
    private sealed record ServerCapabilities(
        string? SignalingEndpoint,
        IReadOnlyList<string>? Transports);
}
/// <summary>
/// Dispose zeroes the seed array in place. Any copy made with a with-expression shares that same
/// array and sees the zeros too.
/// </summary>
public sealed record AcceptedSignalingInvitation(
    SignalingInvitationListItem Invitation,
    AcceptSignalingInvitationResponse Response,
    byte[] ProofSigningSeed) : IDisposable
{
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(ProofSigningSeed);
    }
}
/// <summary>
/// Builds the exact strings that get signed. Changing any constant, the field order or a separator
/// changes the signed bytes.
/// </summary>
internal static class PairedSignalingProtocol
{
    /// <summary>
    /// This value is written as the second line of both the peer and the principal identity
    /// messages.
    /// </summary>
    public const int Version = 4;
    public const string ConnectPath = "/connect";
    public const string QueryPublicKey = "apk";
    public const string QueryTimestamp = "ts";
    public const string QuerySignature = "sig";
    /// <summary>
    /// The fields are newline-joined in a fixed order. For example, timestamp 1234 and key K give
    /// "dramenex-paired-signaling-v1\n1234\nK".
    /// </summary>
    public static string BuildHandshakeMessage(
        string accountPublicKey,
        long timestampMs) =>
        "dramenex-paired-signaling-v1" +
        '\n' +
        timestampMs.ToString(CultureInfo.InvariantCulture) +
        '\n' +
        accountPublicKey;
    /// <summary>
    /// The ID line is the machine ID when the peer kind is exactly "machine", and the client device
    /// ID otherwise; a null ID becomes an empty line. Capabilities are sorted ordinally before
    /// being comma-joined, so ["b","a"] and ["a","b"] both give "a,b", and no capabilities give an
    /// empty last line.
    /// </summary>
    public static string BuildPeerIdentityMessage(
        PairedAccountHandshake handshake,
        string deviceId,
        PairedPeerIdentity identity) =>
        string.Join(
            '\n',
            "dramenex-paired-signaling-peer-v1",
            Version.ToString(CultureInfo.InvariantCulture),
            handshake.TimestampMs.ToString(CultureInfo.InvariantCulture),
            handshake.AccountPublicKey,
            deviceId,
            identity.PeerKind,
            identity.PeerKind == "machine" ? identity.MachineId ?? string.Empty : identity.ClientDeviceId ?? string.Empty,
            identity.KeyExchangePublicKey,
            identity.PrincipalSigningPublicKey,
            identity.PrincipalSignature,
            string.Join(',', identity.Capabilities.Order(StringComparer.Ordinal)));
    /// <summary>
    /// Has the same layout as the peer message but leaves out the handshake timestamp, the account
    /// key and the principal signature. It therefore depends only on the device ID and the
    /// identity.
    /// </summary>
    public static string BuildPrincipalIdentityMessage(
        string deviceId,
        PairedPeerIdentity identity) =>
        string.Join(
            '\n',
            "dramenex-paired-signaling-principal-v1",
            Version.ToString(CultureInfo.InvariantCulture),
            deviceId,
            identity.PeerKind,
            identity.PeerKind == "machine" ? identity.MachineId ?? string.Empty : identity.ClientDeviceId ?? string.Empty,
            identity.KeyExchangePublicKey,
            identity.PrincipalSigningPublicKey,
            string.Join(',', identity.Capabilities.Order(StringComparer.Ordinal)));
}
public sealed record SessionDescription(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("sdp")] string Sdp);
/// <summary>
/// Only the candidate string is required. The other ICE fields default to null when they are not
/// provided.
/// </summary>
public sealed record IceCandidate(
    [property: JsonPropertyName("candidate")] string Candidate,
    [property: JsonPropertyName("sdpMid")] string? SdpMid = null,
    [property: JsonPropertyName("sdpMLineIndex")] int? SdpMLineIndex = null,
    [property: JsonPropertyName("usernameFragment")] string? UsernameFragment = null);
