/*
 * Keeps an in-memory map from random opaque process references to supervised native services, each
 * tagged with the identity it was acquired under. AcquireAsync starts a service through the
 * supervisor and returns a lease whose disposal routes to ReleaseAsync. TryResolve turns a
 * reference plus a matching identity into a NativeDependencyProcessReference that looks the entry
 * up again on every call. Acquire, release and shutdown take turns through one semaphore, while
 * lookups read the concurrent dictionary without it and reject entries flagged as retiring.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Record-struct equality compares all eight strings, so a lookup matches only when every field,
/// including the digest in its parsed form, equals the stored one.
/// </summary>
public readonly record struct NativeDependencyProcessBindingIdentity(
    string AccountId,
    string ApplicationId,
    string OwnerId,
    string PackageId,
    string GenerationId,
    string MachineId,
    string ArtifactDigest,
    string CredentialBindingId = "none");

/// <summary>
/// In-memory host-owned authority for native-service process leases. Callers receive no
/// executable path. Live references expose only bound invocation.
/// </summary>
public sealed class NativeDependencyProcessBindingRegistry : IAsyncDisposable
{
    /// <summary>
    /// A reference is this prefix plus 43 URL-safe base64 characters, 50 characters in all.
    /// </summary>
    private const string ProcessRefPrefix = "ndproc_";
    private readonly NativeDependencyProcessSupervisor _supervisor;
    /// <summary>
    /// Keys are compared ordinally, so references differing only in letter case are distinct.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Acquire, release and the shutdown sweep hold this one at a time, so an entry cannot be added
    /// or removed while the sweep is stopping services.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private readonly object _disposeSync = new();
    /// <summary>
    /// A finished or running shutdown is reused by later DisposeAsync calls; a faulted one is
    /// replaced by a new sweep.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// 0 while open, 1 once disposal starts; lookups read it without taking the gate.
    /// </summary>
    private int _disposed;

    public NativeDependencyProcessBindingRegistry(NativeDependencyProcessSupervisor supervisor)
    {
        _supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
    }

    public async Task<NativeDependencyProcessBindingLease> AcquireAsync(
        NativeDependencySupervisorRequest request,
        CancellationToken cancellationToken = default)
    {
        request = NativeDependencyProcessSupervisor.SnapshotRequest(request);
        // The identity is built before waiting on the gate, so a request whose digest does not
        // parse throws ArgumentException without taking the gate.
        var identity = CreateIdentity(request);
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The check runs while holding the gate, and the shutdown sweep also waits for the
            // gate, so any entry added here is present when the sweep runs.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            var service = await _supervisor.AcquireAsync(request, cancellationToken).ConfigureAwait(false);
            try
            {
                // The bearer candidate never contains path, machine, or test-profile material.
                string processRef;
                // TryAdd fails only on a duplicate key, so a collision of two 256-bit random
                // values just draws again.
                do processRef = CreateProcessRef();
                while (!_entries.TryAdd(processRef, new Entry(identity, service)));
                return new NativeDependencyProcessBindingLease(this, processRef, identity);
            }
            catch
            {
                // If registration or lease construction throws, the started service would
                // otherwise be left with no owner.
                await service.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally { _lifecycleGate.Release(); }
    }

    /// <summary>
    /// Returns false, with a null reference, for a malformed reference, an invalid identity, a
    /// disposed registry, an unknown or retiring entry, or an identity mismatch. The returned
    /// reference holds the normalized identity, so its later lookups compare equal.
    /// </summary>
    public bool TryResolve(
        string processRef,
        NativeDependencyProcessBindingIdentity expectedIdentity,
        out NativeDependencyProcessReference? reference)
    {
        reference = null;
        if (!IsWellFormedProcessRef(processRef) ||
            !TryNormalizeIdentity(expectedIdentity, out var normalizedIdentity) ||
            Volatile.Read(ref _disposed) != 0 || !_entries.TryGetValue(processRef, out var entry) ||
            Volatile.Read(ref entry.IsRetiring) != 0 || entry.Identity != normalizedIdentity)
        {
            return false;
        }
        reference = new NativeDependencyProcessReference(this, processRef, normalizedIdentity);
        return true;
    }

    /// <summary>
    /// Returns false when the reference or identity is invalid, the entry is gone, or the identity
    /// differs; a second release of the same reference returns false because the first removed it.
    /// </summary>
    public async ValueTask<bool> ReleaseAsync(
        string processRef,
        NativeDependencyProcessBindingIdentity expectedIdentity)
    {
        if (!IsWellFormedProcessRef(processRef) || !TryNormalizeIdentity(expectedIdentity, out var normalizedIdentity))
        {
            return false;
        }
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_entries.TryGetValue(processRef, out var entry) || entry.Identity != normalizedIdentity)
                return false;
            // Flagging the entry first makes concurrent lookups fail while the service is being
            // stopped.
            Interlocked.Exchange(ref entry.IsRetiring, 1);
            await entry.Service.DisposeAsync().ConfigureAwait(false);
            // If the service's DisposeAsync throws, this is skipped: the entry stays in the map
            // flagged as retiring and the exception reaches the caller.
            _entries.TryRemove(new KeyValuePair<string, Entry>(processRef, entry));
            return true;
        }
        finally { _lifecycleGate.Release(); }
    }

    /// <summary>
    /// When the entry cannot be used, it reports Stopped and not running instead of failing.
    /// </summary>
    internal bool TryGetLiveness(
        string processRef,
        NativeDependencyProcessBindingIdentity expectedIdentity,
        out NativeDependencyProcessState state,
        out bool isProcessRunning)
    {
        if (TryGetEntry(processRef, expectedIdentity, out var entry))
        {
            state = entry.Service.State;
            isProcessRunning = entry.Service.IsProcessRunning;
            return true;
        }
        state = NativeDependencyProcessState.Stopped;
        isProcessRunning = false;
        return false;
    }

    /// <summary>
    /// This method is not async, so an unusable binding throws at call time rather than returning a
    /// faulted task.
    /// </summary>
    internal Task<byte[]> InvokeAsync(
        string processRef, NativeDependencyProcessBindingIdentity expectedIdentity,
        string operation, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        if (!TryGetEntry(processRef, expectedIdentity, out var entry))
            throw BindingUnavailable();
        return entry.Service.InvokeAsync(operation, payload, cancellationToken);
    }

    internal Task<Stream> InvokeStreamingAsync(
        string processRef, NativeDependencyProcessBindingIdentity expectedIdentity,
        string operation, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        if (!TryGetEntry(processRef, expectedIdentity, out var entry))
            throw BindingUnavailable();
        return entry.Service.InvokeStreamingAsync(operation, payload, cancellationToken);
    }

    /// <summary>
    /// The flag is set before the sweep waits on the gate, so lookups start failing at once.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_disposeSync)
        {
            // After a faulted sweep a new one starts; entries that failed to stop are still in the
            // map, so it tries them again.
            if (_disposeTask is not null && !_disposeTask.IsFaulted)
                return new ValueTask(_disposeTask);
            Interlocked.Exchange(ref _disposed, 1);
            _disposeTask = DisposeCoreAsync();
            return new ValueTask(_disposeTask);
        }
    }

    private async Task DisposeCoreAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Iterating a copy lets entries be removed while the loop runs.
            var retiring = _entries.ToArray();
            List<Exception>? failures = null;
            foreach (var pair in retiring)
            {
                Interlocked.Exchange(ref pair.Value.IsRetiring, 1);
                try
                {
                    await pair.Value.Service.DisposeAsync().ConfigureAwait(false);
                    // Removed only after a successful stop, so a failed service stays mapped for a
                    // later sweep.
                    _entries.TryRemove(pair);
                }
                catch (Exception exception) { (failures ??= []).Add(exception); }
            }
            // Each failure is collected so one service that fails to stop does not keep the rest
            // running.
            if (failures is not null)
            {
                throw new AggregateException(
                    "One or more native-service leases failed to stop during registry shutdown.", failures);
            }
        }
        finally { _lifecycleGate.Release(); }
    }

    /// <summary>
    /// The bool result is dropped, so disposing a lease whose entry is already gone, for example
    /// after registry shutdown, completes quietly.
    /// </summary>
    private async ValueTask ReleaseLeaseAsync(string processRef, NativeDependencyProcessBindingIdentity identity)
    {
        await ReleaseAsync(processRef, identity).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies the same checks as TryResolve but hands back the internal entry for invocation and
    /// liveness reads.
    /// </summary>
    private bool TryGetEntry(
        string processRef,
        NativeDependencyProcessBindingIdentity expectedIdentity,
        out Entry entry)
    {
        entry = null!;
        if (!IsWellFormedProcessRef(processRef) ||
            !TryNormalizeIdentity(expectedIdentity, out var normalizedIdentity) ||
            Volatile.Read(ref _disposed) != 0 || !_entries.TryGetValue(processRef, out var candidate) ||
            Volatile.Read(ref candidate.IsRetiring) != 0 || candidate.Identity != normalizedIdentity)
        {
            return false;
        }
        entry = candidate;
        return true;
    }

    /// <summary>
    /// Only the artifact digest is checked here; it is stored in the form PackageDigest.TryParse
    /// yields.
    /// </summary>
    private static NativeDependencyProcessBindingIdentity CreateIdentity(
        NativeDependencySupervisorRequest request)
    {
        if (!PackageDigest.TryParse(request.ArtifactDigest, out var digest))
        {
            throw new ArgumentException(
                "Native-service process identity requires a canonical artifact digest.",
                nameof(request));
        }

        return new NativeDependencyProcessBindingIdentity(
            request.AccountId, request.ApplicationId, request.OwnerId,
            request.PackageId, request.GenerationId, request.MachineId, digest.Value,
            request.CredentialBindingId);
    }

    /// <summary>
    /// Each of the seven plain string fields must be non-blank, at most 256 characters and free of
    /// control characters. MachineId must equal "local" ordinally, so "Local" is rejected, and the
    /// digest must parse.
    /// </summary>
    private static bool TryNormalizeIdentity(
        NativeDependencyProcessBindingIdentity identity,
        out NativeDependencyProcessBindingIdentity normalized)
    {
        normalized = default;
        foreach (var field in (string[])
            [identity.AccountId, identity.ApplicationId, identity.OwnerId, identity.PackageId,
                identity.GenerationId, identity.MachineId, identity.CredentialBindingId])
        {
            if (string.IsNullOrWhiteSpace(field) || field.Length > 256 || field.Any(static character => char.IsControl(character)))
                return false;
        }
        if (!string.Equals(identity.MachineId, "local", StringComparison.Ordinal) ||
            !PackageDigest.TryParse(identity.ArtifactDigest, out var digest))
        {
            return false;
        }
        normalized = identity with { ArtifactDigest = digest.Value };
        return true;
    }

    /// <summary>
    /// 32 random bytes encode to 44 base64 characters ending in one '=', which is trimmed to 43;
    /// '+' and '/' become '-' and '_'.
    /// </summary>
    private static string CreateProcessRef() =>
        ProcessRefPrefix + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Checks the shape CreateProcessRef produces: total length 50, the prefix, then only URL-safe
    /// base64 characters.
    /// </summary>
    private static bool IsWellFormedProcessRef(string? processRef) =>
        processRef is not null && processRef.Length == ProcessRefPrefix.Length + 43 &&
        processRef.StartsWith(ProcessRefPrefix, StringComparison.Ordinal) &&
        processRef.AsSpan(ProcessRefPrefix.Length).IndexOfAnyExcept(
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_".AsSpan()) < 0;

    /// <summary>
    /// Unknown, retired and mismatched references share this one code, so callers cannot tell which
    /// case occurred.
    /// </summary>
    private static NativeDependencySupervisorException BindingUnavailable() =>
        new("binding_unavailable", "Native-service process reference is unknown, retired, or does not match its host-owned binding identity.");

    /// <summary>
    /// IsRetiring is a field rather than a property so it can be passed by ref to Interlocked and
    /// Volatile; once set to 1 it is never cleared.
    /// </summary>
    private sealed class Entry
    {
        public Entry(NativeDependencyProcessBindingIdentity identity, NativeDependencySupervisedService service)
        {
            Identity = identity;
            Service = service;
        }

        public NativeDependencyProcessBindingIdentity Identity { get; }
        public NativeDependencySupervisedService Service { get; }
        public int IsRetiring;
    }

    /// <summary>Owns exactly one acquisition and releases it exactly once.</summary>
    public sealed class NativeDependencyProcessBindingLease : IAsyncDisposable
    {
        private readonly NativeDependencyProcessBindingRegistry _registry;
        private readonly SemaphoreSlim _disposeGate = new(1, 1);
        /// <summary>
        /// Set only after the release call returns, so a release that throws leaves the lease able
        /// to try again.
        /// </summary>
        private bool _disposed;

        internal NativeDependencyProcessBindingLease(
            NativeDependencyProcessBindingRegistry registry, string processRef,
            NativeDependencyProcessBindingIdentity identity)
        {
            _registry = registry;
            ProcessRef = processRef;
            Identity = identity;
        }

        public string ProcessRef { get; }
        public NativeDependencyProcessBindingIdentity Identity { get; }

        public async ValueTask DisposeAsync()
        {
            // The gate makes concurrent DisposeAsync calls run one after another, so only the
            // first reaches the registry.
            await _disposeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_disposed)
                    return;
                await _registry.ReleaseLeaseAsync(ProcessRef, Identity).ConfigureAwait(false);
                _disposed = true;
            }
            finally { _disposeGate.Release(); }
        }
    }

    /// <summary>
    /// Exposes only bound process invocation. It exposes neither a lease nor executable
    /// material, and every invocation fails once the owning lease retires it.
    /// </summary>
    public sealed class NativeDependencyProcessReference
    {
        private readonly NativeDependencyProcessBindingRegistry _registry;

        internal NativeDependencyProcessReference(
            NativeDependencyProcessBindingRegistry registry, string processRef,
            NativeDependencyProcessBindingIdentity identity)
        {
            _registry = registry;
            ProcessRef = processRef;
            Identity = identity;
        }

        public string ProcessRef { get; }
        public NativeDependencyProcessBindingIdentity Identity { get; }
        /// <summary>
        /// Each read is a fresh lookup, so State and IsProcessRunning read separately may disagree
        /// if the lease is released in between.
        /// </summary>
        public NativeDependencyProcessState State =>
            _registry.TryGetLiveness(ProcessRef, Identity, out var state, out _)
                ? state : NativeDependencyProcessState.Stopped;
        public bool IsProcessRunning =>
            _registry.TryGetLiveness(ProcessRef, Identity, out _, out var running) && running;

        /// <summary>
        /// Fails with the binding_unavailable error once the lease is released or the registry is
        /// disposed.
        /// </summary>
        public Task<byte[]> InvokeAsync(
            string operation, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default) =>
            _registry.InvokeAsync(ProcessRef, Identity, operation, payload, cancellationToken);

        public Task<Stream> InvokeStreamingAsync(
            string operation, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default) =>
            _registry.InvokeStreamingAsync(ProcessRef, Identity, operation, payload, cancellationToken);
    }
}
