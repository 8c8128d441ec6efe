using System.Security.Cryptography;
using System.Text;
using Dramenex.Contracts.Execution;
using Xunit;

namespace Dramenex.Code.Server.Tests;

public sealed partial class ExecutionTests
{
    // The pinned start of a claimed native command: once its admission is bound and its at-start
    // cleanup pin stored, it turns running under the claim (which becomes the lock owner); a
    // command whose admission names no resource slot is refused by the launch guard before any
    // launch, ending cancelled with the guard's code and no claim.
    [Fact]
    public async Task PinnedStartRunsTheAdmittedCommandAndTheLaunchGuardDeniesOneWithoutASlot()
    {
        var (client, machineId) = await ClientWithSessionOnPairedMachineAsync();
        var executions = new DurableExecutionStore(Contexts);

        async Task<(ExecutionNativeAtStartCleanupPin Pin, string ClaimId, string ExecutionId)> AdmittedAsync(string key, int slots)
        {
            var submitted = await executions.SubmitAsync(new DurableExecutionSubmit(client.AccountId, machineId, "env_1", key, "dramenex-native-work-v1", ".", 1000, "ses_1", "prn_1"), CancellationToken.None);
            var claim = (await executions.ClaimExecutionFencedAsync(client.AccountId, machineId, submitted.Id, TimeSpan.FromMinutes(1), CancellationToken.None))!;
            const string identity = """{"workId":"work_1"}""";
            var startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The slot count is the variable under test: 1 admits the command, 0 is what the
            // launch guard refuses.
            using (var db = Contexts.CreateDbContext())
            {
                // As the admission lease binding leaves a claimed command.
                var row = db.CommandExecutions.Single(item => item.Id == submitted.Id);
                (row.ExecutionProfile, row.WorkIdentityJson, row.InvocationDigest, row.CanonicalWorkPlanDigest) = ("durable-v1", identity, Digest("invocation"), Digest("plan"));
                (row.ExecutionResultId, row.SourceTrust) = (submitted.Id, "untrusted");
                (row.NativeAdmissionClaimId, row.NativeAdmissionLeaseId, row.StartedAt, row.RequiredResourceSlotCount) = (claim.ClaimId, "wlease_" + key, startedAt, slots);
                db.SaveChanges();
            }
            var pin = new ExecutionNativeAtStartCleanupPin
            {
                ContractVersion = ExecutionNativeAtStartCleanupPinProtocol.ContractVersion, AccountId = client.AccountId, MachineId = machineId,
                TargetId = "env_1", ExecutionId = submitted.Id, RunId = "run_1", AttemptId = "att_1", OperationId = key, Fence = "native-v1:1:" + Digest("generation"),
                ClaimId = claim.ClaimId, AdmissionLeaseId = "wlease_" + key, AdmissionReservationDigest = Digest("reservation"), GrantId = "grant_1",
                GrantGeneration = Digest("generation"), MachineBindingGeneration = "gen_1", WorkIdentityDigest = Digest(identity),
                PayloadHash = submitted.PayloadHash!, CanonicalWorkPlanDigest = Digest("plan"), InvocationDigest = Digest("invocation"), StartedAtUnixMilliseconds = startedAt,
            };
            // The pin must be stored under the claim before TryBeginWithPinAsync can start the
            // command.
            Assert.True(await executions.RecordStartPinAsync(client.AccountId, submitted.Id, claim.ClaimId, pin, CancellationToken.None));
            return (pin, claim.ClaimId, submitted.Id);
        }

        var admitted = await AdmittedAsync("op-run", 1);
        // A claim id other than the stored one does not start the command. It still starts with
        // the right claim next, so the refused call left it startable.
        Assert.False((await executions.TryBeginWithPinAsync(client.AccountId, admitted.ExecutionId, "clm_other", admitted.Pin, CancellationToken.None)).Started);
        var started = await executions.TryBeginWithPinAsync(client.AccountId, admitted.ExecutionId, admitted.ClaimId, admitted.Pin, CancellationToken.None);
        Assert.True(started.Started);
        using (var db = Contexts.CreateDbContext())
        {
            var row = db.CommandExecutions.Single(item => item.Id == admitted.ExecutionId);
            // The claim becomes the lock owner, and the stored pin digest is the pin's own
            // PinDigest.
            Assert.Equal(("running", admitted.ClaimId, admitted.Pin.PinDigest), (row.State, row.ExecutionLockOwner, row.AtStartCleanupPinDigest));
        }

        var unslotted = await AdmittedAsync("op-denied", 0);
        var denied = await executions.TryBeginWithPinAsync(client.AccountId, unslotted.ExecutionId, unslotted.ClaimId, unslotted.Pin, CancellationToken.None);
        Assert.Equal((false, true), (denied.Started, denied.DeniedBeforeLaunch));
        var cancelled = await executions.GetAsync(client.AccountId, unslotted.ExecutionId);
        // A denial before launch ends cancelled with the guard's code and the claim cleared.
        Assert.Equal(("cancelled", "external_enforcement_launch_guard_unavailable", null), (cancelled!.State, cancelled.ErrorCode, cancelled.ClaimId));
    }

    /// <summary>
    /// Yields "sha256:" followed by 64 lowercase hex characters.
    /// </summary>
    static string Digest(string value) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
