/*
 * Maps contribution names to factories and resolves them into instances, caching one per
 * singleton, account or session scope key and tracking invocation-scoped results through weak
 * leases. Each registration gets an incarnation from a clock shared with its overlays, plus a
 * generation that starts at 1 and that Replace increments; cached products and handles are valid
 * only for the exact pair they were made under. A session overlay from CreateSessionOverlay falls
 * through to its parent for lookups, snapshots, collision checks and health reports, taking the
 * parent's lock while it may hold its own. Replace, TryRemove, the evictions and disposal take
 * superseded products out of the cache and lease list under the lock, then cancel their lifetime
 * tokens and dispose them after releasing it. Resolve runs the factory outside the lock and
 * re-checks the version before attaching the result, so a racing Replace or removal disposes the
 * new instance and throws RegistrationRetiredException.
 */
using System.Collections.Concurrent;
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.Extensions.Abstractions.Registry;

public sealed class ContributionRegistry<T> : IContributionRegistry<T>, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// With this at 3, failures 1 and 2 in a row give Degraded and the third gives Unhealthy; one
    /// success resets the count to zero and marks Healthy.
    /// </summary>
    private const int UnhealthyAfterConsecutiveFailures = 3;

    /// <summary>
    /// Null for a root registry; for an overlay, names missing from _entries are looked up here,
    /// and its lock is taken while this registry may already hold _gate.
    /// </summary>
    private readonly ContributionRegistry<T>? _parent;
    private readonly IReadOnlySet<string> _reservedImplementationIds;
    /// <summary>
    /// Shared with every overlay, so a name removed and registered again, here or in any overlay,
    /// gets a new incarnation and older handles and cached instances stop matching.
    /// </summary>
    private readonly IncarnationClock _incarnations;
    private readonly object _gate = new();
    /// <summary>
    /// Names compare case-insensitively, so registering "Foo" collides with an existing "foo".
    /// </summary>
    private readonly Dictionary<string, LiveRegistration> _entries =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One instance per (contribution id, scope key); each carries the incarnation and generation
    /// it was built for, and TryGetCached serves it only when both still match.
    /// </summary>
    private readonly Dictionary<CacheKey, CachedInstance> _cache = new();
    /// <summary>
    /// Invocation-scoped products are never reused; a lease keeps only a weak reference plus the
    /// token source, so retirement can still cancel and dispose a living instance without keeping
    /// it alive.
    /// </summary>
    private readonly List<InvocationLease> _invocations = new();
    private bool _disposed;

    /// <summary>
    /// Builds a root registry with a fresh clock; a null reserved set falls back to
    /// ReservedImplementationIds.LlmBuiltIns.
    /// </summary>
    public ContributionRegistry(IReadOnlySet<string>? reservedImplementationIds = null)
        : this(null, reservedImplementationIds ?? ReservedImplementationIds.LlmBuiltIns, new IncarnationClock())
    {
    }

    private ContributionRegistry(
        ContributionRegistry<T>? parent,
        IReadOnlySet<string> reservedImplementationIds,
        IncarnationClock incarnations)
    {
        _parent = parent;
        _reservedImplementationIds = reservedImplementationIds;
        _incarnations = incarnations;
    }

    public RegistryEntry<T> Register(RegistryEntry<T> entry)
    {
        // The handle is discarded, so a caller of this overload has nothing to pass to TryRemove
        // later.
        RegisterWithHandle(entry);
        return entry;
    }

    public RegistrationHandle RegisterWithHandle(RegistryEntry<T> entry)
    {
        // Validation runs before the lock, so an invalid entry throws even on a disposed registry.
        ValidateEntry(entry);
        lock (_gate)
        {
            ThrowIfDisposed();
            // The check also covers the parent chain, so an overlay cannot shadow a name its
            // parent already holds.
            if (HasContribution(entry.ContributionId))
            {
                throw new ContributionCollisionException(
                    entry.ContributionId,
                    TryGetLiveUnlocked(entry.ContributionId, out var owner, out _, out _) ? owner.PackageId : string.Empty);
            }
            // On a fresh clock the first registration gets incarnation 1, so its handle is (id, 1,
            // 1).
            var incarnation = _incarnations.Next();
            _entries[entry.ContributionId] = new LiveRegistration(
                entry,
                incarnation,
                generation: 1);
            return new RegistrationHandle(entry.ContributionId, incarnation, Generation: 1);
        }
    }

    /// <summary>
    /// Only names held locally can be replaced; a name that exists only in the parent throws
    /// KeyNotFoundException from an overlay.
    /// </summary>
    public RegistrationHandle Replace(RegistryEntry<T> entry)
    {
        ValidateEntry(entry);
        RetirementBatch retired;
        RegistrationHandle siblingHandle;
        lock (_gate)
        {
            ThrowIfDisposed();
            if (!_entries.TryGetValue(entry.ContributionId, out var live))
            {
                throw new KeyNotFoundException(entry.ContributionId);
            }
            // There are no partial updates. Replace stamps a fresh generation
            // and retires every product of the superseded generation while
            // keeping this registration's incarnation.
            live.Generation++;
            live.Entry = entry;
            retired = TakeCached(entry.ContributionId);
            // Example: going from generation 1 to 2, every cached instance of the id in any scope
            // is taken, plus the leases stamped with generation 1; leases from generations before
            // that were taken by earlier replacements.
            retired.Add(TakeInvocations(entry.ContributionId, live.Incarnation, live.Generation - 1L));
            siblingHandle = new RegistrationHandle(
                entry.ContributionId,
                live.Incarnation,
                live.Generation);
        }
        // Cancellation and disposal run after the lock is released, so product dispose code cannot
        // block or reenter the registry while it holds _gate.
        retired.Retire();
        // The returned handle carries the new generation; a handle from before the replacement no
        // longer matches in TryRemove.
        return siblingHandle;
    }

    public bool TryRemove(RegistrationHandle handle)
    {
        // An unbound handle returns false before the disposed check, so it never throws
        // ObjectDisposedException.
        if (!handle.IsBound)
        {
            return false;
        }
        RetirementBatch retired;
        lock (_gate)
        {
            ThrowIfDisposed();
            // A handle matches only when incarnation and generation are both equal, so a stale
            // handle or one issued by another registry in the tree fails quietly.
            if (!_entries.TryGetValue(handle.ContributionId, out var live)
                || live.Incarnation != handle.Incarnation
                || live.Generation != handle.Generation)
            {
                return false;
            }
            _entries.Remove(handle.ContributionId);
            retired = TakeCached(handle.ContributionId);
            retired.Add(TakeInvocations(
                handle.ContributionId,
                handle.Incarnation,
                handle.Generation));
        }
        // Remove publishes the absence and retires every product owned by that
        // handle's exact (id, incarnation, generation) to the same sequence
        // point.
        retired.Retire();
        return true;
    }

    public IReadOnlyList<RegistryEntry<T>> Snapshot()
    {
        // CaptureMerged checks again, so disposal racing between the two checks still throws.
        ThrowIfDisposedLocked();
        return CaptureMerged().Select(live => live.Entry).ToArray();
    }

    public T Resolve(string contributionId, ExtensionExecutionContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contributionId);
        ArgumentNullException.ThrowIfNull(context);
        // From here on the context is the one returned by BindHostIssued, not the caller's
        // original.
        context = ExtensionExecutionContext.BindHostIssued(context);
        if (!TryGetLive(contributionId, out var entry, out var incarnation, out var generation))
        {
            throw new KeyNotFoundException(contributionId);
        }
        // Context rules are enforced before any cache hit, so a cached instance is never returned
        // to a caller lacking the account or session its scope needs.
        EnsureContext(entry.Scope, context);
        // Invocation scope yields a null key, which skips both cache lookups and ends in a lease.
        var scopeKey = ScopeKey(entry.Scope, context);
        if (scopeKey is not null)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                if (TryGetCached(contributionId, incarnation, generation, scopeKey, out var cached))
                {
                    return cached;
                }
            }
        }
        // Never run a host/WASM factory while holding the visibility gate; the
        // exact generation is still checked when an owner is attached.
        var lifetime = new CancellationTokenSource();
        var factoryContext = FactoryContext(entry, context, lifetime.Token);
        T instance;
        try
        {
            instance = entry.Factory(factoryContext);
        }
        catch
        {
            lifetime.Dispose();
            throw;
        }
        if (instance is null)
        {
            lifetime.Dispose();
            throw new InvalidOperationException(
                $"Contribution '{contributionId}' factory returned null.");
        }
        List<object>? orphaned = null;
        RetirementBatch? superseded = null;
        T cachedWinner = default!;
        var retired = false;
        var usedCache = false;
        // The second pass re-reads the live registration, because Replace, TryRemove or another
        // Resolve may have run while the factory was executing.
        lock (_gate)
        {
            ThrowIfDisposed();
            // Leases whose instances were already collected are dropped here, since this is the
            // only place they are pruned.
            PruneInvocations();
            // Removal, replacement or re-registration since the first lookup makes the new
            // instance an orphan; it is disposed below and the caller gets
            // RegistrationRetiredException.
            if (!TryGetLiveUnlocked(contributionId, out var current, out var currentIncarnation,
                    out var currentGeneration)
                || currentIncarnation != incarnation
                || currentGeneration != generation)
            {
                orphaned = [instance];
                retired = true;
            }
            else if (scopeKey is not null && TryGetCached(contributionId, incarnation, generation, scopeKey, out cachedWinner))
            {
                orphaned = [instance];
                usedCache = true;
            }
            else if (scopeKey is not null)
            {
                // Anything still under this key was built for another incarnation or generation,
                // since TryGetCached just failed, for example a parent entry replaced after this
                // overlay cached it; it is retired after the lock.
                superseded = TakeCachedWhere(item => item.Key == new CacheKey(contributionId, scopeKey));
                _cache[new CacheKey(contributionId, scopeKey)] =
                    new CachedInstance(instance, incarnation, generation, lifetime);
            }
            else
            {
                // The instance goes to the caller uncached; the lease lets retirement by id,
                // account or session still reach it.
                _invocations.Add(new InvocationLease(
                    contributionId,
                    incarnation,
                    generation,
                    context.AccountId!,
                    context.SessionId,
                    lifetime,
                    new WeakReference(instance)));
            }
        }
        superseded?.Retire();
        // An orphan's token is cancelled before disposal so code watching it stops first, then the
        // token source is released.
        if (orphaned is not null)
        {
            lifetime.Cancel();
            DisposeAll(orphaned);
            lifetime.Dispose();
        }
        if (retired)
        {
            throw new RegistrationRetiredException();
        }
        return usedCache ? cachedWinner : instance;
    }

    // Health is mutable per name, never per entry or incarnation: the most
    // recent outcome wins and removes purge it with their entries.
    public void ReportSuccess(string contributionId) => ReportOutcome(contributionId, success: true);

    public void ReportFailure(string contributionId) => ReportOutcome(contributionId, success: false);

    /// <summary>
    /// A name not held locally, or any name once this registry is disposed, is forwarded to the
    /// parent; at a root nothing happens and nothing throws.
    /// </summary>
    private void ReportOutcome(string contributionId, bool success)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contributionId);
        lock (_gate)
        {
            if (!_disposed && _entries.TryGetValue(contributionId, out var live))
            {
                if (success)
                {
                    live.ConsecutiveFailures = 0;
                    live.LiveHealth = HealthStatus.Healthy;
                }
                else
                {
                    live.ConsecutiveFailures++;
                    live.LiveHealth = live.ConsecutiveFailures >= UnhealthyAfterConsecutiveFailures
                        ? HealthStatus.Unhealthy
                        : HealthStatus.Degraded;
                }
                return;
            }
        }
        // The parent is called after this registry's lock is released.
        _parent?.ReportOutcome(contributionId, success);
    }

    /// <summary>
    /// The overlay shares this registry's reserved ids and incarnation clock but starts with no
    /// entries, cache or leases; once this registry is disposed, overlay lookups that fall through
    /// to it throw ObjectDisposedException.
    /// </summary>
    public IContributionRegistry<T> CreateSessionOverlay()
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            return new ContributionRegistry<T>(this, _reservedImplementationIds, _incarnations);
        }
    }

    /// <summary>
    /// Account-scoped keys match exactly and session-scoped keys match by their account prefix;
    /// leases match on exact account; singletons and registrations are left in place.
    /// </summary>
    public void EvictAccount(string accountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        RetirementBatch retired;
        lock (_gate)
        {
            ThrowIfDisposed();
            retired = TakeCachedWhere(item => MatchesAccount(item.Key, accountId));
            retired.Add(TakeInvocationsForAccount(accountId));
        }
        retired.Retire();
    }

    public void EvictSession(string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        RetirementBatch retired;
        lock (_gate)
        {
            ThrowIfDisposed();
            retired = TakeCachedWhere(item => MatchesSession(item.Key, sessionId));
            retired.Add(TakeInvocationsForSession(sessionId));
        }
        retired.Retire();
    }

    /// <summary>
    /// Repeated calls return at once; setting _disposed inside the lock makes every later locked
    /// operation throw.
    /// </summary>
    public void Dispose()
    {
        RetirementBatch retired;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            retired = TakeCachedWhere(_ => true);
            retired.Add(TakeAllInvocations());
            // Clearing entries also discards their health state.
            _entries.Clear();
        }
        retired.Retire();
    }

    /// <summary>
    /// Same steps as Dispose, but awaits each instance's asynchronous disposal instead of blocking
    /// on it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        RetirementBatch retired;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            retired = TakeCachedWhere(_ => true);
            retired.Add(TakeAllInvocations());
            _entries.Clear();
        }
        await retired.RetireAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Counts cached instances only; invocation leases are not included.
    /// </summary>
    internal int RetainedInstanceCount
    {
        get
        {
            lock (_gate)
            {
                return _cache.Count;
            }
        }
    }

    private void ValidateEntry(RegistryEntry<T> entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.ContributionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.ImplementationId);
        ArgumentNullException.ThrowIfNull(entry.Factory);
        // A WASM product holds call authority from its context, so only invocation scope, which is
        // never cached, is allowed.
        if (entry.Origin == ContributionOrigin.InstalledWasm
            && entry.Scope != FactoryScope.Invocation)
        {
            throw new ArgumentException(
                "Installed WASM contributions must be invocation-scoped so call authority is not reused.");
        }
        // Native built-ins may use the unique built-in provider names; every
        // package-backed origin cannot claim or shadow those names.
        if (entry.Origin != ContributionOrigin.NativeBuiltIn
            && _reservedImplementationIds.Contains(entry.ImplementationId))
        {
            throw new ReservedImplementationIdException(entry.ImplementationId);
        }
        ValidateTrustOrigin(entry);
    }

    /// <summary>
    /// Native built-ins must have no package id or digest and must carry the built-in trust
    /// subject; every other origin must use a non-reserved package id and must not carry that
    /// subject.
    /// </summary>
    private static void ValidateTrustOrigin(RegistryEntry<T> entry)
    {
        if (entry.Origin == ContributionOrigin.NativeBuiltIn)
        {
            if (entry.PackageId is not null || entry.Digest is not null)
            {
                throw new TrustOriginMismatchException(
                    entry.ContributionId,
                    "a native built-in has no package id or digest.");
            }
            if (!ReservedPackageNamespaces.ClaimsBuiltInTrust(entry.TrustSubject))
            {
                throw new TrustOriginMismatchException(
                    entry.ContributionId,
                    "a native built-in must carry the host's built-in trust subject.");
            }
            return;
        }
        if (ReservedPackageNamespaces.IsReserved(entry.PackageId))
        {
            throw new ReservedPackageIdException(entry.PackageId!);
        }
        if (ReservedPackageNamespaces.ClaimsBuiltInTrust(entry.TrustSubject))
        {
            throw new TrustOriginMismatchException(
                entry.ContributionId,
                "only a native built-in may carry the built-in trust subject.");
        }
    }

    /// <summary>
    /// The caller holds this registry's lock; the parent is checked under its own lock, recursing
    /// up the chain.
    /// </summary>
    private bool HasContribution(string contributionId) =>
        _entries.ContainsKey(contributionId) || (_parent?.HasContributionLocked(contributionId) == true);

    private bool HasContributionLocked(string contributionId)
    {
        lock (_gate)
        {
            return HasContribution(contributionId);
        }
    }

    /// <summary>
    /// Locked entry point used by overlays reaching into their parent; it throws if this registry
    /// is disposed.
    /// </summary>
    private bool TryGetLive(
        string contributionId,
        out RegistryEntry<T> entry,
        out long incarnation,
        out long generation)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            return TryGetLiveUnlocked(contributionId, out entry, out incarnation, out generation);
        }
    }

    /// <summary>
    /// Local entries win; otherwise the parent is searched under its lock. On a miss the outputs
    /// are null and zero.
    /// </summary>
    private bool TryGetLiveUnlocked(
        string contributionId,
        out RegistryEntry<T> entry,
        out long incarnation,
        out long generation)
    {
        if (_entries.TryGetValue(contributionId, out var live))
        {
            entry = live.Entry;
            incarnation = live.Incarnation;
            generation = live.Generation;
            return true;
        }
        if (_parent is not null)
        {
            return _parent.TryGetLive(contributionId, out entry, out incarnation, out generation);
        }
        entry = null!;
        incarnation = 0;
        generation = 0;
        return false;
    }

    /// <summary>
    /// Local entries are copied under the lock and parent entries are gathered after it is
    /// released, so levels are captured at slightly different moments.
    /// </summary>
    private IReadOnlyList<LiveSnapshot> CaptureMerged()
    {
        LiveSnapshot[] local;
        lock (_gate)
        {
            ThrowIfDisposed();
            local = _entries.Values
                .Select(live => new LiveSnapshot(
                    EffectiveEntry(live),
                    live.Incarnation,
                    live.Generation))
                .ToArray();
        }
        var merged = new Dictionary<string, LiveSnapshot>(StringComparer.OrdinalIgnoreCase);
        if (_parent is not null)
        {
            foreach (var inherited in _parent.CaptureMerged())
            {
                merged[inherited.Entry.ContributionId] = inherited;
            }
        }
        foreach (var session in local)
        {
            // Local entries overwrite inherited ones with the same name regardless of case, so an
            // overlay's view shadows its parent's.
            merged[session.Entry.ContributionId] = session;
        }
        // Sorting by Origin, then by name regardless of case, keeps snapshot order stable between
        // calls.
        return merged.Values
            .OrderBy(live => live.Entry.Origin)
            .ThenBy(live => live.Entry.ContributionId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A key that is present but stamped with another incarnation or generation counts as a miss,
    /// so stale products are never returned.
    /// </summary>
    private bool TryGetCached(
        string contributionId,
        long incarnation,
        long generation,
        string scopeKey,
        out T instance)
    {
        if (_cache.TryGetValue(new CacheKey(contributionId, scopeKey), out var cached)
            && cached.Incarnation == incarnation
            && cached.Generation == generation)
        {
            instance = cached.Instance;
            return true;
        }
        instance = default!;
        return false;
    }

    /// <summary>
    /// Takes every scope's instance for the id, matching the id regardless of case.
    /// </summary>
    private RetirementBatch TakeCached(string contributionId) =>
        TakeCachedWhere(item =>
            string.Equals(item.Key.ContributionId, contributionId, StringComparison.OrdinalIgnoreCase));

    private RetirementBatch TakeCachedWhere(Func<KeyValuePair<CacheKey, CachedInstance>, bool> predicate)
    {
        var retired = new RetirementBatch();
        // Iterating over a copy lets entries be removed from _cache during the loop.
        foreach (var item in _cache.ToArray())
        {
            if (!predicate(item))
            {
                continue;
            }
            _cache.Remove(item.Key);
            retired.AddCached(item.Value);
        }
        return retired;
    }

    private RetirementBatch TakeInvocations(
        string contributionId,
        long incarnation,
        long generation)
    {
        var retired = new RetirementBatch();
        // Walking backwards keeps RemoveAt from skipping the element that follows each removal.
        for (var index = _invocations.Count - 1; index >= 0; index--)
        {
            var lease = _invocations[index];
            if (!string.Equals(lease.ContributionId, contributionId, StringComparison.OrdinalIgnoreCase)
                || lease.Incarnation != incarnation
                || lease.Generation != generation)
            {
                continue;
            }
            _invocations.RemoveAt(index);
            retired.AddLease(lease);
        }
        return retired;
    }

    private RetirementBatch TakeInvocationsForAccount(string accountId)
    {
        var retired = new RetirementBatch();
        for (var index = _invocations.Count - 1; index >= 0; index--)
        {
            var lease = _invocations[index];
            // Ordinal comparison, so account ids differing only in case are distinct.
            if (!string.Equals(lease.AccountId, accountId, StringComparison.Ordinal))
            {
                continue;
            }
            _invocations.RemoveAt(index);
            retired.AddLease(lease);
        }
        return retired;
    }

    private RetirementBatch TakeInvocationsForSession(string sessionId)
    {
        var retired = new RetirementBatch();
        for (var index = _invocations.Count - 1; index >= 0; index--)
        {
            var lease = _invocations[index];
            // Leases with no session id never match, because callers pass a non-blank session id.
            if (!string.Equals(lease.SessionId, sessionId, StringComparison.Ordinal))
            {
                continue;
            }
            _invocations.RemoveAt(index);
            retired.AddLease(lease);
        }
        return retired;
    }

    private RetirementBatch TakeAllInvocations()
    {
        var retired = new RetirementBatch();
        foreach (var lease in _invocations)
        {
            retired.AddLease(lease);
        }
        _invocations.Clear();
        return retired;
    }

    /// <summary>
    /// Caller holds _gate. A collected instance cannot be disposed, so only its token source is
    /// released, without being cancelled.
    /// </summary>
    private void PruneInvocations()
    {
        for (var index = _invocations.Count - 1; index >= 0; index--)
        {
            if (_invocations[index].Target.IsAlive)
            {
                continue;
            }
            _invocations[index].Lifetime.Dispose();
            _invocations.RemoveAt(index);
        }
    }

    private static string? ScopeKey(FactoryScope scope, ExtensionExecutionContext context) =>
        scope switch
        {
            FactoryScope.Singleton => string.Empty,
            FactoryScope.Account => $"a:{context.AccountId}",
            FactoryScope.Session => $"s:{context.AccountId}\u001F{context.SessionId}",
            _ => null
        };

    /// <summary>
    /// Non-invocation products outlive the call, so their factory sees the context without call
    /// authority; extension id, digest and contribution id are set only for installed WASM and
    /// cleared for every other origin.
    /// </summary>
    private static ExtensionExecutionContext FactoryContext(
        RegistryEntry<T> entry,
        ExtensionExecutionContext context,
        CancellationToken registrationToken) =>
        (entry.Scope == FactoryScope.Invocation ? context : context.WithoutCallAuthority())
        .WithRegistrationToken(registrationToken) with
        {
            ExtensionId = entry.Origin == ContributionOrigin.InstalledWasm ? entry.PackageId : null,
            PackageDigest = entry.Origin == ContributionOrigin.InstalledWasm ? entry.Digest : null,
            ContributionId = entry.Origin == ContributionOrigin.InstalledWasm
                ? entry.ContributionId
                : null
        };

    private static bool MatchesAccount(CacheKey key, string accountId) =>
        string.Equals(key.ScopeKey, $"a:{accountId}", StringComparison.Ordinal)
        || key.ScopeKey.StartsWith($"s:{accountId}\u001F", StringComparison.Ordinal);

    private static bool MatchesSession(CacheKey key, string sessionId) =>
        key.ScopeKey.StartsWith("s:", StringComparison.Ordinal)
        && key.ScopeKey.EndsWith($"\u001F{sessionId}", StringComparison.Ordinal);

    /// <summary>
    /// Singleton needs nothing; trusted host operations skip the account checks but session scope
    /// still needs a session id; anything else needs a real, non-synthetic account.
    /// </summary>
    private static void EnsureContext(FactoryScope scope, ExtensionExecutionContext context)
    {
        if (scope == FactoryScope.Singleton)
        {
            return;
        }
        if (context.IsTrustedHostOperation)
        {
            if (scope == FactoryScope.Session && string.IsNullOrWhiteSpace(context.SessionId))
            {
                throw new ArgumentException("Trusted host session scope requires a session id.");
            }
            return;
        }
        if (string.IsNullOrWhiteSpace(context.AccountId) || ExtensionExecutionContext.IsSyntheticHostAccount(context.AccountId))
        {
            throw new MissingExecutionAccountException();
        }
        if (scope == FactoryScope.Session && string.IsNullOrWhiteSpace(context.SessionId))
        {
            throw new ArgumentException("Session-scoped resolve requires a session id.");
        }
    }

    private static void DisposeAll(List<object> instances)
    {
        foreach (var instance in instances)
        {
            DisposeQuiet(instance);
        }
    }

    private static async ValueTask DisposeAllAsync(List<object> instances)
    {
        foreach (var instance in instances)
        {
            await DisposeQuietAsync(instance).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// IAsyncDisposable is preferred over IDisposable; an incomplete ValueTask is blocked on
    /// through AsTask.
    /// </summary>
    private static void DisposeQuiet(object instance)
    {
        try
        {
            if (instance is IAsyncDisposable asyncDisposable)
            {
                var task = asyncDisposable.DisposeAsync();
                if (!task.IsCompletedSuccessfully)
                {
                    task.AsTask().GetAwaiter().GetResult();
                }
            }
            else if (instance is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
        catch
        {
            // Retirement is best-effort; a failed dispose must not turn an
            // otherwise authoritative removal/replacement into a throw.
        }
    }

    /// <summary>
    /// Exceptions are swallowed for the same reason as in DisposeQuiet.
    /// </summary>
    private static async ValueTask DisposeQuietAsync(object instance)
    {
        try
        {
            if (instance is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            }
            else if (instance is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Health is replaced in a copy only once an outcome was reported; otherwise the registered
    /// entry is returned unchanged.
    /// </summary>
    private static RegistryEntry<T> EffectiveEntry(LiveRegistration live) =>
        live.LiveHealth is { } health ? live.Entry with { Health = health } : live.Entry;

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    private void ThrowIfDisposedLocked()
    {
        lock (_gate)
        {
            ThrowIfDisposed();
        }
    }

    /// <summary>
    /// Mutable per-name state, read and written only under the owning registry's _gate; Incarnation
    /// is fixed while Entry and Generation change on Replace.
    /// </summary>
    private sealed class LiveRegistration(
        RegistryEntry<T> entry,
        long incarnation,
        long generation)
    {
        public RegistryEntry<T> Entry { get; set; } = entry;
        public long Incarnation { get; } = incarnation;
        public long Generation { get; set; } = generation;
        public HealthStatus? LiveHealth { get; set; }
        public int ConsecutiveFailures { get; set; }
    }

    private readonly record struct LiveSnapshot(
        RegistryEntry<T> Entry,
        long Incarnation,
        long Generation);

    private readonly record struct CacheKey(string ContributionId, string ScopeKey);

    private sealed class CachedInstance
    {
        public CachedInstance(
            T instance,
            long incarnation,
            long generation,
            CancellationTokenSource lifetime)
        {
            Instance = instance;
            Incarnation = incarnation;
            Generation = generation;
            Lifetime = lifetime;
        }

        public T Instance { get; }
        public long Incarnation { get; }
        public long Generation { get; }
        public CancellationTokenSource Lifetime { get; }
    }

    private sealed class InvocationLease
    {
        public InvocationLease(
            string contributionId,
            long incarnation,
            long generation,
            string accountId,
            string? sessionId,
            CancellationTokenSource lifetime,
            WeakReference target)
        {
            ContributionId = contributionId;
            Incarnation = incarnation;
            Generation = generation;
            AccountId = accountId;
            SessionId = sessionId;
            Lifetime = lifetime;
            Target = target;
        }

        public string ContributionId { get; }
        public long Incarnation { get; }
        public long Generation { get; }
        public string AccountId { get; }
        public string? SessionId { get; }
        public CancellationTokenSource Lifetime { get; }
        public WeakReference Target { get; }
    }

    /// <summary>
    /// Built under the lock and used after it by the single thread that filled it; every cancel and
    /// dispose swallows its own failure so the rest of the batch still runs.
    /// </summary>
    private sealed class RetirementBatch
    {
        private readonly List<object> _instances = [];
        private readonly List<CancellationTokenSource> _tokens = [];

        public void AddCached(CachedInstance cached)
        {
            _tokens.Add(cached.Lifetime);
            if (cached.Instance is not null)
            {
                _instances.Add(cached.Instance);
            }
        }

        public void AddLease(InvocationLease lease)
        {
            _tokens.Add(lease.Lifetime);
            // A collected target leaves only its token source to cancel and dispose.
            if (lease.Target.Target is { } target)
            {
                _instances.Add(target);
            }
        }

        public void Add(RetirementBatch other)
        {
            _instances.AddRange(other._instances);
            _tokens.AddRange(other._tokens);
        }

        public void Retire()
        {
            // Tokens are cancelled before any instance is disposed, so products watching their
            // registration token see retirement first.
            Cancel();
            ContributionRegistry<T>.DisposeAll(_instances);
            Dispose();
        }

        public async ValueTask RetireAsync()
        {
            Cancel();
            await ContributionRegistry<T>.DisposeAllAsync(_instances).ConfigureAwait(false);
            Dispose();
        }

        private void Cancel()
        {
            foreach (var token in _tokens)
            {
                try
                {
                    token.Cancel();
                }
                catch
                {
                }
            }
        }

        private void Dispose()
        {
            foreach (var token in _tokens)
            {
                try
                {
                    token.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Interlocked increments keep values distinct even though overlays advance the clock under
    /// different locks.
    /// </summary>
    private sealed class IncarnationClock
    {
        private long _next;

        public long Next()
        {
            var value = Interlocked.Increment(ref _next);
            // A value that is zero or negative means the counter wrapped past long.MaxValue, so
            // registration stops rather than reuse an incarnation.
            if (value <= 0)
            {
                throw new InvalidOperationException("Registration incarnation space exhausted.");
            }
            return value;
        }
    }
}
