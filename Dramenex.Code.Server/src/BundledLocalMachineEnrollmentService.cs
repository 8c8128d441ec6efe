using System.Collections.Concurrent;
using System.Security.Cryptography;
using Dramenex.Auth;
using Dramenex.Crypto;
using Dramenex.Daemon.Api;
using Sodium;

namespace Dramenex.Code.Server;

/// <summary>
/// Enrolls this cell's host as a machine of an account. A loopback client claims the host: the
/// service opens a machine pairing for the host's fresh keys and claims it for the client, which
/// approves it with the verification code and the account content key sealed to the returned
/// exchange key (POST /v3/machine-pairings/{id}/approve). The next claim or reconciliation of that
/// account picks the approval up, opens the machine session and stores the membership.
/// </summary>
internal sealed class BundledLocalMachineEnrollmentService(
    BundledLocalMachineCredentialRegistry credentials,
    DeviceAuthService auth,
    MachinePairingService pairings,
    ILogger<BundledLocalMachineEnrollmentService> logger)
{
    private readonly ConcurrentDictionary<string, PendingEnrollment> _pending = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Completes an approved pending enrollment of the account, then reports this host's membership
    /// as the credential registry sees it.
    /// </summary>
    public async Task<BundledMachineActivation> ReconcileActiveHostMembershipAsync(string accountId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await CompletePendingAsync(accountId, cancellationToken).ConfigureAwait(false);
            return await credentials.ActivateAsync(accountId, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task<BundledLocalMachineClaimResult> ClaimForClientAsync(string accountId, string clientDeviceId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDeviceId);
        var activation = await ReconcileActiveHostMembershipAsync(accountId, cancellationToken).ConfigureAwait(false);
        if (activation.Found)
            return new(true, "active", activation.MachineId);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A pairing this client already claimed and has not yet approved is handed out again.
            if (_pending.TryGetValue(accountId, out var open)
                && open.ClientDeviceId == clientDeviceId
                && open.ExpiresAtMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                return open.ToResult();
            if (_pending.TryRemove(accountId, out var stale)) stale.Clear();

            var pending = PendingEnrollment.Create(clientDeviceId);
            var created = await pairings.CreateAsync(new CreateMachinePairingRequest(
                Base64Codec.Encode(pending.Signing.PublicKey),
                Base64Codec.Encode(pending.Exchange.PublicKey),
                Environment.MachineName,
                AndroidTarget.PlatformLabel(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DramenexProjects"),
                activation.HostInstanceId), cancellationToken).ConfigureAwait(false);
            var claimed = await pairings.ClaimAsync(created.PairingId, accountId, clientDeviceId,
                new ClaimMachinePairingRequest(created.ClaimSecret), cancellationToken).ConfigureAwait(false);
            pending = pending with
            {
                PairingId = created.PairingId,
                ClaimSecret = created.ClaimSecret,
                VerificationCode = created.VerificationCode,
                ExpiresAtMs = created.ExpiresAtMs,
                State = claimed.State,
            };
            _pending[accountId] = pending;
            return pending.ToResult();
        }
        finally { _gate.Release(); }
    }

    private async Task CompletePendingAsync(string accountId, CancellationToken cancellationToken)
    {
        if (!_pending.TryGetValue(accountId, out var pending) || pending.PairingId is null || pending.ClaimSecret is null)
            return;
        MachinePairingStatusResponse status;
        try
        {
            status = await pairings.PollForMachineAsync(pending.PairingId, new PollMachinePairingRequest(pending.ClaimSecret), cancellationToken).ConfigureAwait(false);
        }
        catch (DevicePairingException ex)
        {
            // An expired or cancelled pairing is dropped; the client claims again.
            logger.LogInformation("Bundled machine pairing {PairingId} ended: {Code}", pending.PairingId, ex.Code);
            if (_pending.TryRemove(accountId, out var ended)) ended.Clear();
            return;
        }
        if (status.State != "approved" || string.IsNullOrWhiteSpace(status.MachineId) || string.IsNullOrWhiteSpace(status.EncryptedContentKey))
            return;

        _pending.TryRemove(accountId, out _);
        var contentKey = NaClCrypto.DecryptFromPublicKey(Base64Codec.Decode(status.EncryptedContentKey), pending.Exchange.PrivateKey);
        try
        {
            if (contentKey is not { Length: 32 })
                throw new DevicePairingException("invalid_content_key", "The approved account content key could not be authenticated.");
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var canonical = DeviceSignature.BuildCanonicalMessage("dramenex-daemon", timestamp, pending.Signing.PublicKey, pending.Dpop.PublicKey);
            var signature = PublicKeyAuth.SignDetached(System.Text.Encoding.UTF8.GetBytes(canonical), pending.Signing.PrivateKey);
            var session = await auth.OpenDeviceSessionAsync(new DeviceSessionRequest(
                Base64Codec.Encode(pending.Signing.PublicKey), timestamp, Base64Codec.Encode(signature), "dramenex-daemon",
                Environment.MachineName, null, null, null, Base64Codec.Encode(pending.Dpop.PublicKey)), cancellationToken).ConfigureAwait(false);
            if (session.PrincipalKind != "machine" || session.MachineId != status.MachineId || session.AccountId != accountId)
                throw new DevicePairingException("machine_session_mismatch", "The server issued a session for a different machine membership.");
            await credentials.ProvisionAndActivateAsync(accountId, session.MachineId, session.AccessToken, session.RefreshToken,
                contentKey, pending.SigningSeed, pending.Exchange.PrivateKey, pending.DpopSeed,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (contentKey is not null) CryptographicOperations.ZeroMemory(contentKey);
            pending.Clear();
        }
    }

    private sealed record PendingEnrollment(
        string ClientDeviceId, byte[] SigningSeed, byte[] DpopSeed, KeyPair Signing, KeyPair Dpop, KeyPair Exchange)
    {
        public string? PairingId { get; init; }
        public string? ClaimSecret { get; init; }
        public string? VerificationCode { get; init; }
        public long ExpiresAtMs { get; init; }
        public string State { get; init; } = "waiting";

        public static PendingEnrollment Create(string clientDeviceId)
        {
            var signingSeed = RandomNumberGenerator.GetBytes(32);
            var dpopSeed = RandomNumberGenerator.GetBytes(32);
            return new(clientDeviceId, signingSeed, dpopSeed,
                PublicKeyAuth.GenerateKeyPair(signingSeed), PublicKeyAuth.GenerateKeyPair(dpopSeed), PublicKeyBox.GenerateKeyPair());
        }

        public BundledLocalMachineClaimResult ToResult() => new(false, State, null, PairingId, VerificationCode,
            Base64Codec.Encode(Exchange.PublicKey), ExpiresAtMs);

        public void Clear()
        {
            CryptographicOperations.ZeroMemory(SigningSeed);
            CryptographicOperations.ZeroMemory(DpopSeed);
            CryptographicOperations.ZeroMemory(Exchange.PrivateKey);
        }
    }
}

/// <summary>
/// Activating is true when the host holds an active membership of the account, so its machine
/// runtime can start; otherwise the pairing the client approves is described.
/// </summary>
internal sealed record BundledLocalMachineClaimResult(
    bool Activating,
    string State,
    string? MachineId,
    string? PairingId = null,
    string? VerificationCode = null,
    string? KeyExchangePublicKey = null,
    long? ExpiresAtMs = null);
