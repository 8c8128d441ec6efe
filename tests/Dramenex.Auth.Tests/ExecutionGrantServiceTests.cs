using System.Text;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sodium;
using Xunit;

namespace Dramenex.Auth.Tests;

/// <summary>Execution grants through ExecutionGrantService, issued by a client and claimed by a paired machine.</summary>
public sealed partial class DeviceAuthServiceTests
{
    /// <summary>
    /// A grant the account issues for a session whose environment sits on the paired machine
    /// validates for that machine. Once its stored expiry has passed, the same token is refused
    /// with invalid_execution_grant.
    /// </summary>
    [Fact]
    public async Task ExecutionGrantIsIssuedValidatedAndRefusedOnceExpired()
    {
        var client = await _auth.CreateAccountAsync(SignedCreate(PublicKeyAuth.GenerateKeyPair(), PublicKeyAuth.GenerateKeyPair()));
        var machineKey = PublicKeyAuth.GenerateKeyPair();
        var machines = new MachinePairingService(_database);
        var pairing = await machines.CreateAsync(new CreateMachinePairingRequest(B64(machineKey.PublicKey), B64(PublicKeyBox.GenerateKeyPair().PublicKey), "box", "linux", "/work"));
        var claimed = await machines.ClaimAsync(pairing.PairingId, client.AccountId, client.DeviceId, new ClaimMachinePairingRequest(pairing.ClaimSecret));
        // Pairing runs create, then claim, then approve. Approve takes the verification code that
        // the claim returned.
        await machines.ApproveAsync(pairing.PairingId, client.AccountId, client.DeviceId, new ApproveMachinePairingRequest(claimed.VerificationCode, B64(new byte[48])));
        var dpop = PublicKeyAuth.GenerateKeyPair();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The signed text binds the client name, the timestamp, the machine key and the DPoP key.
        // The request below must repeat the same values, or the signature will not match.
        var message = DeviceSignature.BuildCanonicalMessage("dramenex-daemon", now, machineKey.PublicKey, dpop.PublicKey);
        var machineSession = await _auth.OpenDeviceSessionAsync(new DeviceSessionRequest(B64(machineKey.PublicKey), now,
            B64(PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), machineKey.PrivateKey)), "dramenex-daemon", "box", DpopPublicKey: B64(dpop.PublicKey)));
        var policy = new AccountAuthorizationPolicy();
        var clientContext = policy.Create(_auth.ValidateBearer(client.AccessToken));
        var machineContext = policy.Create(_auth.ValidateBearer(machineSession.AccessToken));
        var contexts = _services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        using (var db = contexts.CreateDbContext())
        {
            // The environment names the machine's session machine id. That link is what lets the
            // machine validate a grant for this environment, as the assertion on MachineId shows.
            db.ExecutionEnvironments.Add(new() { Id = "env_1", AccountId = client.AccountId, Name = "box", MachineId = machineSession.MachineId, CreatedAt = 1, UpdatedAt = 1 });
            db.Projects.Add(new() { Id = "prj_1", AccountId = client.AccountId, Title = "p", CreatedAt = 1, UpdatedAt = 1 });
            db.Workspaces.Add(new() { Id = "wsp_1", AccountId = client.AccountId, ProjectId = "prj_1", ExecutionEnvironmentId = "env_1", Cwd = "/work", Title = "w", State = "ready", CreatedAt = 1, UpdatedAt = 1 });
            db.Sessions.Add(new() { Id = "ses_1", AccountId = client.AccountId, ProjectId = "prj_1", WorkspaceId = "wsp_1", ExecutionEnvironmentId = "env_1", Kind = "code", CreatedAt = 1, UpdatedAt = 1, LastActiveAt = 1 });
            db.SaveChanges();
        }
        var grants = new ExecutionGrantService(_database);

        // Scope is one capability and one path, /work, which is the workspace's Cwd.
        var issued = await grants.IssueAsync(clientContext, new IssueExecutionGrantRequest("prj_1", "wsp_1", "ses_1", "env_1", ["files.read"], ["/work"], [], 0));
        var validated = await grants.ValidateAsync(machineContext, new ValidateExecutionGrantRequest(issued.GrantToken, "files.read", 0));

        Assert.Equal((issued.GrantId, machineSession.MachineId), (validated.GrantId, validated.MachineId));
        using (var db = contexts.CreateDbContext())
        {
            var row = db.ExecutionGrants.Single();
            // Both timestamps move into the past so the grant is expired without waiting. IssuedAt
            // stays ten minutes before ExpiresAt.
            row.IssuedAt = DateTimeOffset.UtcNow.AddMinutes(-10);
            row.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1);
            db.SaveChanges();
        }
        // The token and capability are the same as in the passing call, so the moved expiry alone
        // accounts for the refusal.
        var expired = await Assert.ThrowsAsync<ExecutionGrantException>(() =>
            grants.ValidateAsync(machineContext, new ValidateExecutionGrantRequest(issued.GrantToken, "files.read", 0)));
        Assert.Equal("invalid_execution_grant", expired.Code);
    }
}
