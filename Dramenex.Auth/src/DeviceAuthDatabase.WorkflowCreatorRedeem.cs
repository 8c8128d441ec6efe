using System.Security.Cryptography;
using System.Text;
using Dramenex.Crypto;
using Microsoft.EntityFrameworkCore;
using Sodium;

namespace Dramenex.Auth;

/// <summary>The account and Code device that a redeemed Workflow Creator activation binds.</summary>
public sealed record WorkflowCreatorActivationBinding(string AccountId, string? CodeDeviceId);

public sealed partial class DeviceAuthDatabase
{
    private const string RedeemedActivationState = "redeemed";

    /// <summary>
    /// Redeems a pending activation once: the nonce must hash to the stored one before the nonce
    /// expires, the timestamp must lie between creation and nonce expiry, and the signature must
    /// verify with the activation's workflow signing key over the activation message. The consume
    /// is a conditional update, so of two concurrent redeems only one succeeds. In the same
    /// transaction the activation's signing and key-exchange keys are enrolled as a Workflow Designer
    /// client of the account, as a completed device pairing enrolls one, and the activation records
    /// that principal and device, so the designer opens its session with the DPoP key it bound.
    /// </summary>
    public async Task<WorkflowCreatorActivationBinding> RedeemWorkflowCreatorActivationAsync(
        string activationId, string nonce, long timestampMs, string signature, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await using var db = await OpenAsync(cancellationToken);
        var activation = await db.WorkflowCreatorActivations.AsNoTracking()
            .SingleOrDefaultAsync(a => a.Id == activationId, cancellationToken);
        if (activation is null || activation.State != "pending" || activation.RevokedAt != null
            || activation.ConsumedAt != null || activation.ExpiresAt <= now || activation.NonceExpiresAt <= now)
            throw new DeviceAuthException("workflow_activation_invalid", "The activation is unknown, used or expired.");
        var nonceHash = Encoding.ASCII.GetBytes(Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(nonce))));
        if (!CryptographicOperations.FixedTimeEquals(nonceHash, Encoding.ASCII.GetBytes(activation.NonceHash))
            || timestampMs < activation.CreatedAt || timestampMs > activation.NonceExpiresAt)
            throw new DeviceAuthException("workflow_activation_invalid", "The activation nonce or timestamp does not match.");
        bool verified;
        try
        {
            var message = Encoding.UTF8.GetBytes(DeviceSignature.BuildWorkflowCreatorActivationMessage(activationId, nonce, timestampMs));
            var publicKey = Base64Codec.DecodeUrl(activation.WorkflowSigningPublicKey);
            var signatureBytes = Base64Codec.DecodeUrl(signature);
            verified = publicKey.Length == 32 && signatureBytes.Length == 64
                && PublicKeyAuth.VerifyDetached(signatureBytes, message, publicKey);
        }
        catch (FormatException)
        {
            verified = false;
        }
        if (!verified)
            throw new DeviceAuthException("workflow_activation_signature_invalid", "The activation signature does not verify.");
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        var (principal, device) = AddClient(db, activation.AccountId, Base64Codec.DecodeUrl(activation.WorkflowSigningPublicKey),
            Base64Codec.DecodeUrl(activation.WorkflowKeyExchangePublicKey), "dramenex-workflow-designer", null, DateTimeOffset.UtcNow);
        var consumed = await db.WorkflowCreatorActivations
            .Where(a => a.Id == activationId && a.State == "pending" && a.ConsumedAt == null && a.RevokedAt == null)
            .ExecuteUpdateAsync(update => update
                .SetProperty(a => a.ConsumedAt, (long?)now)
                .SetProperty(a => a.State, RedeemedActivationState)
                .SetProperty(a => a.WorkflowPrincipalId, principal.Id)
                .SetProperty(a => a.WorkflowDeviceId, device.Id), cancellationToken);
        if (consumed != 1)
            throw new DeviceAuthException("workflow_activation_invalid", "The activation is unknown, used or expired.");
        await SaveEnrollmentAsync(db, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return new WorkflowCreatorActivationBinding(activation.AccountId, activation.CodeDeviceId);
    }
}
