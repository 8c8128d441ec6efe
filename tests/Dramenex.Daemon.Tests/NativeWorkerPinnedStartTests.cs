using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Xunit;

namespace Dramenex.Daemon.Tests;

/// <summary>
/// Drives ExecutionNativeWorkerHost against a store that logs each call, so the exact call sequence
/// shows which start path the host took.
/// </summary>
public class NativeWorkerPinnedStartTests
{
    // On Linux the worker takes a claimed command only through the pinned start: a start intent
    // the cell refuses starts nothing and leaves the record as it is; an accepted one whose
    // isolated scope cannot start (no systemd user manager and supervisor here) completes the
    // command failed native_process_scope_unavailable under its claim.
    [Fact]
    public async Task ClaimedCommandStartsOnlyThroughThePinnedStart()
    {
        // The pinned start is Linux-only; on any other platform the test returns at once and
        // asserts nothing.
        if (!OperatingSystem.IsLinux()) return;
        var scope = new DurableNativeExecutionTargetScope("acct_1", "mch_1", "env_1");
        var identity = new DurableNativeExecutionIdentity("acct_1", "mch_1", "env_1", "run_1", "att_1", "op_1", "exec_1", "fence_1");
        // The 64-character payload hash must equal the one PinnedStore puts in its record and in
        // its pin.
        var request = new DurableNativeExecutionRequest(identity, new string('a', 64), "/usr/bin/true", [], Path.GetTempPath(), 5000);

        var spool = Directory.CreateTempSubdirectory("dramenex-native-work-").FullName;
        try
        {
            // A fresh store per submission keeps each Calls list to one run; both runs share the
            // spool directory.
            var refused = new PinnedStore(accept: false);
            var record = (await new ExecutionNativeWorkerHost(new Bindings(refused, spool)).SubmitAsync(scope, request, CancellationToken.None)).Value;
            // No complete call follows a refused intent, so the record keeps the Dispatched state
            // the claim set.
            Assert.Equal(["claim", "start-intent", "get"], refused.Calls);
            Assert.Equal("dispatched", record.State);

            var accepted = new PinnedStore(accept: true);
            var failed = (await new ExecutionNativeWorkerHost(new Bindings(accepted, spool)).SubmitAsync(scope, request, CancellationToken.None)).Value;
            // The completion carries the claim id from ClaimAsync. A call through the unpinned
            // start would log "generic-start-intent" and break this exact sequence.
            Assert.Equal(["claim", "start-intent", "complete:clm_1:failed:native_process_scope_unavailable"], accepted.Calls);
            Assert.Equal("failed", failed.State);
        }
        finally
        {
            Directory.Delete(spool, recursive: true);
        }
    }

    /// <summary>
    /// The same store is passed twice, as store and as authority; the generation "gen_1" matches
    /// the pin's MachineBindingGeneration.
    /// </summary>
    private sealed class Bindings(PinnedStore store, string spool) : IDurableNativeExecutionBindingSource
    {
        public Task<DurableNativeExecutionBindingResolution> ResolveAsync(DurableNativeExecutionTargetScope scope, CancellationToken cancellationToken) =>
            Task.FromResult(DurableNativeExecutionBindingResolution.Ready(new DurableNativeExecutionWorkerBinding(scope, "gen_1", store, store,
                new DurableNativeExecutionWorkerOptions(spool,
                    new HashSet<string>(), IsolationBinding: new ExecutionNativeIsolationBinding("linux-mxc-bwrap-v1", "rev-1", "sha256:" + new string('b', 64))))));
    }

    private sealed class PinnedStore(bool accept) : IDurableNativeExecutionStore, IDurableNativeExecutionPinnedStartStore, IDurableNativeExecutionAuthority
    {
        public List<string> Calls { get; } = [];
        /// <summary>
        /// Queued until ClaimAsync moves it to Dispatched. CompleteAsync then sets whatever state
        /// it is given, and every returned record reports the current value.
        /// </summary>
        private string _state = DurableNativeExecutionState.Queued;

        private DurableNativeExecutionRecord Record(DurableNativeExecutionIdentity identity) =>
            new(identity.ExecutionId, identity.AccountId, identity.MachineId, identity.TargetId, new string('a', 64), _state, false, 1, "clm_1", 1, null, null, null, false);

        public Task<DurableNativeExecutionClaim> ClaimAsync(DurableNativeExecutionIdentity identity, TimeSpan lease, CancellationToken cancellationToken)
        {
            Calls.Add("claim");
            _state = DurableNativeExecutionState.Dispatched;
            return Task.FromResult(new DurableNativeExecutionClaim(Record(identity), "clm_1", 1));
        }

        public Task<DurableNativeExecutionStartIntentResult> MarkStartIntentWithPinAsync(DurableNativeExecutionIdentity identity, string claimId, CancellationToken cancellationToken)
        {
            Calls.Add("start-intent");
            // A refused intent carries no pin; null! only quiets the nullable check.
            return Task.FromResult(new DurableNativeExecutionStartIntentResult(accept, accept ? Pin(identity, claimId) : null!));
        }

        public Task<bool> MarkStartIntentAsync(DurableNativeExecutionIdentity identity, string claimId, CancellationToken cancellationToken)
        {
            Calls.Add("generic-start-intent");
            return Task.FromResult(false);
        }

        public Task<DurableNativeExecutionRecord> GetAsync(DurableNativeExecutionIdentity identity, CancellationToken cancellationToken)
        {
            Calls.Add("get");
            return Task.FromResult(Record(identity));
        }

        public Task<DurableNativeExecutionRecord> CompleteAsync(DurableNativeExecutionIdentity identity, string claimId, string state, int? exitCode, string? errorCode, CancellationToken cancellationToken)
        {
            Calls.Add($"complete:{claimId}:{state}:{errorCode}");
            _state = state;
            return Task.FromResult(Record(identity));
        }

        /// <summary>
        /// Fixed answers: there is no expired claim to reconcile, renewals and output appends
        /// succeed, and every operation is authorized. Only the start intent decides the outcome.
        /// </summary>
        public Task<bool> ReconcileExpiredClaimAsync(DurableNativeExecutionIdentity identity, string observedClaimId, long observedLeaseExpiresAt, CancellationToken cancellationToken) => Task.FromResult(false);
        public Task<bool> RenewClaimAsync(DurableNativeExecutionIdentity identity, string claimId, TimeSpan lease, CancellationToken cancellationToken) => Task.FromResult(true);
        public Task<bool> AppendOutputAsync(DurableNativeExecutionIdentity identity, string claimId, string stream, string text, bool truncated, CancellationToken cancellationToken) => Task.FromResult(true);
        public Task<DurableNativeExecutionRecord> RequestCancelAsync(DurableNativeExecutionIdentity identity, CancellationToken cancellationToken) => Task.FromResult(Record(identity));
        public Task<DurableNativeExecutionOutputPage> ReadOutputAsync(DurableNativeExecutionIdentity identity, int cursor, CancellationToken cancellationToken) =>
            Task.FromResult(new DurableNativeExecutionOutputPage([], cursor, false, false));
        public ValueTask<bool> IsAuthorizedAsync(DurableNativeExecutionIdentity identity, DurableNativeExecutionOperation operation, CancellationToken cancellationToken) => ValueTask.FromResult(true);
        public ValueTask<bool> IsProcessAuthorizedAsync(DurableNativeExecutionIdentity identity, DurableNativeExecutionProcessDescriptor process, DurableNativeExecutionOperation operation, CancellationToken cancellationToken) => ValueTask.FromResult(true);

        /// <summary>
        /// The pin repeats every identity field and the claim id, so it describes the same
        /// execution as the claim.
        /// </summary>
        private static ExecutionNativeAtStartCleanupPin Pin(DurableNativeExecutionIdentity identity, string claimId) => new()
        {
            ContractVersion = ExecutionNativeAtStartCleanupPinProtocol.ContractVersion, AccountId = identity.AccountId, MachineId = identity.MachineId,
            TargetId = identity.TargetId, ExecutionId = identity.ExecutionId, RunId = identity.RunId, AttemptId = identity.AttemptId,
            OperationId = identity.OperationId, Fence = identity.Fence, ClaimId = claimId, AdmissionLeaseId = "wlease_1",
            AdmissionReservationDigest = "sha256:" + new string('c', 64), GrantId = "grant_1", GrantGeneration = "sha256:" + new string('d', 64),
            MachineBindingGeneration = "gen_1", WorkIdentityDigest = "sha256:" + new string('e', 64), PayloadHash = new string('a', 64),
            CanonicalWorkPlanDigest = "sha256:" + new string('f', 64), InvocationDigest = "sha256:" + new string('0', 64), StartedAtUnixMilliseconds = 1,
        };
    }
}
