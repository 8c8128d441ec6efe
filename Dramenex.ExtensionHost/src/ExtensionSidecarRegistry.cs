using System.Security.Cryptography;

namespace Dramenex.ExtensionHost;

/// <summary>
/// Bounded registry of sidecar processes, one per package digest, with
/// owner-aware reference counting. <see cref="ReleaseAsync"/> genuinely retires
/// a digest: it terminates every owned process, and only once their end is
/// decided removes the retirement record. A failed or timed-out retirement is
/// retained for retry and diagnostics rather than forgotten as if stopped.
///
/// Lock discipline: <see cref="_gate"/> is held only across synchronous state
/// transitions. Every process wait and every termination happens outside the
/// lock, and the history lock is never taken while it is held.
/// </summary>
public sealed class ExtensionSidecarRegistry : IAsyncDisposable
{
    /// <summary>
    /// History holds at most 256 records. The 257th append drops the oldest, so History is a
    /// sliding window rather than a full log.
    /// </summary>
    private const int HistoryLimit = 256;
    private readonly object _gate = new();
    private readonly ISidecarLifecycleAudit? _audit;
    /// <summary>
    /// ReleaseAsync and ShutdownAsync move a digest from here to _retirements inside one lock, so
    /// those paths never leave a digest in both maps or in neither.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only Retiring and RetirementFailed records. A clean end removes the record, so a
    /// digest with neither a record nor an entry reads as Retired.
    /// </summary>
    private readonly Dictionary<string, Retirement> _retirements = new(StringComparer.Ordinal);
    /// <summary>
    /// Guarded by its own lock, never by _gate, so Write can run after _gate is released without
    /// nesting the two locks.
    /// </summary>
    private readonly List<SidecarLifecycleRecord> _history = new();
    private bool _disposed;

    /// <summary>
    /// Terminates sidecar processes through the OS rather than through the
    /// child C# host. The host is the peer whose exit poisoned the digest, so
    /// termination cannot depend on it.
    /// </summary>
    internal ISidecarProcessTerminator Terminator { get; set; } = OsSidecarProcessTerminator.Instance;

    /// <summary>How long retirement of one digest may take before it is reported as failed.</summary>
    internal TimeSpan TerminationTimeout { get; set; } = ExtensionHostSupervisor.DefaultTerminationTimeout;

    public ExtensionSidecarRegistry(ISidecarLifecycleAudit? audit = null)
    {
        _audit = audit;
    }

    /// <summary>
    /// Invoked by a retirement immediately before it terminates a digest's
    /// processes. It exists so callers can quiesce the digest's users; a
    /// throwing gate fails the retirement, which is then kept for recovery.
    /// </summary>
    internal Func<string, Task>? RetirementGate { get; set; }

    public bool IsDisposed
    {
        get
        {
            lock (_gate) return _disposed;
        }
    }

    public int Count
    {
        get
        {
            lock (_gate) return _entries.Count;
        }
    }

    public IReadOnlyCollection<string> Digests
    {
        get
        {
            lock (_gate) return _entries.Keys.ToArray();
        }
    }

    /// <summary>Append-only lifecycle history, oldest first.</summary>
    public IReadOnlyList<SidecarLifecycleRecord> History
    {
        get
        {
            lock (_history) return _history.ToArray();
        }
    }

    /// <summary>Every retirement not yet cleanly finished, including failed ones.</summary>
    public IReadOnlyList<SidecarRetirementStatus> Retirements
    {
        get
        {
            lock (_gate)
            {
                // The whole list, including each supervisor's UnresolvedProcesses, is read under
                // _gate, so records and entries come from one consistent moment.
                var result = _retirements.Values.Select(item => new SidecarRetirementStatus(
                    item.Digest,
                    item.State,
                    item.Processes,
                    item.Since,
                    item.Detail,
                    item.RefusedAcquires)).ToList();
                // A live entry whose supervisor still holds unresolved processes is reported
                // as failed too, because _retirements holds only retirements and would
                // otherwise hide the leak until shutdown.
                foreach (var (digest, entry) in _entries)
                {
                    var abandoned = entry.Supervisor.UnresolvedProcesses;
                    if (abandoned.Count > 0)
                    {
                        result.Add(new SidecarRetirementStatus(
                            digest,
                            SidecarLifecycleState.RetirementFailed,
                            abandoned,
                            entry.Since,
                            entry.Supervisor.UnresolvedDetail,
                            0));
                    }
                }
                return result;
            }
        }
    }

    public SidecarLifecycleState StateOf(string packageDigest)
    {
        lock (_gate)
        {
            // A retirement record decides the state first. A digest with neither a record nor an
            // entry, including one never acquired, reads as Retired.
            if (_retirements.TryGetValue(packageDigest, out var retirement)) return retirement.State;
            return _entries.TryGetValue(packageDigest, out var entry)
                ? (entry.Supervisor.UnresolvedProcesses.Count > 0
                    ? SidecarLifecycleState.RetirementFailed
                    : SidecarLifecycleState.Ready)
                : SidecarLifecycleState.Retired;
        }
    }

    public IReadOnlyCollection<string> OwnersOf(string packageDigest)
    {
        lock (_gate)
        {
            // Owners are copied so the caller can iterate without holding _gate.
            return _entries.TryGetValue(packageDigest, out var entry)
                ? entry.Owners.ToArray()
                : Array.Empty<string>();
        }
    }

    /// <summary>Return a sidecar without changing its ownership. Owners must call <see cref="Acquire"/>.</summary>
    public bool TryGet(string packageDigest, out ExtensionHostSupervisor supervisor)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(packageDigest, out var entry))
            {
                supervisor = entry.Supervisor;
                return true;
            }
        }
        // supervisor is null whenever the result is false, so callers must check the return value.
        supervisor = null!;
        return false;
    }

    /// <summary>
    /// Acquire or create the sidecar for a digest and register one named owner.
    /// A digest being retired is awaited first, then re-evaluated, so an owner
    /// never receives a process that is on its way out.
    ///
    /// The already-live case checks the supplied component digest, not just the
    /// path key, so a caller is never handed a process launched from a different
    /// artifact at the same path.
    /// </summary>
    public ExtensionHostSupervisor Acquire(
        string packageDigest,
        string owner,
        string launchComponentPath,
        string launchComponentDigest,
        Func<ExtensionHostOptions> create)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDigest);
        ArgumentException.ThrowIfNullOrWhiteSpace(owner);
        ArgumentException.ThrowIfNullOrWhiteSpace(launchComponentPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(launchComponentDigest);
        ArgumentNullException.ThrowIfNull(create);
        // The canonical form is "sha256:" (7 characters) plus 64 lowercase hex digits, 71 in
        // total. Uppercase hex is rejected, which keeps the later ordinal digest comparisons
        // meaningful.
        if (!IsCanonicalComponentDigest(launchComponentDigest))
            throw new ArgumentException(
                "launch component digest must be canonical sha256:<64 lowercase hex>.",
                nameof(launchComponentDigest));

        // The path is normalised once. Every later path comparison is between full paths and
        // ignores case.
        var path = Path.GetFullPath(launchComponentPath);
        // Each pass returns, throws, or waits for an in-flight retirement. After a wait the digest
        // may be gone, failed or re-created, so everything is evaluated again.
        while (true)
        {
            Task? waitFor = null;
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_retirements.TryGetValue(packageDigest, out var retirement))
                {
                    if (retirement.State == SidecarLifecycleState.RetirementFailed)
                    {
                        // Hard-refuse while the old process is unresolved. Recovery clears
                        // the retirement first, so a digest that recovered proceeds.
                        // Every refusal is counted, so the operator can see who tried.
                        retirement.RefusedAcquires++;
                        throw new SidecarRetirementFailedException(
                            packageDigest,
                            retirement.Processes,
                            retirement.Detail,
                            null);
                    }
                    waitFor = retirement.Completed.Task;
                }
                // A live entry that still holds unresolved processes refuses a new owner even
                // before any retirement has begun.
                else if (_entries.TryGetValue(packageDigest, out var existingQuarantined)
                    && existingQuarantined.Supervisor.UnresolvedProcesses?.Count > 0)
                    throw new SidecarRetirementFailedException(
                        packageDigest,
                        existingQuarantined.Supervisor.UnresolvedProcesses,
                        existingQuarantined.Supervisor.UnresolvedDetail,
                        null);
                else if (_entries.TryGetValue(packageDigest, out var existing))
                {
                    // Caller supplies the canonical component digest so the comparison is
                    // content-bound, not only path-bound.
                    if (!string.Equals(existing.LaunchComponentPath, path, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("sidecar-launch-component-mismatch:" + packageDigest);
                    if (!string.Equals(existing.LaunchComponentDigest, launchComponentDigest, StringComparison.Ordinal))
                        throw new InvalidOperationException("sidecar-launch-component-digest-mismatch:" + packageDigest);
                    // Owners is a set, so acquiring twice under one owner name registers one
                    // claim, and a single ReleaseAsync by that owner drops it.
                    existing.Owners.Add(owner);
                    return existing.Supervisor;
                }
                else
                {
                    // create runs while _gate is held, so it must not call back into this
                    // registry. A mismatch between its options and the arguments throws before any
                    // supervisor is registered.
                    var options = create();
                    if (!string.Equals(options.PackageDigest, packageDigest, StringComparison.Ordinal))
                        throw new InvalidOperationException("sidecar-digest-mismatch:" + packageDigest);
                    if (!string.Equals(Path.GetFullPath(options.ComponentPath), path, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("sidecar-launch-component-mismatch:" + packageDigest);
                    if (!string.Equals(options.ComponentDigest, launchComponentDigest, StringComparison.Ordinal))
                        throw new InvalidOperationException("sidecar-launch-component-digest-mismatch:" + packageDigest);
                    var supervisor = new ExtensionHostSupervisor(options);
                    // Configured before it is published, so the supervisor never runs with another
                    // terminator or timeout.
                    Configure(supervisor);
                    var entry = new Entry(supervisor, path, launchComponentDigest);
                    entry.Owners.Add(owner);
                    _entries[packageDigest] = entry;
                    return entry.Supervisor;
                }
            }
            // Completed is set only after the record's final state is written under _gate. The
            // next pass therefore sees the record either removed or RetirementFailed.
            waitFor.GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Release one owner. The owner must actually be registered: releasing for an
    /// unowned key returns false and never terminates a process another owner is
    /// using. When the last owner leaves, the digest is retired and its processes
    /// are terminated; the returned task completes only once that end is decided.
    /// </summary>
    public async Task<bool> ReleaseAsync(string packageDigest, string owner)
    {
        Retirement retirement;
        lock (_gate)
        {
            // False covers an unknown digest, an unregistered owner, and other owners remaining.
            // Only the last owner's release returns true, and only after a clean retirement; a
            // failed one throws.
            if (!_entries.TryGetValue(packageDigest, out var entry)) return false;
            if (!entry.Owners.Remove(owner)) return false;
            if (entry.Owners.Count != 0) return false;
            // Removal and record insertion share one lock, so Acquire never sees the digest as
            // free while its old process is still being terminated.
            _entries.Remove(packageDigest);
            retirement = new Retirement(packageDigest, entry.Supervisor);
            _retirements[packageDigest] = retirement;
        }
        // Written outside _gate, following the lock discipline.
        Write("sidecar.retiring", retirement.Digest, SidecarLifecycleState.Retiring,
            retirement.Supervisor.KnownProcesses());
        await RetireAsync(retirement).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Release several owner claims, always waiting for every process to be
    /// decided. One claim's retirement failure does not prevent the other claims
    /// from being released. The retirement failures of all claims are aggregated
    /// into one <see cref="AggregateException" />.
    /// </summary>
    public async Task ReleaseAllAsync(IEnumerable<(string PackageDigest, string Owner)> claims)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // Only retirement failures are collected. Any other exception stops the loop and
        // propagates, leaving later claims unreleased.
        List<Exception>? failures = null;
        foreach (var (packageDigest, owner) in claims)
        {
            try { await ReleaseAsync(packageDigest, owner).ConfigureAwait(false); }
            catch (SidecarRetirementFailedException ex) { (failures ??= new()).Add(ex); }
        }
        if (failures is null) return;
        // A single failure is rethrown unwrapped. Two or more become one AggregateException.
        if (failures.Count == 1) throw failures[0];
        throw new AggregateException("sidecar-retirement-failed", failures);
    }

    /// <summary>
    /// Deliberate recovery of a digest whose retirement failed. Success removes
    /// the record and frees the digest; failure keeps it refused. Recovery is
    /// never automatic and never hides the first failure reason.
    /// </summary>
    public async Task<SidecarRecoveryResult> RecoverAsync(string packageDigest, string actor, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDigest);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        // The token is checked only here; once an attempt starts it runs to its end.
        cancellationToken.ThrowIfCancellationRequested();

        Retirement? retirement = null;
        ExtensionHostSupervisor? quarantined = null;
        IReadOnlyList<SidecarProcessIdentity> started;
        lock (_gate)
        {
            if (_retirements.TryGetValue(packageDigest, out var record))
            {
                // A Retiring record belongs to RetireAsync. The Recovering flag makes a second
                // concurrent recovery return InProgress instead of terminating the same processes
                // twice.
                if (record.State == SidecarLifecycleState.Retiring || record.Recovering)
                    return new SidecarRecoveryResult(SidecarRecoveryOutcome.InProgress, packageDigest,
                        Array.Empty<SidecarProcessIdentity>(), record.Processes,
                        "a retirement or recovery of this digest is under way");
                // Set under _gate and cleared in the final locked block on every path, because the
                // catch below takes any exception.
                record.Recovering = true;
                retirement = record;
                started = record.Processes;
            }
            else if (_entries.TryGetValue(packageDigest, out var entry)
                && entry.Supervisor.UnresolvedProcesses.Count > 0)
            {
                // A live entry is retried in place. It keeps its entry and owners, and no record
                // is created for it.
                quarantined = entry.Supervisor;
                started = quarantined.UnresolvedProcesses;
            }
            else
            {
                return new SidecarRecoveryResult(SidecarRecoveryOutcome.NotPoisoned, packageDigest,
                    Array.Empty<SidecarProcessIdentity>(), Array.Empty<SidecarProcessIdentity>(),
                    "the digest is not poisoned");
            }
        }

        Write(
            "sidecar.recovery-started",
            packageDigest,
            SidecarLifecycleState.RetirementFailed,
            started,
            actor);

        var supervisor = retirement?.Supervisor ?? quarantined!;
        Configure(supervisor);
        SidecarEndReport? report = null;
        Exception? error = null;
        try
        {
            // RecoverUnresolved retries only the unresolved processes of a live entry.
            report = retirement is not null ? supervisor.Shutdown() : supervisor.RecoverUnresolved();
        }
        catch (Exception ex)
        {
            error = ex;
        }

        var cleared = error is null && report!.Clean;
        // On an exception, every process the supervisor knows is treated as remaining, since none
        // had its end decided.
        var remaining = error is not null
            ? supervisor.KnownProcesses()
            : new List<SidecarProcessIdentity>(report!.Unresolved.Select(item => item.Identity)).AsReadOnly();
        var detail = !cleared
            ? (error is null ? Describe(report!.Unresolved) : error.GetType().Name + ": " + error.Message)
            : null;
        var ended = report?.Ended ?? Array.Empty<SidecarProcessIdentity>();
            lock (_gate)
            {
                // For a live entry nothing in registry state changes here. Its supervisor's own
                // unresolved set is the record.
                if (retirement is not null)
                {
                    retirement.Recovering = false;
                    if (cleared)
                    {
                        retirement.State = SidecarLifecycleState.Retired;
                    // Only drop the record this attempt owns; a newer retirement
                    // that currently owns it stays authoritative.
                        if (_retirements.TryGetValue(packageDigest, out var current) && ReferenceEquals(current, retirement))
                            _retirements.Remove(packageDigest);
                    }
                    else
                    {
                        // State stays RetirementFailed and Since is not restamped, unlike in
                        // RetireAsync. Only the process list and detail are replaced.
                        retirement.Processes = remaining;
                        retirement.Detail = detail;
                    }
                }
            }

        if (cleared)
        {
            Write("sidecar.recovered", packageDigest, SidecarLifecycleState.Retired, ended, actor);
            return new SidecarRecoveryResult(SidecarRecoveryOutcome.Recovered, packageDigest, ended, Array.Empty<SidecarProcessIdentity>(), null);
        }

        Write("sidecar.recovery-refused", packageDigest, SidecarLifecycleState.RetirementFailed, remaining, actor, detail);
        return new SidecarRecoveryResult(SidecarRecoveryOutcome.StillAlive, packageDigest, ended, remaining, detail);
    }

    /// <summary>Restart every owned sidecar, each under its own crash ceiling.</summary>
    public async Task RestartAllAsync(CancellationToken cancellationToken = default)
    {
        ExtensionHostSupervisor[] supervisors;
        lock (_gate)
        {
            // Supervisors are snapshotted so restarts run outside _gate. They run one after
            // another, and an exception or cancellation from one stops the rest.
            supervisors = _entries.Values.Select(entry => entry.Supervisor).ToArray();
        }
        foreach (var supervisor in supervisors)
        {
            await supervisor.CrashAndRestartAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Retire every owned digest and report each one whose processes did not end.
    /// A digest whose retirement failed is never reported as cleanly shut down.
    /// </summary>
    public async Task<SidecarShutdownReport> ShutdownAsync()
    {
        var created = new List<Retirement>();
        lock (_gate)
        {
            // Set in the same lock that empties _entries, so any later Acquire throws
            // ObjectDisposedException instead of adding an entry this shutdown would miss.
            _disposed = true;
            foreach (var (digest, entry) in _entries)
            {
                var retirement = new Retirement(digest, entry.Supervisor);
                _retirements[digest] = retirement;
                created.Add(retirement);
            }
            _entries.Clear();
        }

        var retired = new List<string>();
        foreach (var retirement in created)
        {
            Write("sidecar.retiring", retirement.Digest, SidecarLifecycleState.Retiring,
                retirement.Supervisor.KnownProcesses());
            try
            {
                await RetireAsync(retirement).ConfigureAwait(false);
                retired.Add(retirement.Digest);
            }
            catch (SidecarRetirementFailedException)
            {
                // Already recorded RetirementFailed; reported below.
            }
        }

        // Retirements started elsewhere are awaited until their end is decided.
        List<Retirement> stillWaiting;
        // Picks up records this call did not create, such as an in-flight ReleaseAsync or an
        // earlier failure. Only Retiring ones are awaited here; failed ones go to the retry below.
        lock (_gate) stillWaiting = _retirements.Values.Where(item => !created.Contains(item)).ToList();
        foreach (var retirement in stillWaiting)
        {
            if (retirement.State == SidecarLifecycleState.Retiring)
            {
                await retirement.Completed.Task.ConfigureAwait(false);
            }
        }

        // Every unresolved record is retried once, including one whose processes failed
        // during this shutdown. Recovery reports InProgress when another retirement or
        // recovery already owns the record.
        foreach (var failed in Retirements.Where(item => item.State == SidecarLifecycleState.RetirementFailed))
        {
            // The recovery result is ignored. The outcome is read back through Retirements
            // afterwards.
            await RecoverAsync(failed.PackageDigest, "registry-shutdown").ConfigureAwait(false);
        }

        // Snapshot once so a digest that is failed at this instant yields exactly one
        // failures entry.
        var stillFailed = Retirements.Where(item => item.State == SidecarLifecycleState.RetirementFailed).ToArray();
        // Fallback text for a failure that carries no detail.
        var failures = stillFailed.Select(item => new SidecarShutdownFailure(item.PackageDigest, item.Processes, item.Detail ?? "process not confirmed gone")).ToList();
        return new SidecarShutdownReport(retired, failures);
    }

    public async ValueTask DisposeAsync()
    {
        // The registry stays disposed whether or not this throws, because ShutdownAsync has
        // already set _disposed.
        var report = await ShutdownAsync().ConfigureAwait(false);
        if (!report.Clean)
        {
            throw new SidecarShutdownFailedException(report.Failed);
        }
    }

    /// <summary>
    /// Stop every process owned by a digest and decide its end before removing
    /// it. A failure keeps the digest retained as <see cref="SidecarLifecycleState.RetirementFailed"/>
    /// with the unresolved processes named; it is never deleted as if stopped.
    /// </summary>
    private async Task RetireAsync(Retirement retirement)
    {
        SidecarEndReport? report = null;
        Exception? error = null;
        try
        {
            // Read once into a local, so the gate that is checked for null is the one that is
            // awaited.
            var gate = RetirementGate;
            // A throwing gate means this attempt terminated nothing, so every known process is
            // reported as remaining.
            if (gate is not null) await gate(retirement.Digest).ConfigureAwait(false);
            Configure(retirement.Supervisor);
            report = retirement.Supervisor.Shutdown();
        }
        catch (Exception ex)
        {
            error = ex;
        }

        var clean = error is null && report!.Clean;
        // After a clean end, the ended processes go into the history record. Otherwise only the
        // unresolved identities are kept.
        var remaining =
            error is not null
                ? retirement.Supervisor.KnownProcesses()
                : clean
                    ? report!.Ended
                    : new List<SidecarProcessIdentity>(report!.Unresolved.Select(item => item.Identity)).AsReadOnly();
        var detail = clean
            ? null
            : (error is null ? Describe(report!.Unresolved) : error.GetType().Name + ": " + error.Message);

        // The final state is written before Completed is set, so waiters in Acquire and
        // ShutdownAsync observe it.
        lock (_gate)
        {
            if (clean)
            {
                retirement.State = SidecarLifecycleState.Retired;
                // Remove ours only when no newer retirement re-owns the digest.
                if (_retirements.TryGetValue(retirement.Digest, out var current) && ReferenceEquals(current, retirement))
                    _retirements.Remove(retirement.Digest);
            }
            else
            {
                retirement.State = SidecarLifecycleState.RetirementFailed;
                retirement.Processes = remaining;
                retirement.Detail = detail;
                // Restamped to the moment of failure.
                retirement.Since = DateTimeOffset.UtcNow;
            }
        }

        Write(
            clean ? "sidecar.retired" : "sidecar.retirement-failed",
            retirement.Digest,
            clean ? SidecarLifecycleState.Retired : SidecarLifecycleState.RetirementFailed,
            remaining,
            null,
            detail);
        // Completed is set on both outcomes, so waiters never hang on a failed retirement. The
        // failure is thrown only to this caller.
        retirement.Completed.TrySetResult();
        if (!clean)
        {
            throw new SidecarRetirementFailedException(retirement.Digest, remaining, detail, error);
        }
    }

    private void Configure(ExtensionHostSupervisor supervisor)
    {
        // Applied on every retirement and recovery, so a change to the registry's properties takes
        // effect at the next attempt.
        supervisor.Terminator = Terminator;
        supervisor.TerminationTimeout = TerminationTimeout;
    }

    private static string Describe(IEnumerable<SidecarUnresolvedProcess> unresolved) =>
        string.Join("; ", unresolved.Select(process => $"{process.Identity}: {process.Detail}"));

    private void Write(
        string kind,
        string digest,
        SidecarLifecycleState state,
        IReadOnlyList<SidecarProcessIdentity> processes,
        string? actor = null,
        string? detail = null)
    {
        var record = new SidecarLifecycleRecord(DateTimeOffset.UtcNow, digest, kind, state, processes, actor, detail);
        lock (_history)
        {
            _history.Add(record);
            // Caps the list at HistoryLimit by dropping the oldest record.
            if (_history.Count > HistoryLimit)
            {
                _history.RemoveAt(0);
            }
        }
        try
        {
            // Runs after the history append, so a throwing audit sink cannot lose the in-memory
            // copy.
            _audit?.Write(record);
        }
        catch
        {
            // A failed audit write must never turn a clean retirement into a
            // failed shutdown, and the history copy above is never skipped.
        }
    }

    private static bool IsCanonicalComponentDigest(string digest) =>
        digest.Length == 71
        && digest.StartsWith("sha256:", StringComparison.Ordinal)
        && digest.Skip(7).All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private sealed class Entry
    {
        public Entry(ExtensionHostSupervisor supervisor, string launchComponentPath, string launchComponentDigest)
        {
            Supervisor = supervisor;
            LaunchComponentPath = launchComponentPath;
            LaunchComponentDigest = launchComponentDigest;
            Owners = new HashSet<string>(StringComparer.Ordinal);
            Since = DateTimeOffset.UtcNow;
        }

        public ExtensionHostSupervisor Supervisor { get; }

        public string LaunchComponentPath { get; }

        public string LaunchComponentDigest { get; }

        public HashSet<string> Owners { get; }

        public DateTimeOffset Since { get; }
    }

    private sealed class Retirement
    {
        public Retirement(string digest, ExtensionHostSupervisor supervisor)
        {
            Digest = digest;
            Supervisor = supervisor;
            State = SidecarLifecycleState.Retiring;
            // Keeps awaiters' continuations from running inline inside TrySetResult on the
            // retiring thread.
            Completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Processes = Array.Empty<SidecarProcessIdentity>();
            Since = DateTimeOffset.UtcNow;
        }

        public string Digest { get; }

        public ExtensionHostSupervisor Supervisor { get; }

        public SidecarLifecycleState State { get; set; }

        public TaskCompletionSource Completed { get; }

        public IReadOnlyList<SidecarProcessIdentity> Processes { get; set; }

        public string? Detail { get; set; }

        public DateTimeOffset Since { get; set; }

        // A recovery is exclusive: its processes are retried outside the lock.
        // RecoverAsync refuses a concurrent attempt and releases this flag when
        // its attempt ends.
        public bool Recovering { get; set; }

        /// <summary>
        /// Counts Acquire calls refused while the record is failed. The count disappears when the
        /// record is removed.
        /// </summary>
        public int RefusedAcquires { get; set; }
    }
}
