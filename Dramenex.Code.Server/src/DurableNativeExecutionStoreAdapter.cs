using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// Serves the daemon's native-execution store operations from the cell's DurableExecutionStore. Every
/// operation must first be authorized for the exact native identity. With admission enforced, start
/// intent is the pinned start (the claim admitted, its at-start cleanup pin recorded, then begun
/// under the launch guard), a renewal or completion must come from the claim that admission bound,
/// and a terminal command's admission is released afterwards.
/// </summary>
internal sealed class DurableNativeExecutionStoreAdapter : IDurableNativeExecutionStore, IDurableNativeExecutionPinnedStartStore
{
    /// <summary>
    /// Every operation is authorized against this store, and ToRecord keeps only rows whose machine
    /// and target match the identity.
    /// </summary>
    private readonly DurableExecutionStore _store;
    private readonly IDurableNativeExecutionAuthority _authority;
    private readonly ExecutionNativeAdmissionLeaseBinding? _leaseBinding;
    private readonly IExecutionNativeAtStartCleanupPinProducer? _pinProducer;
    private readonly IExecutionNativeAtStartCleanupCoordinator? _cleanup;
    private readonly ILogger<DurableNativeExecutionStoreAdapter>? _logger;

    public DurableNativeExecutionStoreAdapter(
        DurableExecutionStore store,
        DurableExecutionWorkAuthority work,
        IDurableNativeExecutionAuthority authority,
        ExecutionNativeAdmissionLeaseBinding? leaseBinding,
        IExecutionNativeAtStartCleanupPinProducer? pinProducer,
        IExecutionNativeAtStartCleanupCoordinator? cleanup,
        IExecutionNativeStartedIsolationProofStore proofStore,
        ILogger<DurableNativeExecutionStoreAdapter>? logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _leaseBinding = leaseBinding;
        _pinProducer = pinProducer;
        _cleanup = cleanup;
        _logger = logger;
        // Enforcement needs all three admission parts; a partial set counts as not enforced.
        AdmissionEnforced = leaseBinding is not null && pinProducer is not null && cleanup is not null;
    }

    public bool AdmissionEnforced { get; }

    public async Task<DurableNativeExecutionRecord> GetAsync(DurableNativeExecutionIdentity identity, CancellationToken cancellationToken)
    {
        // A refusal and a missing or foreign row both come back as null, so a caller cannot tell
        // them apart.
        if (!await AuthorizedAsync(identity, DurableNativeExecutionOperation.Read, cancellationToken).ConfigureAwait(false)) return null!;
        return ToRecord(await _store.GetAsync(identity.AccountId, identity.ExecutionId, cancellationToken).ConfigureAwait(false), identity)!;
    }

    public async Task<bool> ReconcileExpiredClaimAsync(DurableNativeExecutionIdentity identity, string observedClaimId, long observedLeaseExpiresAt, CancellationToken cancellationToken)
        => await AuthorizedAsync(identity, DurableNativeExecutionOperation.Continue, cancellationToken).ConfigureAwait(false)
            && await _store.ReconcileExpiredClaimAsync(identity.AccountId, identity.ExecutionId, observedClaimId, observedLeaseExpiresAt, cancellationToken).ConfigureAwait(false);

    public async Task<DurableNativeExecutionClaim> ClaimAsync(DurableNativeExecutionIdentity identity, TimeSpan lease, CancellationToken cancellationToken)
    {
        if (!await AuthorizedAsync(identity, DurableNativeExecutionOperation.Start, cancellationToken).ConfigureAwait(false)) return null!;
        // The snapshot is read first so that a row of another target is never claimed.
        if (ToRecord(await _store.GetAsync(identity.AccountId, identity.ExecutionId, cancellationToken).ConfigureAwait(false), identity) is null) return null!;
        // The claim snapshot is checked against the identity again, because the row could change
        // between the read and the claim.
        var claim = await _store.ClaimExecutionFencedAsync(identity.AccountId, identity.MachineId, identity.ExecutionId, lease, cancellationToken).ConfigureAwait(false);
        var record = claim is null ? null : ToRecord(claim.Snapshot, identity);
        // A claimed snapshot without a lease expiry is reported as expiring at 0.
        return record is null ? null! : new DurableNativeExecutionClaim(record, claim!.ClaimId, record.ClaimLeaseExpiresAt ?? 0);
    }

    public async Task<bool> MarkStartIntentAsync(DurableNativeExecutionIdentity identity, string claimId, CancellationToken cancellationToken)
    {
        // Without a lease binding the plain start goes ahead on authorization alone. With one, the
        // claim must be the one admission bound.
        if (!await AuthorizedAsync(identity, DurableNativeExecutionOperation.Start, cancellationToken).ConfigureAwait(false)
            || (_leaseBinding is not null && !await _leaseBinding.IsBoundAsync(identity, claimId, cancellationToken).ConfigureAwait(false)))
            return false;
        var started = await _store.TryBeginAsync(identity.AccountId, identity.ExecutionId, claimId, cancellationToken).ConfigureAwait(false);
        return started is { Started: true } && ToRecord(started.Snapshot, identity) is not null;
    }

    /// <summary>
    /// The pinned start: the claim is admitted (its reservations held under a lease bound to the
    /// command), the at-start cleanup pin is captured and stored, and the command turns running
    /// through the launch guard. Without admission enforced there is no pinned start.
    /// </summary>
    public async Task<DurableNativeExecutionStartIntentResult> MarkStartIntentWithPinAsync(DurableNativeExecutionIdentity identity, string claimId, CancellationToken cancellationToken)
    {
        var refused = new DurableNativeExecutionStartIntentResult(false, null!);
        // The steps run in a fixed order: admit, capture the pin, store the pin, then begin with
        // that same pin. Any refusal returns before the command can run. The pin producer gets the
        // claim only after admission, so the pin can name the admission lease.
        if (_leaseBinding is null || _pinProducer is null
            || !await AuthorizedAsync(identity, DurableNativeExecutionOperation.Start, cancellationToken).ConfigureAwait(false)
            || !await _leaseBinding.AdmitAsync(identity, claimId, cancellationToken).ConfigureAwait(false))
            return refused;
        var pin = await _pinProducer.CaptureAtStartCleanupPinAsync(identity, claimId, cancellationToken).ConfigureAwait(false);
        // The pin is stored before the begin call, so a start that succeeds always has its
        // recorded pin.
        if (pin is null || !await _store.RecordStartPinAsync(identity.AccountId, identity.ExecutionId, claimId, pin, cancellationToken).ConfigureAwait(false))
            return refused;
        var started = await _store.TryBeginWithPinAsync(identity.AccountId, identity.ExecutionId, claimId, pin, cancellationToken).ConfigureAwait(false);
        // The logged reason is the store's error code when there is one. Otherwise it is
        // denied_before_launch, or contention when the launch was not denied.
        if (!started.Started) _logger?.LogWarning("Pinned native start of {ExecutionId} refused ({ErrorCode}).", identity.ExecutionId, started.ErrorCode ?? (started.DeniedBeforeLaunch ? "denied_before_launch" : "contention"));
        // The pin is handed back only on a started, matching row. Every other outcome is the
        // refused result with no pin.
        return started.Started && ToRecord(started.Snapshot, identity) is not null ? new DurableNativeExecutionStartIntentResult(true, pin) : refused;
    }

    public async Task<bool> RenewClaimAsync(DurableNativeExecutionIdentity identity, string claimId, TimeSpan lease, CancellationToken cancellationToken)
        => await AuthorizedAsync(identity, DurableNativeExecutionOperation.Continue, cancellationToken).ConfigureAwait(false)
            && (_leaseBinding is null || await _leaseBinding.IsBoundAsync(identity, claimId, cancellationToken).ConfigureAwait(false))
            && await _store.RenewClaimAsync(identity.AccountId, identity.ExecutionId, claimId, lease, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Output is fenced by claim id inside the store; the lease binding is not consulted here.
    /// </summary>
    public async Task<bool> AppendOutputAsync(DurableNativeExecutionIdentity identity, string claimId, string stream, string text, bool truncated, CancellationToken cancellationToken)
        => await AuthorizedAsync(identity, DurableNativeExecutionOperation.Output, cancellationToken).ConfigureAwait(false)
            && await _store.AppendOutputFencedAsync(identity.AccountId, identity.ExecutionId, claimId, stream, text, truncated, cancellationToken).ConfigureAwait(false);

    public async Task<DurableNativeExecutionRecord> CompleteAsync(DurableNativeExecutionIdentity identity, string claimId, string state, int? exitCode, string? errorCode, CancellationToken cancellationToken)
    {
        if (!await AuthorizedAsync(identity, DurableNativeExecutionOperation.Complete, cancellationToken).ConfigureAwait(false)
            || (_leaseBinding is not null && !await _leaseBinding.IsBoundAsync(identity, claimId, cancellationToken).ConfigureAwait(false)))
            return null!;
        var completed = await _store.CompleteFencedAsync(identity.AccountId, identity.ExecutionId, claimId, state, exitCode, errorCode, cancellationToken).ConfigureAwait(false);
        // Terminal admission is released only after the store accepted the completion. A
        // completion rejected by the fence keeps the admission held.
        if (completed is not null && _cleanup is not null)
            await _cleanup.TryReleaseTerminalAdmissionAsync(identity.AccountId, identity.ExecutionId, cancellationToken).ConfigureAwait(false);
        return ToRecord(completed, identity)!;
    }

    public async Task<DurableNativeExecutionRecord> RequestCancelAsync(DurableNativeExecutionIdentity identity, CancellationToken cancellationToken)
    {
        if (!await AuthorizedAsync(identity, DurableNativeExecutionOperation.Cancel, cancellationToken).ConfigureAwait(false)) return null!;
        return ToRecord(await _store.RequestCancelAsync(identity.AccountId, identity.ExecutionId, cancellationToken).ConfigureAwait(false), identity)!;
    }

    public async Task<DurableNativeExecutionOutputPage> ReadOutputAsync(DurableNativeExecutionIdentity identity, int cursor, CancellationToken cancellationToken)
    {
        // Unlike the other operations, an unauthorized output read throws instead of returning
        // null.
        if (!await AuthorizedAsync(identity, DurableNativeExecutionOperation.Output, cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("execution_native_output_unauthorized");
        var page = await _store.ReadOutputAsync(identity.AccountId, identity.ExecutionId, cursor, cancellationToken).ConfigureAwait(false);
        return new DurableNativeExecutionOutputPage(
            page.Chunks.Select(chunk => new DurableNativeExecutionOutputChunk(chunk.Stream, chunk.Sequence, chunk.Text, chunk.Truncated)).ToArray(),
            page.NextCursor, page.Truncated, page.Terminal);
    }

    private async Task<bool> AuthorizedAsync(DurableNativeExecutionIdentity identity, DurableNativeExecutionOperation operation, CancellationToken cancellationToken)
    {
        // A null identity throws rather than counting as unauthorized.
        ArgumentNullException.ThrowIfNull(identity);
        return await _authority.IsAuthorizedAsync(identity, operation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A snapshot of another machine or target is not this identity's record.</summary>
    private static DurableNativeExecutionRecord? ToRecord(DurableExecutionSnapshot? snapshot, DurableNativeExecutionIdentity identity)
        => snapshot is null || snapshot.MachineId != identity.MachineId || snapshot.TargetId != identity.TargetId
            ? null
            : new DurableNativeExecutionRecord(snapshot.Id, snapshot.AccountId, snapshot.MachineId, snapshot.TargetId, snapshot.PayloadHash ?? string.Empty,
                snapshot.State, snapshot.CancelRequested, snapshot.AttemptCount, snapshot.ClaimId, snapshot.ClaimLeaseExpiresAt, snapshot.StartedAt,
                snapshot.ExitCode, snapshot.ErrorCode, snapshot.OutputTruncated);
}
