using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Crypto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Sodium;
using Xunit;

namespace Dramenex.Auth.Tests;

/// <summary>Device sign-in, refresh and pairing through DeviceAuthService over a real SQLite cell database.</summary>
public sealed partial class DeviceAuthServiceTests : IDisposable
{
    static readonly Uri RefreshUri = new("https://auth.test/v1/auth/refresh");
    readonly string _home = Directory.CreateTempSubdirectory("dramenex-auth-").FullName;
    readonly ServiceProvider _services;
    readonly DeviceAuthService _auth;
    readonly JwtAccessTokenService _jwt;
    readonly DeviceAuthDatabase _database;

    public DeviceAuthServiceTests()
    {
        var cell = new CellDatabaseOptions { HomeDirectory = _home, DatabasePath = Path.Combine(_home, "dramenex.db") };
        // The key lives only for this constructor; the options keep its PKCS#8 export as base64.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var options = Options.Create(new DeviceAuthOptions { JwtSigningKeyPkcs8 = Convert.ToBase64String(key.ExportPkcs8PrivateKey()) });
        _services = new ServiceCollection().AddDramenexCellDatabase(cell).BuildServiceProvider();
        var contexts = _services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        // EnsureCreated builds the schema straight from the model, with no migrations, on a fresh
        // file per test.
        using (var db = contexts.CreateDbContext()) db.Database.EnsureCreated();
        _database = new DeviceAuthDatabase(contexts);
        _jwt = new JwtAccessTokenService(options);
        _auth = new DeviceAuthService(new DeviceSignatureVerifier(options), _jwt, _database, new DpopProofService(_database), options);
    }

    public void Dispose()
    {
        _services.Dispose();
        _jwt.Dispose();
        // Pooled connections hold dramenex.db open, and the directory delete needs it closed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_home, recursive: true);
    }

    static string B64(byte[] value) => Base64Codec.Encode(value);

    static CreateAccountRequest SignedCreate(KeyPair signing, KeyPair dpop, string accountName = "Ada")
    {
        var exchange = PublicKeyBox.GenerateKeyPair().PublicKey;
        var recovery = PublicKeyAuth.GenerateKeyPair().PublicKey;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The fields and their order must match what CreateAccountAsync rebuilds from the request.
        // "rc-1" and "1" mirror the request's arguments, and changing either side alone breaks the
        // signature.
        var message = string.Join("\n", "dramenex-auth-v3-native-create-account", accountName, now.ToString(),
            B64(signing.PublicKey), B64(exchange), "rc-1", B64(recovery), "1", B64(dpop.PublicKey));
        var signature = PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), signing.PrivateKey);
        return new CreateAccountRequest(accountName, B64(signing.PublicKey), B64(exchange), "rc-1", B64(recovery), 1, now,
            B64(signature), "dramenex-code", "laptop", B64(dpop.PublicKey));
    }

    static DeviceSessionRequest SignedSession(KeyPair signing, KeyPair dpop)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var message = DeviceSignature.BuildCanonicalMessage("dramenex-code", now, signing.PublicKey, dpop.PublicKey);
        var signature = PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), signing.PrivateKey);
        return new DeviceSessionRequest(B64(signing.PublicKey), now, B64(signature), "dramenex-code", "laptop", DpopPublicKey: B64(dpop.PublicKey));
    }

    [Fact]
    public async Task NativeAccountOpensSessionWhoseEs256TokenValidatesAgainstJwks()
    {
        var signing = PublicKeyAuth.GenerateKeyPair();
        var dpop = PublicKeyAuth.GenerateKeyPair();
        var created = await _auth.CreateAccountAsync(SignedCreate(signing, dpop));

        var session = await _auth.OpenDeviceSessionAsync(SignedSession(signing, dpop));

        Assert.Equal(created.AccountId, session.AccountId);
        Assert.Equal(created.DeviceId, session.DeviceId);
        // ValidateBearer accepts the token both with the "DPoP " scheme prefix and bare, as the
        // refresh test below uses it.
        var claims = _auth.ValidateBearer("DPoP " + session.AccessToken);
        Assert.Equal(created.AccountId, claims.AccountId);
        Assert.Equal(DpopProofService.JwkThumbprint(dpop.PublicKey), claims.DpopJwkThumbprint);
        var header = new JwtSecurityTokenHandler().ReadJwtToken(session.AccessToken).Header;
        // The service publishes exactly one key, and the token header must name it by kid.
        var jwk = Assert.Single(_jwt.GetPublicJwks().Keys);
        Assert.Equal(("ES256", jwk.Kid), (header.Alg, header.Kid));
        Assert.Equal("ES256", jwk.Alg);
        Assert.Equal("Ada", await _auth.GetAccountDisplayNameAsync(new AccountAuthorizationPolicy().Create(claims)));
    }

    [Fact]
    public async Task RefreshRotatesWithDpopProofAndRefusesReplays()
    {
        var dpop = PublicKeyAuth.GenerateKeyPair();
        var created = await _auth.CreateAccountAsync(SignedCreate(PublicKeyAuth.GenerateKeyPair(), dpop));
        var proof = DpopProofService.Create("POST", RefreshUri, null, dpop.PublicKey, dpop.PrivateKey);

        var refreshed = await _auth.RefreshAsync(new DeviceRefreshRequest(created.RefreshToken), proof, "POST", RefreshUri);

        Assert.NotEqual(created.RefreshToken, refreshed.RefreshToken);
        Assert.Equal(created.AccountId, _auth.ValidateBearer(refreshed.AccessToken).AccountId);
        // The same proof again, even with the fresh refresh token, is a replay.
        var replay = await Assert.ThrowsAsync<DeviceAuthException>(() =>
            _auth.RefreshAsync(new DeviceRefreshRequest(refreshed.RefreshToken), proof, "POST", RefreshUri));
        Assert.Equal("dpop_proof_replayed", replay.Code);
        // The consumed refresh token is spent.
        var fresh = DpopProofService.Create("POST", RefreshUri, null, dpop.PublicKey, dpop.PrivateKey);
        var spent = await Assert.ThrowsAsync<DeviceAuthException>(() =>
            _auth.RefreshAsync(new DeviceRefreshRequest(created.RefreshToken), fresh, "POST", RefreshUri));
        Assert.Equal("invalid_refresh_token", spent.Code);
        // A proof from another key does not match the token's binding.
        var other = PublicKeyAuth.GenerateKeyPair();
        var foreign = DpopProofService.Create("POST", RefreshUri, null, other.PublicKey, other.PrivateKey);
        await Assert.ThrowsAsync<DeviceAuthException>(() =>
            _auth.RefreshAsync(new DeviceRefreshRequest(refreshed.RefreshToken), foreign, "POST", RefreshUri));
    }

    [Fact]
    public async Task WrongSignaturesAndReplayedSessionProofsAreRefused()
    {
        var signing = PublicKeyAuth.GenerateKeyPair();
        var dpop = PublicKeyAuth.GenerateKeyPair();
        // Renaming after signing changes the signed message, so the otherwise valid request is
        // refused.
        var forged = SignedCreate(signing, dpop) with { AccountName = "Mallory" };
        var badCreate = await Assert.ThrowsAsync<DeviceAuthException>(() => _auth.CreateAccountAsync(forged));
        Assert.Equal("invalid_signature", badCreate.Code);

        await _auth.CreateAccountAsync(SignedCreate(signing, dpop));
        var request = SignedSession(signing, dpop);
        await _auth.OpenDeviceSessionAsync(request);
        // A byte-identical session request is refused, and it reports invalid_signature rather
        // than a replay code.
        var replay = await Assert.ThrowsAsync<DeviceAuthException>(() => _auth.OpenDeviceSessionAsync(request));
        Assert.Equal("invalid_signature", replay.Code);
        // A correctly signed request from a key no account enrolled is refused with its own code.
        var unknown = await Assert.ThrowsAsync<DeviceAuthException>(() =>
            _auth.OpenDeviceSessionAsync(SignedSession(PublicKeyAuth.GenerateKeyPair(), dpop)));
        Assert.Equal("client_enrollment_required", unknown.Code);
    }

    [Fact]
    public async Task PairingIsCreatedClaimedAndApprovedIntoANewDevice()
    {
        var created = await _auth.CreateAccountAsync(SignedCreate(PublicKeyAuth.GenerateKeyPair(), PublicKeyAuth.GenerateKeyPair()));
        var pairings = new DevicePairingService(_database, _jwt);
        var pairing = await pairings.CreateAsync(created.AccountId, created.DeviceId);
        var newDevice = PublicKeyAuth.GenerateKeyPair();
        var exchange = PublicKeyBox.GenerateKeyPair().PublicKey;

        var claimed = await pairings.ClaimAsync(pairing.PairingId,
            new ClaimDevicePairingRequest(pairing.ClaimSecret, B64(newDevice.PublicKey), B64(exchange), "dramenex-mobile", "phone", "ios"));
        Assert.Equal("claimed", claimed.State);
        // This picks a six-digit code that is certain to differ from the real one.
        var wrongCode = claimed.VerificationCode == "000000" ? "000001" : "000000";
        var mismatch = await Assert.ThrowsAsync<DevicePairingException>(() => pairings.ApproveAsync(pairing.PairingId,
            created.AccountId, created.DeviceId, new ApproveDevicePairingRequest(wrongCode, B64(new byte[48]))));
        Assert.Equal("verification_code_mismatch", mismatch.Code);
        var approved = await pairings.ApproveAsync(pairing.PairingId, created.AccountId, created.DeviceId,
            new ApproveDevicePairingRequest(claimed.VerificationCode!, B64(new byte[48])));
        Assert.Equal("approved", approved.State);

        // Once approved, polling with the claim secret yields the new device's id.
        var polled = await pairings.PollForClaimantAsync(pairing.PairingId, new PollDevicePairingRequest(pairing.ClaimSecret));
        Assert.NotNull(polled.DeviceId);
        var dpop = PublicKeyAuth.GenerateKeyPair();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var message = DeviceSignature.BuildCanonicalMessage("dramenex-mobile", now, newDevice.PublicKey, dpop.PublicKey);
        // The new device signs with its own key under the client id it claimed with, and the
        // session lands on the approving account.
        var session = await _auth.OpenDeviceSessionAsync(new DeviceSessionRequest(B64(newDevice.PublicKey), now,
            B64(PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), newDevice.PrivateKey)), "dramenex-mobile", "phone",
            DpopPublicKey: B64(dpop.PublicKey)));
        Assert.Equal((created.AccountId, polled.DeviceId), (session.AccountId, session.DeviceId));
    }
}
