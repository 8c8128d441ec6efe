/*
 * Runs event handlers for extension packages, with one sidecar host process per package digest.
 * InvokeAsync first takes a lease under _gate. The lease rejects blocked accounts and grants, and
 * links the caller's token to cancellation sources for the account and for the grant. InvokeAsync
 * then gets or starts the digest's supervisor through a per-digest semaphore and the shared
 * registry, opens a session and sends the mapped envelope. The Evict and Admit methods keep the
 * block sets, the cancel sources and each supervisor in step. Slots are retired after the idle
 * timeout, or sooner when the global ceiling forces room for a new digest.
 */
using System.IO;
using System.Linq;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions.Events;
using Dramenex.Extensions.Broker;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// Event-wake-only owner-scoped sidecar manager. It never loads extension code in Daemon and keeps each package in its own sidecar process.
/// </summary>
internal sealed class ExtensionSidecarProcessManager(
    IExtensionCapabilityBroker broker,
    string? hostExecutable = null,
    TimeSpan? idleTimeout = null,
    int globalCeiling = ExtensionSidecarProcessManager.DefaultGlobalProcessCeiling,
    ExtensionSidecarRegistry? sidecars = null,
    SandboxBudgets? eventInvocationBudgets = null,
    string? modulesRoot = null,
    IHostedExtensionAuthorityClient? hostedAuthorityClient = null)
    : IExtensionSidecarProcessManager, IExtensionEventSidecarSessions, IAsyncDisposable
{
    public const int DefaultGlobalProcessCeiling = 8;
    /// <summary>
    /// Keyed by package digest, so ProcessCount is the number of digests with a live supervisor in
    /// this manager.
    /// </summary>
    private readonly Dictionary<string, Slot> _slots = new(StringComparer.Ordinal);
    /// <summary>
    /// One start semaphore per digest, created on first start and kept for reuse by later starts of
    /// that digest.
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> _starts = new(StringComparer.Ordinal);
    /// <summary>
    /// Checked by AcquireInvokeLease, so a blocked account is refused before any process work
    /// begins.
    /// </summary>
    private readonly HashSet<string> _blockedAccounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds GrantKey values; an entry with a null digest blocks every digest of that package for
    /// the account.
    /// </summary>
    private readonly HashSet<string> _blockedGrants = new(StringComparer.Ordinal);
    /// <summary>
    /// Created lazily by leases; eviction removes and cancels the source, which cancels every
    /// in-flight invocation linked to its token.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _accountCancels = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CancellationTokenSource> _grantCancels = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private readonly IExtensionCapabilityBroker _broker = broker;
    /// <summary>
    /// Only a registry created here is disposed in DisposeAsync; an injected one is released slot
    /// by slot but left open.
    /// </summary>
    private readonly bool _ownsSidecars = sidecars is null;
    private readonly ExtensionSidecarRegistry _sidecars = sidecars ?? new ExtensionSidecarRegistry();
    private readonly string? _hostExecutable = hostExecutable;
    /// <summary>
    /// Normalized to a full path; blank input disables start authorization in
    /// CreateProcessStartAuthorization.
    /// </summary>
    private readonly string? _modulesRoot = string.IsNullOrWhiteSpace(modulesRoot) ? null : Path.GetFullPath(modulesRoot);
    private readonly IHostedExtensionAuthorityClient _hostedAuthorityClient = hostedAuthorityClient ?? new HostedExtensionAuthorityClient();
    private readonly TimeSpan _idleTimeout = idleTimeout ?? TimeSpan.FromMinutes(5);
    /// <summary>
    /// Clamped so at least one process may run, e.g. 0 or -3 becomes 1.
    /// </summary>
    private readonly int _globalCeiling = Math.Max(1, globalCeiling);
    private readonly SandboxBudgets _eventBudgets = eventInvocationBudgets ?? SandboxBudgets.Defaults;

    /// <summary>Test-only hook invoked before local lease admission.</summary>
    internal Func<ExtensionEventDeliveryTarget, Task>? BeforeInvokeLeaseCommit { get; set; }

    public int ProcessCount { get { lock (_gate) return _slots.Count; } }

    /// <summary>
    /// Replaces any existing slot for the digest without releasing it.
    /// </summary>
    internal void AdoptSlotForTest(string packageId, string digest, ExtensionHostSupervisor supervisor)
    {
        lock (_gate) _slots[digest] = new Slot(packageId, digest, supervisor);
    }

    public async Task<HandlerResult> InvokeAsync(ExtensionEventDeliveryTarget target, ExtensionEventComponentBinding binding, ExtensionEventEnvelope envelope, CancellationToken cancellationToken, InvokeContextMessage? invoke = null)
    {
        if (BeforeInvokeLeaseCommit is not null)
        {
            await BeforeInvokeLeaseCommit(target).ConfigureAwait(false);
        }
        using CancellationTokenSource linked = AcquireInvokeLease(target, cancellationToken);
        ExtensionHostSupervisor supervisor = await GetOrCreateAsync(target, binding, linked.Token).ConfigureAwait(false);
        // A new session per invocation, disposed in the finally block whether handling succeeds or
        // throws.
        ExtensionHostSession session = await supervisor.GetSessionAsync(
            target.AccountId,
            target.ContributionId,
            target.PackageId,
            binding.PackageVersion,
            linked.Token,
            eventHostedGrantBundle: null,
            InvokeContextIdentity.ForExtensionHost(invocationKind: "event-handle", extensionId: target.PackageId, packageDigest: target.PackageDigest)).ConfigureAwait(false);
        try
        {
            // A caller-supplied context is kept, but its budgets are always overwritten with the
            // manager's event budgets.
            invoke ??= InvokeContextIdentity.ForEventDelivery(target.AccountId, target.PackageId, target.PackageDigest, target.ContributionId, envelope.EventId);
            invoke.Budgets = _eventBudgets;
            string payload = await session.HandleEventAsync(
                Dramenex.Extensions.Abstractions.Mapping.WitMapper.Write(envelope),
                linked.Token,
                binding.ComponentPath,
                invoke,
                componentDigest: binding.ComponentDigest).ConfigureAwait(false);
            return Dramenex.Extensions.Abstractions.Mapping.WitMapper.ParseHandlerResult(payload);
        }
        finally { session.Dispose(); }
    }

    public void EvictPackage(string packageId, string digest)
    {
        // The slot is removed under the lock and the process is released outside it; an unknown
        // digest does nothing.
        Slot? slot; lock (_gate) _slots.Remove(digest, out slot);
        if (slot is not null) ReleaseKeepingPoison(slot.Digest);
    }

    private void ReleaseKeepingPoison(string digest)
    {
        // Poison absorbs reconcile races and must persist; only resource retirement
        // errors warrant swallowing here.
        try { _sidecars.ReleaseAsync(digest, "events").GetAwaiter().GetResult(); }
        catch (SidecarRetirementFailedException) { }
    }

    public void EvictAccount(string accountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        List<CancellationTokenSource> cancels = [];
        lock (_gate)
        {
            // Blocking happens before the cancellations, so a concurrent lease cannot register a
            // fresh source after this one is cancelled.
            _blockedAccounts.Add(accountId);
            if (_accountCancels.Remove(accountId, out CancellationTokenSource? account)) cancels.Add(account);
            // Grant keys start with the account id followed by a newline, so this takes every
            // grant source of the account, e.g. "acct\npkg\nsha" for "acct".
            foreach (KeyValuePair<string, CancellationTokenSource> item in _grantCancels.Where(item => item.Key.StartsWith(accountId + "\n", StringComparison.Ordinal)).ToArray()) { _grantCancels.Remove(item.Key); cancels.Add(item.Value); }
            foreach (Slot slot in _slots.Values) slot.Supervisor.EvictAccount(accountId);
        }
        // Cancel runs outside _gate, so callbacks registered on these tokens cannot block while
        // the lock is held.
        foreach (CancellationTokenSource cancel in cancels) { cancel.Cancel(); cancel.Dispose(); }
    }

    public void AdmitAccount(string accountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        lock (_gate)
        {
            // Cancel sources are not recreated here; the next lease creates fresh ones.
            _blockedAccounts.Remove(accountId);
            foreach (Slot slot in _slots.Values) slot.Supervisor.AdmitAccount(accountId);
        }
    }

    public void EvictPackageGrant(string accountId, string packageId, string? digest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
        List<CancellationTokenSource> cancels = [];
        lock (_gate)
        {
            // The key with an empty digest ends in "\n", which AcquireInvokeLease also checks, so
            // a null digest blocks every digest of the package.
            _blockedGrants.Add(GrantKey(accountId, packageId, digest));
            if (_grantCancels.Remove(GrantKey(accountId, packageId, digest), out CancellationTokenSource? grantCancel)) cancels.Add(grantCancel);
            if (string.IsNullOrWhiteSpace(digest))
            {
                // Leases register digest-specific keys, so every digest of the package is cancelled.
                string prefix = GrantKey(accountId, packageId, null);
                foreach (KeyValuePair<string, CancellationTokenSource> item in _grantCancels.Where(item => item.Key.StartsWith(prefix, StringComparison.Ordinal)).ToArray()) { _grantCancels.Remove(item.Key); cancels.Add(item.Value); }
            }
            // Only slots of this package are told; when a digest is given, the slot's digest must
            // also match.
            foreach (Slot slot in _slots.Values)
                if (string.Equals(slot.PackageId, packageId, StringComparison.Ordinal) && (string.IsNullOrWhiteSpace(digest) || string.Equals(slot.Digest, digest, StringComparison.Ordinal)))
                    slot.Supervisor.EvictPackageGrant(accountId, packageId, digest);
        }
        foreach (CancellationTokenSource cancel in cancels) { cancel.Cancel(); cancel.Dispose(); }
    }

    public void AdmitPackageGrant(string accountId, string packageId, string? digest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
        lock (_gate)
        {
            // Only the exact key is removed, so admitting one digest does not lift a package-wide
            // block.
            _blockedGrants.Remove(GrantKey(accountId, packageId, digest));
            foreach (Slot slot in _slots.Values)
                if (string.Equals(slot.PackageId, packageId, StringComparison.Ordinal)) slot.Supervisor.AdmitPackageGrant(accountId, packageId, digest);
        }
    }

    public void ReapIdle()
    {
        DateTimeOffset now;
        List<Slot> expired;
        // One timestamp for the whole scan; LastUsedUtc is set at slot creation and refreshed only
        // when GetOrCreateAsync reuses a slot, so busy slots can still expire.
        lock (_gate) { now = DateTimeOffset.UtcNow; expired = _slots.Values.Where(slot => now - slot.LastUsedUtc >= _idleTimeout).ToList(); foreach (Slot slot in expired) _slots.Remove(slot.Digest); }
        foreach (Slot slot in expired) ReleaseKeepingPoison(slot.Digest);
    }

    public async Task CrashAsync(string digest, CancellationToken cancellationToken = default)
    {
        Slot? slot; lock (_gate) _slots.TryGetValue(digest, out slot);
        // The supervisor is restarted in place and the slot is kept.
        if (slot is not null) await slot.Supervisor.CrashAndRestartAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<ExtensionHostSupervisor> GetOrCreateAsync(ExtensionEventDeliveryTarget target, ExtensionEventComponentBinding binding, CancellationToken cancellationToken)
    {
        // Serializes starts per digest, so two concurrent first invocations cannot both acquire;
        // the second finds the slot the first added.
        SemaphoreSlim start = StartGate(target.PackageDigest);
        await start.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                if (_slots.TryGetValue(target.PackageDigest, out Slot? existing))
                {
                    existing.LastUsedUtc = DateTimeOffset.UtcNow;
                    return existing.Supervisor;
                }
                // May release another digest's process to make room, or throw when no slot can be
                // evicted.
                EnsureCapacityLocked();
                string launchComponentPath = binding.LaunchComponentPath ?? binding.ComponentPath;
                // Example: with LaunchComponentPath null, the path falls back to ComponentPath and
                // the digest to ComponentDigest; a different launch path with no launch digest
                // throws.
                string launchComponentDigest = binding.LaunchComponentDigest
                    ?? (string.Equals(launchComponentPath, binding.ComponentPath, StringComparison.OrdinalIgnoreCase) ? binding.ComponentDigest : null)
                    ?? throw new InvalidOperationException("sidecar-launch-component-digest-required");
                // The options are passed as a factory, so they are not built here.
                ExtensionHostSupervisor supervisor = _sidecars.Acquire(target.PackageDigest, "events", launchComponentPath, launchComponentDigest, () => InstalledPackageSidecar.OptionsFor(target.PackageId, binding.PackageVersion, target.PackageDigest, launchComponentPath, launchComponentDigest, _hostExecutable ?? RunnerArtifactResolver.ResolveFromProcessLayout(), _broker, binding.CacheDirectory, idleTimeout: _idleTimeout, startAuthorization: CreateProcessStartAuthorization(target, binding)));
                _slots[target.PackageDigest] = new Slot(target.PackageId, target.PackageDigest, supervisor);
                return supervisor;
            }
        }
        finally
        {
            start.Release();
        }
    }
    /// <summary>
    /// Returns null when no modules root is set; otherwise the installed state must match the
    /// target, with a case-insensitive module id and an exact version and digest.
    /// </summary>
    private Func<CancellationToken, Task>? CreateProcessStartAuthorization(ExtensionEventDeliveryTarget target, ExtensionEventComponentBinding binding)
    {
        if (_modulesRoot is null)
        {
            // Without a modules root there is no start authorization to apply.
            return null;
        }
        if (binding.InstalledState is null || string.IsNullOrWhiteSpace(binding.InstallDirectory) ||
            !string.Equals(binding.InstalledState.ModuleId, target.PackageId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(binding.InstalledState.Version, binding.PackageVersion, StringComparison.Ordinal) ||
            !string.Equals(binding.InstalledState.PackageDigest, target.PackageDigest, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("event-installed-state-binding-mismatch");
        }
        return InstalledPackageSidecar.CreateCurrentProcessStartAuthorization(_modulesRoot, binding.InstallDirectory, binding.InstalledState, _hostedAuthorityClient);
    }

    private void EnsureCapacityLocked()
    {
        if (_slots.Count < _globalCeiling) return;
        // Chooses the least recently used slot that has been idle for at least one second, so a
        // burst of new digests beyond the ceiling throws rather than evicting active sidecars.
        Slot? idle = _slots.Values.OrderBy(slot => slot.LastUsedUtc).FirstOrDefault(slot => DateTimeOffset.UtcNow - slot.LastUsedUtc >= TimeSpan.FromSeconds(1));
        if (idle is null) throw new InvalidOperationException("extension-host global process limit reached");
        _slots.Remove(idle.Digest);
        // Released while _gate is held, and without the SidecarRetirementFailedException catch
        // used by ReleaseKeepingPoison.
        _sidecars.ReleaseAsync(idle.Digest, "events").GetAwaiter().GetResult();
    }

    private CancellationTokenSource AcquireInvokeLease(ExtensionEventDeliveryTarget target, CancellationToken caller)
    {
        lock (_gate)
        {
            if (_blockedAccounts.Contains(target.AccountId))
            {
                throw InvokeContextIdentity.Evicted(target.AccountId);
            }
            // Both the digest-specific key and the package-wide key are checked.
            if (_blockedGrants.Contains(GrantKey(target.AccountId, target.PackageId, target.PackageDigest)) || _blockedGrants.Contains(GrantKey(target.AccountId, target.PackageId, null)))
                throw InvokeContextIdentity.GrantRevoked(target.AccountId, target.PackageId, target.PackageDigest);
            // The caller disposes the linked source with a using statement; cancelling the caller,
            // account or grant token cancels the invocation.
            return CancellationTokenSource.CreateLinkedTokenSource(
                caller,
                AccountCancelTokenLocked(target.AccountId),
                GrantCancelTokenLocked(target.AccountId, target.PackageId, target.PackageDigest));
        }
    }

    private CancellationToken AccountCancelTokenLocked(string accountId)
    {
        if (_accountCancels.TryGetValue(accountId, out CancellationTokenSource? existing))
        {
            return existing.Token;
        }
        CancellationTokenSource cancellation = new();
        _accountCancels[accountId] = cancellation;
        return cancellation.Token;
    }

    private CancellationToken GrantCancelTokenLocked(string accountId, string packageId, string digest)
    {
        string key = GrantKey(accountId, packageId, digest);
        if (_grantCancels.TryGetValue(key, out CancellationTokenSource? existing))
            return existing.Token;
        CancellationTokenSource cancellation = new();
        _grantCancels[key] = cancellation;
        return cancellation.Token;
    }

    /// <summary>
    /// Uses newline separators; a null digest yields "acct\npkg\n", which is a prefix of every
    /// digest-specific key of that package and no other package.
    /// </summary>
    private static string GrantKey(string accountId, string packageId, string? digest) => $"{accountId}\n{packageId}\n{digest}";

    private SemaphoreSlim StartGate(string digest)
    {
        lock (_gate)
        {
            if (_starts.TryGetValue(digest, out SemaphoreSlim? gate)) return gate;
            gate = new SemaphoreSlim(1, 1);
            _starts[digest] = gate;
            return gate;
        }
    }

    public async ValueTask DisposeAsync()
    {
        Slot[] slots;
        CancellationTokenSource[] cancels;
        lock (_gate)
        {
            slots = _slots.Values.ToArray();
            _slots.Clear();
            Dictionary<string, CancellationTokenSource>.ValueCollection accountCancels = _accountCancels.Values;
            Dictionary<string, CancellationTokenSource>.ValueCollection grantCancels = _grantCancels.Values;
            int i = 0;
            // Account and grant sources are gathered into one array so they can be disposed after
            // the lock is released.
            cancels = new CancellationTokenSource[accountCancels.Count + grantCancels.Count];
            foreach (CancellationTokenSource cancel in accountCancels) cancels[i++] = cancel;
            foreach (CancellationTokenSource cancel in grantCancels) cancels[i++] = cancel;
            _accountCancels.Clear();
            _grantCancels.Clear();
            _blockedAccounts.Clear();
            _blockedGrants.Clear();
        }
        // The sources are disposed without being cancelled.
        foreach (CancellationTokenSource cancel in cancels) cancel.Dispose();
        List<Exception>? failures = null;
        try
        {
            // Collect first so every sidecar is released even when some retirements fail.
            await _sidecars.ReleaseAllAsync(slots.Select(slot => (slot.Digest, "events"))).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SidecarRetirementFailedException or AggregateException)
        {
            (failures ??= []).Add(exception);
        }
        // The registry is disposed even if releasing slots failed.
        if (_ownsSidecars)
        {
            try { await _sidecars.DisposeAsync().ConfigureAwait(false); }
            catch (SidecarShutdownFailedException exception) { (failures ??= []).Add(exception); }
        }
        // Release and shutdown failures are reported together after all cleanup has run.
        if (failures is not null) throw new AggregateException("sidecar-retirement-failed", failures);
    }

    /// <summary>
    /// Tracks one running sidecar: its package, its digest key and its supervisor.
    /// </summary>
    private sealed class Slot(string packageId, string digest, ExtensionHostSupervisor supervisor)
    {
        public string PackageId { get; } = packageId;
        public string Digest { get; } = digest;
        public ExtensionHostSupervisor Supervisor { get; } = supervisor;
        /// <summary>
        /// Starts at creation time; ReapIdle and EnsureCapacityLocked compare it with the current
        /// time.
        /// </summary>
        public DateTimeOffset LastUsedUtc { get; set; } = DateTimeOffset.UtcNow;
    }
}
