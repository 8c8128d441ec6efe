using System.Security.Cryptography;
using System.Text;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Crypto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sodium;
using Xunit;

namespace Dramenex.Auth.Tests;

public sealed partial class DeviceAuthServiceTests
{
    // A pending activation redeems once with the nonce signed by its workflow signing key; a wrong
    // signature and a second redeem are refused.
    [Fact]
    public async Task WorkflowCreatorActivationRedeemsOnceWithItsSignedNonce()
    {
        // The account's own keys are not used again; the activation is bound by the separate
        // workflow signing key below.
        var created = await _auth.CreateAccountAsync(SignedCreate(PublicKeyAuth.GenerateKeyPair(), PublicKeyAuth.GenerateKeyPair()));
        var signing = PublicKeyAuth.GenerateKeyPair();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        const string nonce = "nonce-0123456789abcdef0123456789abcdef012345";
        await using (var db = await _services.GetRequiredService<IDbContextFactory<CellDbContext>>().CreateDbContextAsync())
        {
            // Only the SHA-256 of the nonce is stored, so the redeem calls present the plain
            // nonce. Both expiries sit a minute ahead and CreatedAt just before now, which keeps
            // the row pending and valid.
            db.WorkflowCreatorActivations.Add(new CellWorkflowCreatorActivation
            {
                Id = "wfa_0123456789abcdef", AccountId = created.AccountId, CodePrincipalId = created.DeviceId, CodeDeviceId = created.DeviceId,
                LaunchTicketId = "ticket-1", ApplicationId = "app.dramenex-workflow-designer", HostInstanceId = "hst_0123456789abcdefghij",
                WorkflowSigningPublicKey = Base64Codec.EncodeUrl(signing.PublicKey), WorkflowKeyExchangePublicKey = Base64Codec.EncodeUrl(PublicKeyBox.GenerateKeyPair().PublicKey), WorkflowDpopPublicKey = "{}",
                NonceHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(nonce))),
                State = CellWorkflowCreatorActivationStates.Pending, ExpiresAt = now + 60_000, NonceExpiresAt = now + 60_000, CreatedAt = now - 1,
            });
            await db.SaveChangesAsync();
        }
        // The signed message covers the activation id, the nonce and the timestamp. Signing the
        // same message with a fresh key gives the forged case.
        string Sign(byte[] key) => Base64Codec.EncodeUrl(PublicKeyAuth.SignDetached(
            Encoding.UTF8.GetBytes(DeviceSignature.BuildWorkflowCreatorActivationMessage("wfa_0123456789abcdef", nonce, now)), key));

        var forged = await Assert.ThrowsAsync<DeviceAuthException>(() => _database.RedeemWorkflowCreatorActivationAsync(
            "wfa_0123456789abcdef", nonce, now, Sign(PublicKeyAuth.GenerateKeyPair().PrivateKey), CancellationToken.None));
        Assert.Equal("workflow_activation_signature_invalid", forged.Code);
        // A refused signature leaves the activation pending, so the correct one still redeems
        // after it.
        var binding = await _database.RedeemWorkflowCreatorActivationAsync("wfa_0123456789abcdef", nonce, now, Sign(signing.PrivateKey), CancellationToken.None);
        Assert.Equal((created.AccountId, created.DeviceId), (binding.AccountId, binding.CodeDeviceId));
        // The first success consumes the activation, so the same valid signature is refused.
        await Assert.ThrowsAsync<DeviceAuthException>(() => _database.RedeemWorkflowCreatorActivationAsync(
            "wfa_0123456789abcdef", nonce, now, Sign(signing.PrivateKey), CancellationToken.None));
    }
}
