/*
 * Authenticates clients and machines and manages their sessions and devices. It verifies signed
 * sign-in, account-creation and recovery requests, then issues a JWT access token and a refresh
 * token, both bound to the thumbprint of the caller's DPoP key. Sign-in, creation and recovery all
 * end in IssueTokensAsync, which reloads claims from DeviceAuthDatabase and stores the refresh
 * token with that thumbprint. RefreshAsync later checks a DPoP proof against the stored thumbprint
 * before rotating the token. Bearer-based operations go through ValidateBearer, which checks the
 * JWT and whether the principal is still active, while overloads taking AuthorizedAccountContext
 * rely on its Demand check instead.
 */
using System.Text;
using System.Security.Claims;
using Microsoft.Extensions.Options;
using Dramenex.Crypto;
using Sodium;

namespace Dramenex.Auth;

/// <summary>
/// Every field is readonly and set once in the constructor, so the class keeps no mutable state of
/// its own.
/// </summary>
public sealed class DeviceAuthService
{
    private readonly DeviceSignatureVerifier _signatureVerifier;
    private readonly JwtAccessTokenService _jwt;
    private readonly DeviceAuthDatabase _database;
    private readonly DpopProofService _dpop;
    /// <summary>
    /// Supplies SignatureClockSkew, used both for the timestamp window and for the time stored with
    /// replayed signatures, and RefreshTokenLifetime, used both when tokens are issued and when
    /// they are rotated.
    /// </summary>
    private readonly DeviceAuthOptions _options;

    public DeviceAuthService(
        DeviceSignatureVerifier signatureVerifier,
        JwtAccessTokenService jwt,
        DeviceAuthDatabase database,
        DpopProofService dpop,
        IOptions<DeviceAuthOptions> options)
    {
        _signatureVerifier = signatureVerifier;
        _jwt = jwt;
        _database = database;
        _dpop = dpop;
        // The options value is copied once here, so this instance keeps the settings it was built
        // with.
        _options = options.Value;
    }

    public async Task<DeviceSessionResponse> OpenDeviceSessionAsync(DeviceSessionRequest request, CancellationToken cancellationToken = default)
    {
        // The verifier checks the request's device signature and returns the signing public key,
        // which is used below to find the enrolled principal.
        var publicKey = _signatureVerifier.VerifyAndGetPublicKey(request);
        // The decoded DPoP key's thumbprint becomes the binding for the issued tokens. For one
        // product it is also matched against the key bound at activation.
        var dpopPublicKey = DeviceSignatureVerifier.DecodeDpopPublicKey(request.DpopPublicKey);
        var signature = Base64Codec.Decode(request.Signature);
        // This is the request timestamp shifted forward by the skew allowance, not the raw
        // timestamp. For example, 1,000,000 ms with a 5-minute skew gives 1,300,000 ms, and that
        // value is stored with the signature.
        var signatureIssuedAt = DateTimeOffset
            .FromUnixTimeMilliseconds(request.TimestampMs)
            .Add(_options.SignatureClockSkew);

        // Recording the raw signature bytes makes each signed sign-in request single-use.
        // Replaying the same signature gets false here and fails with invalid_signature, even when
        // everything else is valid.
        if (!await _database.TryRegisterSignatureAsync(signature, signatureIssuedAt, cancellationToken))
        {
            throw new DeviceAuthException("invalid_signature", "signature has already been used.");
        }

        // A blank product defaults to "dramenex-code". Unlike NormalizeClientProduct, this path
        // does not require a client product, so machines sign in here.
        var product = string.IsNullOrWhiteSpace(request.Product)
            ? "dramenex-code"
            : request.Product.Trim();

        // Supplying either account-proof field, even without the other, is refused before any
        // principal lookup.
        if (!string.IsNullOrWhiteSpace(request.AccountSignature) ||
            !string.IsNullOrWhiteSpace(request.AccountPublicKey))
        {
            throw new DeviceAuthException(
                "auth_schema_upgrade_required",
                "Account-derived enrollment proofs are retired. Use Auth V3 create, pairing, recovery, or machine linking.");
        }

        // The principal kind derived from the product is used twice: to look up the principal and
        // to pick the enrollment error code below.
        var requestedPrincipalKind = DevicePrincipalKinds.ForProduct(product);
        // The lookup uses the verified key and the requested kind, and the label is passed along.
        // A null result means no matching enrolled principal.
        var principal = await _database.AuthenticatePrincipalAsync(
            publicKey,
            requestedPrincipalKind,
            request.Label,
            cancellationToken);
        if (principal is null)
        {
            throw new DeviceAuthException(
                requestedPrincipalKind == "machine"
                    ? "machine_enrollment_required"
                    : "client_enrollment_required",
                "This principal is not enrolled. Use account creation, pairing, recovery, or machine linking.");
        }
        // For this one product, compared case-insensitively, the DPoP key must also be the key the
        // database bound to this principal. Other products accept any decodable DPoP key.
        if (string.Equals(product, "dramenex-workflow-designer", StringComparison.OrdinalIgnoreCase) &&
            !_database.IsWorkflowDpopKeyBound(principal.AccountId, principal.PrincipalId, dpopPublicKey))
        {
            throw new DeviceAuthException(
                "workflow_activation_required",
                "Workflow Creator must use the DPoP key bound during activation.");
        }
        // Binding the tokens to this thumbprint means later refreshes need proofs signed by the
        // same DPoP key.
        return await IssueTokensAsync(principal.AccountId, principal.PrincipalId, DpopProofService.JwkThumbprint(dpopPublicKey), cancellationToken);
    }

    /// <summary>
    /// Legacy overload retained until Auth Service carries an explicit public target URI.
    /// Never infer the API origin from an issuer: a colocated issuer can intentionally
    /// accept proofs for several distinct DPoP targets.
    /// </summary>
    public async Task<DeviceRefreshResponse> RefreshAsync(
        DeviceRefreshRequest request,
        string? dpopProof,
        string httpMethod,
        Uri targetUri,
        CancellationToken cancellationToken = default) =>
        await RefreshAsync(request, dpopProof, httpMethod, [targetUri], cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The thumbprint stored for the token is read first, then the proof is validated against it,
    /// and only then is the token rotated. A failing proof therefore stops the flow before the
    /// stored token is replaced.
    /// </summary>
    public async Task<DeviceRefreshResponse> RefreshAsync(
        DeviceRefreshRequest request,
        string? dpopProof,
        string httpMethod,
        IReadOnlyCollection<Uri> targetUris,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace token is rejected before any database access.
        if (string.IsNullOrWhiteSpace(request.RefreshToken))
        {
            throw new DeviceAuthException("invalid_refresh_token", "refreshToken is required.");
        }

        // The trimmed value is used for both the thumbprint lookup and the rotation.
        var refreshToken = request.RefreshToken.Trim();
        // An unknown or expired token yields the same code and message as a failed rotation below.
        var expectedJkt = await _database.GetRefreshTokenDpopJktAsync(refreshToken, cancellationToken)
            ?? throw new DeviceAuthException("invalid_refresh_token", "refresh token is invalid or expired.");
        // The proof is checked against the HTTP method, the set of accepted target URIs and the
        // thumbprint stored with this refresh token.
        await _dpop.ValidateAsync(dpopProof, httpMethod, targetUris, null, expectedJkt, cancellationToken)
            .ConfigureAwait(false);
        // The new expiry is counted from now, so each rotation restarts the full lifetime.
        var current = await _database.RotateRefreshTokenAsync(
            refreshToken,
            DateTimeOffset.UtcNow.Add(_options.RefreshTokenLifetime),
            cancellationToken);
        if (current is null)
        {
            throw new DeviceAuthException("invalid_refresh_token", "refresh token is invalid or expired.");
        }
        // The access token is built from the claims the rotation returns, not from any earlier
        // access token.
        var (claims, newRefreshToken) = current.Value;
        var (accessToken, expiresInSeconds) = _jwt.IssueAccessToken(claims);

        // The token type is always reported as DPoP.
        return new DeviceRefreshResponse(accessToken, newRefreshToken, expiresInSeconds, claims.Scopes, "DPoP");
    }

    /// <summary>
    /// Checks run in this order: name, recovery version, credential id, timestamp, keys, signature,
    /// proof, product. Only then is anything written to the database.
    /// </summary>
    public async Task<CreateAccountResponse> CreateAccountAsync(
        CreateAccountRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null name becomes empty so the length check rejects it. Length is measured after
        // trimming, so "  a " passes as "a".
        var accountName = request.AccountName?.Trim() ?? string.Empty;
        if (accountName.Length is < 1 or > 120)
        {
            throw new DeviceAuthException("invalid_account_name", "accountName must contain 1 to 120 characters.");
        }
        // Zero and negative versions are both rejected.
        if (request.RecoveryVersion <= 0)
        {
            throw new DeviceAuthException("invalid_recovery_version", "recoveryVersion must be positive.");
        }
        var recoveryCredentialId = RequireIdentifier(request.RecoveryCredentialId, "recoveryCredentialId", 300);
        // The timestamp must lie within the clock skew of server time, either ahead or behind.
        VerifyTimestamp(request.TimestampMs);
        // Each key must decode from base64 to exactly 32 bytes, which is the Ed25519 public key
        // size the signature check needs.
        var signingKey = DecodeKey(request.SigningPublicKey, "signingPublicKey");
        var exchangeKey = DecodeKey(request.KeyExchangePublicKey, "keyExchangePublicKey");
        var recoveryKey = DecodeKey(request.RecoveryPublicKey, "recoveryPublicKey");
        var dpopPublicKey = DeviceSignatureVerifier.DecodeDpopPublicKey(request.DpopPublicKey);
        // The signature must be 64 bytes, the size of a detached Ed25519 signature.
        var signature = DecodeSignature(request.Signature);
        // The signed text joins the fields with newlines in a fixed order behind a fixed label.
        // Keys are re-encoded from their decoded bytes, and numbers use the invariant culture.
        // Changing the label, the order or any formatting changes the bytes clients must sign.
        var message = string.Join("\n", new[]
        {
            "dramenex-auth-v3-native-create-account",
            accountName,
            request.TimestampMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Base64Codec.Encode(signingKey),
            Base64Codec.Encode(exchangeKey),
            recoveryCredentialId,
            Base64Codec.Encode(recoveryKey),
            request.RecoveryVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Base64Codec.Encode(dpopPublicKey)
        });
        // The proof is checked with the new signing key itself, showing that the caller holds its
        // private key.
        if (!PublicKeyAuth.VerifyDetached(signature, Encoding.UTF8.GetBytes(message), signingKey))
        {
            throw new DeviceAuthException("invalid_signature", "Account creation proof is invalid.");
        }
        // The product is checked only after the proof, so a non-client product fails even with a
        // valid signature.
        var product = NormalizeClientProduct(request.Product);
        // The database returns the new account, principal and device ids. The device id is only
        // used in the response.
        var (accountId, principalId, deviceId) = await _database.CreateAccountAsync(
            accountName,
            signingKey,
            exchangeKey,
            recoveryCredentialId,
            recoveryKey,
            request.RecoveryVersion,
            product,
            request.Label,
            cancellationToken);
        // Tokens are issued through the same path as sign-in, bound to the DPoP key that was
        // covered by the proof.
        var session = await IssueTokensAsync(
            accountId,
            principalId,
            DpopProofService.JwkThumbprint(dpopPublicKey),
            cancellationToken);
        return new CreateAccountResponse(
            session.AccountId,
            session.PrincipalId,
            deviceId,
            session.AccessToken,
            session.RefreshToken,
            session.ExpiresInSeconds,
            session.Scopes,
            "DPoP");
    }

    /// <summary>
    /// Both ids are trimmed and length-checked (200 and 300 characters) before the database creates
    /// the challenge.
    /// </summary>
    public async Task<RecoveryChallengeResponse> CreateRecoveryChallengeAsync(
        RecoveryChallengeRequest request,
        CancellationToken cancellationToken = default)
    {
        var accountId = RequireIdentifier(request.AccountId, "accountId", 200);
        var recoveryCredentialId = RequireIdentifier(request.RecoveryCredentialId, "recoveryCredentialId", 300);
        return await _database.CreateRecoveryChallengeAsync(accountId, recoveryCredentialId, cancellationToken);
    }

    /// <summary>
    /// Recovery needs an open challenge for this account and credential, and a proof made with the
    /// stored recovery key over that challenge and the new keys.
    /// </summary>
    public async Task<DeviceSessionResponse> RecoverAccountAsync(
        RecoverAccountRequest request,
        CancellationToken cancellationToken = default)
    {
        var accountId = RequireIdentifier(request.AccountId, "accountId", 200);
        var recoveryCredentialId = RequireIdentifier(request.RecoveryCredentialId, "recoveryCredentialId", 300);
        var challengeId = RequireIdentifier(request.ChallengeId, "challengeId", 200);
        // A null result covers challenges that are invalid, expired or already used, all reported
        // with one code.
        var challenge = await _database.GetRecoveryChallengeAsync(
            challengeId,
            accountId,
            recoveryCredentialId,
            cancellationToken)
            ?? throw new DeviceAuthException(
                "invalid_recovery_challenge",
                "Recovery challenge is invalid, expired, or already used.");
        // Only the first element of the stored credential, the recovery public key, is used here.
        var recoveryCredential = await _database.GetRecoveryCredentialAsync(
            accountId,
            recoveryCredentialId,
            cancellationToken) ?? throw new DeviceAuthException(
                "recovery_not_available",
                "Recovery is not available for this account.");
        var (recoveryKey, _) = recoveryCredential;
        var signingKey = DecodeKey(request.SigningPublicKey, "signingPublicKey");
        var exchangeKey = DecodeKey(request.KeyExchangePublicKey, "keyExchangePublicKey");
        var dpopPublicKey = DeviceSignatureVerifier.DecodeDpopPublicKey(request.DpopPublicKey);
        var signature = DecodeSignature(request.Signature);
        // Including the challenge id and text ties the proof to this one challenge. The other
        // fields follow a fixed order behind their own label.
        var message = string.Join("\n", new[]
        {
            "dramenex-auth-v3-native-recover",
            accountId,
            recoveryCredentialId,
            challengeId,
            challenge,
            Base64Codec.Encode(signingKey),
            Base64Codec.Encode(exchangeKey),
            Base64Codec.Encode(dpopPublicKey)
        });
        // Verification uses the stored recovery key, not the new signing key, so only a holder of
        // the recovery private key can enroll the new keys.
        if (!PublicKeyAuth.VerifyDetached(signature, Encoding.UTF8.GetBytes(message), recoveryKey))
        {
            throw new DeviceAuthException("invalid_recovery_signature", "Recovery proof is invalid.");
        }
        var product = NormalizeClientProduct(request.Product);
        // The challenge id is passed so the database can complete this specific challenge. Only
        // the returned principal id is used.
        var (principalId, _) = await _database.CompleteRecoveryAsync(
            accountId,
            recoveryCredentialId,
            challengeId,
            signingKey,
            exchangeKey,
            product,
            request.Label,
            cancellationToken);
        // The new principal's tokens are bound to the DPoP key named in the recovery proof.
        return await IssueTokensAsync(
            accountId,
            principalId,
            DpopProofService.JwkThumbprint(dpopPublicKey),
            cancellationToken);
    }

    /// <summary>
    /// Only a principal whose kind is exactly "client" (ordinal, case-sensitive) may rotate
    /// recovery. The account comes from the token, not the request.
    /// </summary>
    public async Task<bool> RotateRecoveryAsync(
        string? bearerToken,
        RotateRecoveryRequest request,
        CancellationToken cancellationToken = default)
    {
        var claims = ValidateBearer(bearerToken);
        if (!string.Equals(claims.PrincipalKind, "client", StringComparison.Ordinal))
        {
            throw new DeviceAuthException("client_principal_required", "Only a client may rotate recovery.");
        }
        return await _database.RotateRecoveryAsync(
            claims.AccountId,
            request.RecoveryCredentialId.Trim(),
            DecodeKey(request.RecoveryPublicKey, "recoveryPublicKey"),
            request.RecoveryVersion,
            cancellationToken);
    }

    /// <summary>
    /// A token without a client device id, such as one held by a machine, is rejected before any
    /// lookup.
    /// </summary>
    public async Task<DeviceMeResponse> GetCurrentDeviceAsync(
        string? bearerToken,
        CancellationToken cancellationToken = default)
    {
        var claims = ValidateBearer(bearerToken);
        if (claims.ClientDeviceId is null)
        {
            throw new DeviceAuthException("client_principal_required", "This endpoint is for client devices.");
        }
        return await _database.GetDeviceAsync(claims.AccountId, claims.ClientDeviceId, cancellationToken)
            ?? throw new DeviceAuthException("device_not_found", "device no longer exists.");
    }

    /// <summary>
    /// The context must grant account.read before the name is read. A missing account becomes
    /// account_not_found.
    /// </summary>
    public async Task<string> GetAccountDisplayNameAsync(
        AuthorizedAccountContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Demand("account.read");
        return await _database.GetAccountDisplayNameAsync(context.AccountId, cancellationToken)
            ?? throw new DeviceAuthException("account_not_found", "The account does not exist.");
    }

    /// <summary>
    /// All devices of the token's account are loaded, filtered to client products, and then
    /// overlaid with live presence when a provider is given.
    /// </summary>
    public async Task<DeviceListResponse> ListDevicesAsync(
        string? bearerToken,
        Func<string, IReadOnlyDictionary<string, DeviceRuntimePresence>>? presenceProvider = null,
        CancellationToken cancellationToken = default)
    {
        var claims = ValidateBearer(bearerToken);
        var devices = await _database.ListDevicesAsync(claims.AccountId, cancellationToken);
        // The provider is called at most once, with the account id. Without a provider, or when it
        // returns null, every device falls back to stored data.
        var presence = presenceProvider?.Invoke(claims.AccountId);
        return new DeviceListResponse(devices
            .Where(device => DevicePrincipalKinds.IsClientProduct(device.Product))
            .Select(device => {
                DeviceRuntimePresence? value = null;
                // When presence exists for the device, Online and LastActiveAtMs come from it.
                // Otherwise Online stays as stored and LastActiveAtMs is null. The current device
                // is matched on the client device id, or on the principal id when there is none.
                var hasPresence = presence is not null && presence.TryGetValue(device.DeviceId, out value);
                return device with
                {
                    IsCurrentDevice = device.DeviceId == (claims.ClientDeviceId ?? claims.PrincipalId),
                    Online = hasPresence ? value!.Online : device.Online,
                    LastActiveAtMs = hasPresence ? value!.LastActiveAtMs : null
                };
            })
            .ToArray());
    }

    public async Task<MachineListResponse> ListMachinesAsync(
        string? bearerToken,
        CancellationToken cancellationToken = default)
    {
        // Any active principal of the account may list machines here, whatever its kind.
        var claims = ValidateBearer(bearerToken);
        return new MachineListResponse(await _database.ListMachinesAsync(claims.AccountId, cancellationToken));
    }

    /// <summary>
    /// Lists machines of an account that a caller has already authorized.
    /// </summary>
    public async Task<MachineListResponse> ListMachinesAsync(
        AuthorizedAccountContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The context must grant machines.read before the account's machines are read.
        context.Demand("machines.read");
        return new MachineListResponse(
            await _database.ListMachinesAsync(context.AccountId, cancellationToken));
    }
    /// <summary>
    /// Lists account machines for an installation-owned cloud project.
    /// Callers must validate the project-owner secret outside this overload.
    /// </summary>
    public Task<MachineListResponse> ListMachinesForAccountAsync(
        string accountId,
        CancellationToken cancellationToken = default)
    {
        // The check runs synchronously, so a blank id throws at call time instead of inside the
        // returned task. That is why the work is split into a separate async method.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        return ListMachinesForAccountCoreAsync(accountId, cancellationToken);
    }

    private async Task<MachineListResponse> ListMachinesForAccountCoreAsync(
        string accountId,
        CancellationToken cancellationToken)
    {
        return new MachineListResponse(
            await _database.ListMachinesAsync(accountId, cancellationToken));
    }

    /// <summary>
    /// A broker token is issued only when the browser's context still matches the principal's
    /// current state in the database.
    /// </summary>
    public async Task<string> IssueBrowserBrokerTokenAsync(
        AuthorizedAccountContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Demand("account.read");

        // A client context without a device id is refused. This path throws
        // AccountAuthorizationException, while the checks below throw DeviceAuthException.
        if (!context.IsClient || string.IsNullOrWhiteSpace(context.ClientDeviceId))
        {
            throw new AccountAuthorizationException(
                "client_principal_required",
                "A browser session must belong to a client principal.");
        }

        // Current claims are reloaded so the comparison below and the new token use database
        // state, not the context's copy.
        var claims = await _database.GetPrincipalClaimsAsync(
            context.AccountId,
            context.PrincipalId,
            cancellationToken) ?? throw new DeviceAuthException(
            "principal_not_found",
            "The browser principal is no longer active.");

        // Any difference fails. For example, a context with CredentialVersion 3 against a stored 4
        // gives stale_browser_session.
        if (!string.Equals(claims.ClientDeviceId, context.ClientDeviceId, StringComparison.Ordinal) ||
            claims.AccountSecurityVersion != context.AccountSecurityVersion ||
            claims.CredentialVersion != context.CredentialVersion ||
            claims.PolicyVersion != context.PolicyVersion)
        {
            throw new DeviceAuthException(
                "stale_browser_session",
                "The browser session no longer matches the current account security state.");
        }

        // Only the token is returned and its expiry is dropped. These claims get no DPoP
        // thumbprint here, unlike in IssueTokensAsync.
        return _jwt.IssueAccessToken(claims).Item1;
    }

    public async Task<bool> MachineBelongsToBearerAccountAsync(
        string? bearerToken,
        string machineId,
        CancellationToken cancellationToken = default)
    {
        // Any active principal kind may ask. The answer only concerns the token's own account.
        var claims = ValidateBearer(bearerToken);
        return await _database.MachineBelongsToAccountAsync(claims.AccountId, machineId, cancellationToken);
    }

    /// <summary>
    /// Authorizes a machine belonging to an already-authenticated account context.
    /// The caller has already verified account.read through AuthorizedAccountContext.
    /// </summary>
    public Task<bool> MachineBelongsToAuthorizedAccountAsync(
        string authorizedAccountId,
        string machineId,
        CancellationToken cancellationToken = default)
    {
        // Both ids must be non-blank. The database task is returned directly, with no bearer check
        // here.
        ArgumentException.ThrowIfNullOrWhiteSpace(authorizedAccountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        return _database.MachineBelongsToAccountAsync(authorizedAccountId, machineId, cancellationToken);
    }

    /// <summary>
    /// Only a client may reorder machines. The list goes to the database as given.
    /// </summary>
    public async Task<bool> SetMachinePriorityOrderAsync(
        string? bearerToken,
        IReadOnlyList<string> machineIds,
        CancellationToken cancellationToken = default)
    {
        var claims = ValidateBearer(bearerToken);
        if (!string.Equals(claims.PrincipalKind, "client", StringComparison.Ordinal))
        {
            throw new DeviceAuthException("client_principal_required", "Only a client device can arrange machines.");
        }
        return await _database
            .SetMachinePriorityOrderAsync(claims.AccountId, machineIds, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Only a client may edit settings, and only for a machine in its own account.
    /// </summary>
    public async Task<bool> UpdateMachineSettingsAsync(
        string? bearerToken,
        string machineId,
        string? displayName,
        string? projectRoot,
        CancellationToken cancellationToken = default)
    {
        var claims = ValidateBearer(bearerToken);
        if (!string.Equals(claims.PrincipalKind, "client", StringComparison.Ordinal))
        {
            throw new DeviceAuthException("client_principal_required", "Only a client device can update machine settings.");
        }
        // A foreign or unknown machine returns false, the same result as a failed update.
        if (!await _database.MachineBelongsToAccountAsync(claims.AccountId, machineId, cancellationToken)
            .ConfigureAwait(false))
        {
            return false;
        }
        // A null name or root is passed through unchanged. How nulls are applied is decided by the
        // database.
        return await _database.UpdateMachineSettingsAsync(
            claims.AccountId,
            machineId,
            displayName,
            projectRoot,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> RevokeDeviceAsync(
        string? bearerToken,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        // Any active principal of the account may revoke, since no kind check is made.
        var claims = ValidateBearer(bearerToken);
        return await _database.RevokeDeviceAsync(claims.AccountId, deviceId, cancellationToken);
    }

    public async Task<bool> RevokeMachineAsync(
        string? bearerToken,
        string machineId,
        CancellationToken cancellationToken = default)
    {
        var claims = ValidateBearer(bearerToken);
        // Only a client may disconnect a machine.
        if (!string.Equals(claims.PrincipalKind, "client", StringComparison.Ordinal))
        {
            throw new DeviceAuthException("client_principal_required", "Only a client device can disconnect a machine.");
        }

        return await _database.RevokeMachineAsync(claims.AccountId, machineId, cancellationToken);
    }

    /// <summary>
    /// No bearer token is involved. The three ids are only required to be non-blank before the
    /// database reconciles the host instance's machines.
    /// </summary>
    public async Task ReconcileHostInstanceMachinesAsync(
        string accountId,
        string hostInstanceId,
        string keepMachineId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(hostInstanceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(keepMachineId);
        await _database
            .ReconcileHostInstanceMachinesAsync(accountId, hostInstanceId, keepMachineId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Passes straight to the database with no argument checks.
    /// </summary>
    public Task<string?> FindActiveMachineForHostInstanceAsync(
        string accountId,
        string hostInstanceId,
        CancellationToken cancellationToken = default)
        => _database.FindActiveMachineForHostInstanceAsync(accountId, hostInstanceId, cancellationToken);

    /// <summary>
    /// Passes straight to the database with no argument checks.
    /// </summary>
    public Task<bool> ReplaceBundledLocalMachineAsync(
        string accountId,
        string replacedMachineId,
        string replacementMachineId,
        CancellationToken cancellationToken = default)
        => _database.ReplaceBundledLocalMachineAsync(
            accountId,
            replacedMachineId,
            replacementMachineId,
            cancellationToken);

    public async Task<bool> RenameDeviceAsync(
        string? bearerToken,
        string deviceId,
        string? label,
        CancellationToken cancellationToken = default)
    {
        var claims = ValidateBearer(bearerToken);
        // A blank label becomes null and any other label is trimmed.
        var normalized = string.IsNullOrWhiteSpace(label) ? null : label.Trim();
        return await _database.RenameDeviceAsync(claims.AccountId, deviceId, normalized, cancellationToken);
    }

    public async Task<bool> RegisterPushTokenAsync(
        string? bearerToken,
        string? token,
        string? provider,
        CancellationToken cancellationToken = default)
    {
        var claims = ValidateBearer(bearerToken);
        // Blank values become null. The provider is also lowercased, so " Abc " is stored as
        // "abc".
        var normalizedToken = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        var normalizedProvider = string.IsNullOrWhiteSpace(provider)
            ? null
            : provider.Trim().ToLowerInvariant();
        return await _database.SetDevicePushTokenAsync(
            claims.AccountId,
            claims.ClientDeviceId ?? claims.PrincipalId,
            normalizedToken,
            normalizedProvider,
            cancellationToken);
    }

    /// <summary>
    /// Passes straight to the database for the given account and device ids.
    /// </summary>
    public Task<IReadOnlyList<DevicePushTarget>> ListPushTargetsAsync(
        string accountId,
        IReadOnlyCollection<string> deviceIds,
        CancellationToken cancellationToken = default)
    {
        return _database.ListPushTargetsAsync(accountId, deviceIds, cancellationToken);
    }

    /// <summary>
    /// Token and argument exceptions become invalid_token. The principal_revoked exception is not
    /// matched by the filter and passes through unchanged, and other exception types also
    /// propagate.
    /// </summary>
    public DeviceAuthClaims ValidateBearer(string? bearerToken)
    {
        try
        {
            // A null header is raised as ArgumentException inside the try, so the filter turns it
            // into invalid_token.
            var token = ExtractBearer(bearerToken ?? throw new ArgumentException("bearer token is required.", nameof(bearerToken)));
            var claims = _jwt.ValidateAccessToken(token);
            // A cryptographically valid token is still refused once the database reports its
            // principal inactive.
            if (!_database.IsPrincipalActive(claims))
            {
                throw new DeviceAuthException("principal_revoked", "This client or machine credential has been revoked.");
            }
            return claims;
        }
        catch (Exception exception) when (
            exception is Microsoft.IdentityModel.Tokens.SecurityTokenException or ArgumentException)
        {
            throw new DeviceAuthException("invalid_token", "access token is invalid.");
        }
    }

    /// <summary>
    /// Claims are reloaded, stamped with the thumbprint, and used for the access token. A new
    /// refresh token is then stored with the same thumbprint and an expiry counted from now.
    /// </summary>
    private async Task<DeviceSessionResponse> IssueTokensAsync(
        string accountId,
        string principalId,
        string dpopJkt,
        CancellationToken cancellationToken)
    {
        // A principal that no longer exists stops issuance before any token is made.
        var claims = await _database.GetPrincipalClaimsAsync(accountId, principalId, cancellationToken)
            ?? throw new DeviceAuthException("principal_not_found", "The enrolled principal no longer exists.");
        // The with-expression yields a new claims record that carries the DPoP binding into the
        // access token.
        claims = claims with { DpopJwkThumbprint = dpopJkt };

        var (accessToken, expiresInSeconds) = _jwt.IssueAccessToken(claims);
        // The refresh token is generated here and stored only after the access token has been
        // issued.
        var refreshToken = DeviceAuthDatabase.CreateRefreshToken();
        var refreshExpiresAt = DateTimeOffset.UtcNow.Add(_options.RefreshTokenLifetime);
        await _database.StoreRefreshTokenAsync(
            accountId, principalId, refreshToken, dpopJkt, refreshExpiresAt, cancellationToken);

        return new DeviceSessionResponse(
            accountId,
            principalId,
            accessToken,
            refreshToken,
            expiresInSeconds,
            claims.Scopes,
            claims.PrincipalKind,
            claims.ClientDeviceId,
            claims.MachineId,
            "DPoP");
    }

    private void VerifyTimestamp(long timestampMs)
    {
        // The absolute difference is used, so a timestamp ahead of or behind server time is
        // treated the same.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // For example, with a 5-minute skew (300,000 ms), a difference of 300,000 passes and
        // 300,001 fails.
        if (Math.Abs(now - timestampMs) > (long)_options.SignatureClockSkew.TotalMilliseconds)
        {
            throw new DeviceAuthException("invalid_timestamp", "timestamp is outside the allowed clock skew.");
        }
    }

    /// <summary>
    /// Only FormatException is mapped to invalid_public_key. A decoded value of the wrong length
    /// gets its own message.
    /// </summary>
    private static byte[] DecodeKey(string encoded, string field)
    {
        byte[] value;
        try
        {
            value = Base64Codec.Decode(encoded);
        }
        catch (FormatException)
        {
            throw new DeviceAuthException("invalid_public_key", $"{field} is not valid base64.");
        }
        if (value.Length != 32)
        {
            throw new DeviceAuthException("invalid_public_key", $"{field} must contain 32 bytes.");
        }
        return value;
    }

    /// <summary>
    /// Same pattern as DecodeKey, but for 64-byte signatures with the invalid_signature code.
    /// </summary>
    private static byte[] DecodeSignature(string encoded)
    {
        byte[] value;
        try
        {
            value = Base64Codec.Decode(encoded);
        }
        catch (FormatException)
        {
            throw new DeviceAuthException("invalid_signature", "signature is not valid base64.");
        }
        if (value.Length != 64)
        {
            throw new DeviceAuthException("invalid_signature", "signature must contain 64 bytes.");
        }
        return value;
    }

    private static string RequireIdentifier(string? value, string field, int maxLength)
    {
        // Length is checked after trimming, so whitespace-only input counts as empty and fails.
        var normalized = value?.Trim();
        if (string.IsNullOrEmpty(normalized) || normalized.Length > maxLength)
        {
            throw new DeviceAuthException("invalid_request", $"{field} must contain 1 to {maxLength} characters.");
        }
        return normalized;
    }

    /// <summary>
    /// A blank product defaults to "dramenex-code". Any non-client product is rejected, so account
    /// creation and recovery never enroll machines.
    /// </summary>
    private static string NormalizeClientProduct(string? product)
    {
        var normalized = string.IsNullOrWhiteSpace(product) ? "dramenex-code" : product.Trim();
        // The trimmed value is both checked and returned, so " x " and "x" behave the same.
        if (!DevicePrincipalKinds.IsClientProduct(normalized))
        {
            throw new DeviceAuthException("client_principal_required", "Account creation and recovery enroll client principals only.");
        }
        return normalized;
    }

    /// <summary>
    /// Strips a case-insensitive "Bearer " or "DPoP " prefix, so "dpop abc " yields "abc". A value
    /// with no prefix is used whole after trimming.
    /// </summary>
    private static string ExtractBearer(string headerValue)
    {
        foreach (var prefix in new[] { "Bearer ", "DPoP " })
        {
            if (headerValue.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return headerValue[prefix.Length..].Trim();
            }
        }
        return headerValue.Trim();
    }
}
