/*
 * Coordinates per-owner activation of native dependency service processes so that each account,
 * application and package pair holds at most one active durable binding row. EnsureAsync either
 * reuses a matching live binding or acquires a new registry lease, checks the admission again, and
 * writes the encoded process reference to the database with a compare-and-swap on the previous
 * value. Every public entry point takes the same one-slot gate, so the in-memory _owned map and
 * the database writes never interleave. The retire methods and DisposeAsync dispose leases, then
 * mark rows stopped. Failed entries stay in _owned so a later call can retry them.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.ExtensionHost;
using Dramenex.ServiceCatalog;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dramenex.Code.Server.NativeServices;

/// <summary>
/// Serializes exact supervisor bindings per owner, persists only the opaque process reference,
/// and retires every owned binding when the Cell host stops. The decrypted child bootstrap buffer is cleared after the
/// supervisor bootstrap write/import boundary, including exceptional cancellation.
/// </summary>
internal sealed class NativeServiceBindingActivationCoordinator(
    IDbContextFactory<CellDbContext> contextFactory,
    InstalledNativeServiceDispatchAuthorityResolver authority,
    NativeDependencyProcessBindingRegistry registry,
    NativeServiceBindingActivationOptions options)
    : IInstalledNativeServiceProcessBindingActivator, IAsyncDisposable
{
    /// <summary>
    /// One-slot gate held across every await in the public methods; it serializes all reads and
    /// writes of _owned and _disposed.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Maps a registry process reference to the lease this instance holds for it, plus the encoded
    /// durable value written for it; keys compare ordinally.
    /// </summary>
    private readonly Dictionary<string, OwnedBinding> _owned = new(StringComparer.Ordinal);
    /// <summary>
    /// Set once under the gate by DisposeAsync; EnsureAsync checks it after acquiring the gate.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Returns a binding for the admission's dependency node. A matching active row with a live
    /// registry reference is reused and its invocation count goes up by one; otherwise a new lease
    /// is acquired and persisted. Each successful return counts one invocation that ReleaseAsync
    /// later undoes.
    /// </summary>
    public async ValueTask<InstalledNativeServiceProcessBinding> EnsureAsync(
        InstalledNativeServiceAdmission admission,
        InstalledNativeServiceDependencyAdmission dependency,
        CancellationToken cancellationToken)
    {
        // The caller's token applies only while waiting for the gate and during acquisition; the
        // release in the outer finally runs whatever happens.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked inside the gate so calls queued behind DisposeAsync fail instead of adding
            // bindings after shutdown.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Rejects the admission before any work if the authority now resolves a different
            // generation, revision, credential or consumer digest.
            await DemandCurrentAsync(admission, cancellationToken).ConfigureAwait(false);
            var node = dependency.Node;
            var owner = NativeServiceOwnerIdentity.CreateOwnerId(
                admission.AccountId, admission.ApplicationId, admission.PrincipalKind, admission.PrincipalId,
                admission.ConsumerPackageId, admission.ConsumerPackageDigest, admission.ConsumerContributionId,
                admission.CredentialBinding);
            var identity = new NativeDependencyProcessBindingIdentity(admission.AccountId, admission.ApplicationId,
                owner, node.PackageId, admission.GraphGenerationId, "local",
                node.ArtifactDigest, admission.CredentialBindingId);
            // Hash of the caller's scope; it leaves out the credential binding, so a credential
            // change under the same scope does not count as an owner conflict below.
            var scopeOwner = ScopeOwner(admission);
            await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // Reads the single durable row for this account, application and package without
            // tracking; PersistAsync reads it again inside its own transaction.
            CellNativeDependencyServiceBinding? durable = await context.NativeDependencyServiceBindings.AsNoTracking()
                .SingleOrDefaultAsync(row => row.AccountId == admission.AccountId && row.ApplicationId == admission.ApplicationId
                    && row.PackageId == node.PackageId, cancellationToken).ConfigureAwait(false);
            // A missing row passes; a row bound to any machine other than "local" is refused.
            if (durable is { MachineId: not "local" })
                throw Deny("native_service_remote_unsupported");
            // The TryRead result is discarded; the code below only uses current when it is
            // non-null.
            _ = NativeServiceDurableBinding.TryRead(durable?.ProcessRef, out var current);
            // Becomes the expected ProcessRef for PersistAsync's compare-and-swap; null when no
            // row exists.
            string? previous = durable?.ProcessRef;
            // An active row owned by a different scope can be taken over only when this instance
            // holds that binding and nothing is using it.
            if (durable is { Status: "active" }
                && current is not null && current.ScopeOwnerId != scopeOwner)
            {
                // Example: the other scope's binding still has InvocationCount 2, or another
                // instance holds it, so the request is denied.
                if (!_owned.TryGetValue(current.ProcessRef, out var stale) || stale.InvocationCount != 0)
                    throw Deny("native_service_owner_conflict");
                // The stale lease is released before its row is marked stopped, and only then is
                // the entry dropped from the map.
                await stale.Lease.DisposeAsync().ConfigureAwait(false);
                await RetireDurableAsync(stale.Encoded, stale.Identity).ConfigureAwait(false);
                _ = _owned.Remove(current.ProcessRef);
                current = null;
                // RetireDurableAsync writes an empty ProcessRef, so PersistAsync must now expect
                // "" rather than the old encoded value.
                previous = "";
                stale = null;
            }
            NativeDependencyProcessBindingRegistry.NativeDependencyProcessReference? resolved = null;
            // Reuse requires all of these: an active row for the admitted generation, a decoded
            // reference matching the identity and activation revision, and a registry reference
            // that still resolves.
            if (durable is { Status: "active" }
                && durable.GenerationId == admission.GraphGenerationId && current is not null
                && current.Matches(identity, admission.GraphActivationRevision)
                && registry.TryResolve(current.ProcessRef, identity, out resolved) && resolved is not null)
            {
                // A reference that resolves but is not in _owned belongs to no lease here, so it
                // cannot be counted and the request is denied.
                if (!_owned.TryGetValue(current.ProcessRef, out var owned)) throw Deny("native_service_binding_unavailable");
                // Checked arithmetic makes an overflowing counter throw instead of wrapping to a
                // negative value.
                owned.InvocationCount = checked(owned.InvocationCount + 1);
                return new InstalledNativeServiceProcessBinding(current.ProcessRef, identity, resolved);
            }
            // The reference decoded but failed the reuse test; its local lease is released before
            // a replacement is acquired. The row itself is left for PersistAsync to overwrite
            // through the expected previous value.
            if (current is not null && _owned.TryGetValue(current.ProcessRef, out var incomplete))
            {
                await incomplete.Lease.DisposeAsync().ConfigureAwait(false);
                _ = _owned.Remove(current.ProcessRef);
            }
            // Missing credential material is denied before any process is acquired.
            var material = admission.Execution.NativeServiceCredentialMaterial ?? throw Deny("native_service_credentials_unavailable");
            // This buffer holds plaintext configuration and secrets; the finally below zeroes it
            // on every exit path.
            var bootstrapJson = JsonSerializer.SerializeToUtf8Bytes(new { version = 1, credentialBindingId = admission.CredentialBindingId, configuration = material.Configuration, secrets = material.Secrets });
            NativeDependencyProcessBindingRegistry.NativeDependencyProcessBindingLease? lease = null;
            string? encoded = null;
            try
            {
                using var bootstrap = new NativeDependencyHostBootstrap(admission.CredentialBindingId, bootstrapJson);
                var supervisorRequest = new NativeDependencySupervisorRequest(
                    admission.AccountId, admission.ApplicationId, owner, node.PackageId,
                    admission.GraphGenerationId, "local", node.Rid,
                    node.Version, node.ArtifactDigest, node.ServiceAbi, options.StagingRoot,
                    dependency.ArtifactManifest, dependency.AllowedOperations.ToHashSet(StringComparer.Ordinal),
                    131072,
                    NativeServiceHandleStore.CeilingRequestTimeout, 268435456L,
                    20, 16,
                    admission.CredentialBindingId, bootstrap)
                {
                    // The supervisor grants these to the contained process; the private data root
                    // must lie under <homeDir>/native-dependencies/private-data.
                    PublicDataRoot = DataRoot("public-data", admission, node.PackageId),
                    PrivateDataRoot = DataRoot("private-data", admission, node.PackageId),
                    PrivateTemporaryRoot = DataRoot("temp", admission, node.PackageId),
                    PublicCacheRoot = DataRoot("cache", admission, node.PackageId),
                };
                // From here until ownership passes to _owned, the finally disposes this lease if
                // anything throws.
                lease = await registry.AcquireAsync(supervisorRequest, cancellationToken).ConfigureAwait(false);
                // Checked again because the admission may have changed while acquisition was
                // awaited.
                await DemandCurrentAsync(admission, cancellationToken).ConfigureAwait(false);
                // The encoded value carries the scope owner hash, the consumer hash and the
                // activation revision. The takeover test, RetireConsumerAsync and RetireGraphAsync
                // read these back.
                encoded = new NativeServiceDurableBinding(lease.ProcessRef, owner, admission.CredentialBindingId, scopeOwner,
                    ConsumerHash(admission.ConsumerPackageId), admission.GraphActivationRevision).Encode();
                // Throws if the row's ProcessRef no longer equals previous, or if the graph
                // pointer or configuration assignment no longer matches the admission.
                await PersistAsync(admission, dependency, previous, encoded, cancellationToken).ConfigureAwait(false);
                NativeDependencyProcessBindingRegistry.NativeDependencyProcessReference? activated = null;
                // A resolve failure after persisting sends control to the finally, which disposes
                // the lease and marks the just-written row stopped.
                if (!registry.TryResolve(lease.ProcessRef, identity, out activated) || activated is null)
                    throw Deny("native_service_binding_unavailable");
                // Dictionary.Add throws on a duplicate key; the lease is then still unowned and is
                // cleaned up by the finally.
                _owned.Add(lease.ProcessRef, new OwnedBinding(admission.ConsumerPackageId, admission.CredentialBinding.ConfigurationId, encoded, identity, lease));
                var binding = new InstalledNativeServiceProcessBinding(lease.ProcessRef, identity, activated);
                // Clearing the local variable passes lease ownership to _owned, so the finally
                // does not dispose it.
                lease = null;
                return binding;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bootstrapJson);
                if (lease is not null)
                {
                    try { await lease.DisposeAsync().ConfigureAwait(false); }
                    finally
                    {
                        // RetireDurableAsync only updates a row whose ProcessRef still equals
                        // encoded, so it changes nothing when PersistAsync never committed.
                        if (encoded is not null)
                            await RetireDurableAsync(encoded, identity).ConfigureAwait(false);
                    }
                }
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Writes the encoded binding in a serializable transaction inside the SQLite write scope. The
    /// graph pointer and configuration assignment are rechecked, and the row is replaced only if
    /// its ProcessRef still equals expectedPrevious.
    /// </summary>
    private async Task PersistAsync(InstalledNativeServiceAdmission admission,
        InstalledNativeServiceDependencyAdmission dependency,
        string? expectedPrevious, string encoded, CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        using var writeScope = await SqliteDatabaseWriteCoordinator.EnterAsync(
            context.Database.GetDbConnection(), cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        var pointer = await new NativeDependencyGraphRepository(context)
            .GetPointerAsync(admission.AccountId, admission.ApplicationId, cancellationToken).ConfigureAwait(false);
        // The credential's configuration row must still match the admitted revision, package
        // digest and contribution, in a valid or rolled-back state.
        var assignment = await context.ContributionConfigurations.AsNoTracking().AnyAsync(row =>
            row.Id == admission.CredentialBinding.ConfigurationId && row.AccountId == admission.AccountId
            && row.Scope == "account" && row.ResourceId == admission.AccountId
            && row.ConfigurationId == admission.ConfigurationId
            && row.PackageId == admission.ConsumerPackageId && row.PackageDigest == admission.ConsumerPackageDigest
            && row.ContributionId == admission.ConsumerContributionId
            && row.Revision == admission.CredentialBinding.Revision
            && (row.ValidationState == "valid" || row.ValidationState == "rolled-back"), cancellationToken).ConfigureAwait(false);
        // The graph must still be active at the same generation and activation revision; otherwise
        // the activation is stale.
        if (pointer is not { Phase: "active" }
            || pointer.ActiveGenerationId != admission.GraphGenerationId
            || pointer.Revision != admission.GraphActivationRevision || !assignment)
            throw Deny("native_service_activation_stale");
        var row = await context.NativeDependencyServiceBindings.SingleOrDefaultAsync(item =>
            item.AccountId == admission.AccountId && item.ApplicationId == admission.ApplicationId
            && item.PackageId == dependency.Node.PackageId, cancellationToken).ConfigureAwait(false);
        // Compare-and-swap: null equals null, so a missing row matches an expected null and gets
        // inserted. A row that another writer changed since the earlier read causes a race denial.
        if (!string.Equals(row?.ProcessRef, expectedPrevious, StringComparison.Ordinal))
            throw Deny("native_service_binding_race");
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (row is null)
        {
            row = new CellNativeDependencyServiceBinding
            {
                Id = NativeDependencyGraphRepository.NewServiceBindingId(),
                AccountId = admission.AccountId, ApplicationId = admission.ApplicationId,
                PackageId = dependency.Node.PackageId, CreatedAt = now
            };
            _ = context.NativeDependencyServiceBindings.Add(row);
        }
        // Reused and new rows end in the same state: the local machine, active, and the new
        // encoded reference.
        row.GenerationId = admission.GraphGenerationId; row.MachineId = "local";
        row.ProcessRef = encoded; row.Status = "active"; row.UpdatedAt = now;
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves the execution's admission again through the authority and denies if any of seven
    /// fields differ from the admission in hand.
    /// </summary>
    private async Task DemandCurrentAsync(InstalledNativeServiceAdmission expected, CancellationToken cancellationToken)
    {
        InstalledNativeServiceAdmission current = await authority.ResolveAdmissionAsync(expected.Execution, cancellationToken).ConfigureAwait(false);
        if (current.GraphGenerationId != expected.GraphGenerationId || current.GraphDigest != expected.GraphDigest
            || current.GraphActivationRevision != expected.GraphActivationRevision
            || current.ConsumerActivationRevision != expected.ConsumerActivationRevision
            || current.CredentialBindingId != expected.CredentialBindingId
            || current.ConfigurationId != expected.ConfigurationId
            || current.ConsumerPackageDigest != expected.ConsumerPackageDigest)
            throw Deny("native_service_activation_stale");
    }

    /// <summary>
    /// Retires every binding whose consumer package id matches ignoring case, then sweeps active
    /// local rows whose encoded consumer hash matches. The sweep runs only if every in-memory
    /// retirement succeeded.
    /// </summary>
    public async ValueTask RetireConsumerAsync(string consumerPackageId, CancellationToken cancellationToken = default)
    {
        // Waits without a token so a retirement cannot be cancelled while queued for the gate.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            List<Exception> errors = [];
            // The snapshot lets entries be removed during the loop. A lease that fails to dispose
            // or retire stays in _owned and is collected as an error.
            foreach ((string key, OwnedBinding binding) in _owned.Where(pair => string.Equals(pair.Value.ConsumerPackageId, consumerPackageId, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                try
                {
                    await binding.Lease.DisposeAsync().ConfigureAwait(false);
                    await RetireDurableAsync(binding.Encoded, binding.Identity).ConfigureAwait(false);
                    _ = _owned.Remove(key);
                }
                catch (Exception exception) { errors.Add(exception); }
            }
            if (errors.Count == 0)
            {
                await using var context = await contextFactory.CreateDbContextAsync(CancellationToken.None).ConfigureAwait(false);
                using (await SqliteDatabaseWriteCoordinator.EnterAsync(context.Database.GetDbConnection(), CancellationToken.None).ConfigureAwait(false))
                {
                    // This also reaches active rows whose lease this instance does not hold.
                    var rows = await context.NativeDependencyServiceBindings.AsNoTracking()
                        .Where(row => row.MachineId == "local" && row.Status == "active")
                        .Select(row => new { row.Id, row.ProcessRef })
                        .ToListAsync(CancellationToken.None).ConfigureAwait(false);
                    // ConsumerHash lowercases first, so "Pkg.A" and "pkg.a" give the same hash,
                    // matching the case-insensitive filter above.
                    string consumerHash = ConsumerHash(consumerPackageId);
                    foreach (var row in rows)
                    {
                        // Rows that do not decode, or that belong to another consumer, are
                        // skipped.
                        if (!NativeServiceDurableBinding.TryRead(row.ProcessRef, out var durable) || durable.ConsumerPackageHash != consumerHash) continue;
                        // Filtering on both Id and the ProcessRef just read leaves a row untouched
                        // if it was rebound after the read.
                        _ = await context.NativeDependencyServiceBindings.Where(current => current.Id == row.Id && current.ProcessRef == row.ProcessRef)
                            .ExecuteUpdateAsync(static setters => setters.SetProperty(current => current.Status, "stopped")
                                .SetProperty(current => current.ProcessRef, "")
                                .SetProperty(current => current.UpdatedAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), CancellationToken.None).ConfigureAwait(false);
                    }
                }
            }
            if (errors.Count > 0)
                throw new AggregateException("Native consumer retirement remains incomplete.", errors);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Undoes one EnsureAsync invocation. Example: a count of 3 becomes 2; a count of 1 becomes 0
    /// and the lease stays owned. An unknown reference is ignored.
    /// </summary>
    public async ValueTask ReleaseAsync(string processRef)
    {
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (!_owned.TryGetValue(processRef, out OwnedBinding? owned)) return;
            if (owned.InvocationCount > 1)
            {
                owned.InvocationCount--;
                return;
            }
            // A zero count lets a later EnsureAsync from a different scope owner take this binding
            // over.
            owned.InvocationCount = 0;
        }
        finally { _ = _gate.Release(); }
    }

    /// <summary>
    /// Retires bindings for one generation and activation revision of an application. The filter on
    /// revision leaves bindings from the same generation with another revision running.
    /// </summary>
    public async ValueTask RetireGraphAsync(string accountId, string applicationId, string generationId, int activationRevision)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(generationId);
        // Revisions start at 1; zero or negative values are rejected before the gate is taken.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(activationRevision, nameof(activationRevision));
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            List<Exception> errors = [];
            // Matches on the identity's generation plus the activation revision decoded from the
            // stored value; entries that do not decode are kept.
            foreach ((string key, OwnedBinding binding) in _owned.Where(pair => pair.Value.Identity.AccountId == accountId
                && pair.Value.Identity.ApplicationId == applicationId && pair.Value.Identity.GenerationId == generationId
                && NativeServiceDurableBinding.TryRead(pair.Value.Encoded, out NativeServiceDurableBinding? durable)
                && durable.ActivationRevision == activationRevision).ToArray())
            {
                try
                {
                    await binding.Lease.DisposeAsync().ConfigureAwait(false);
                    await RetireDurableAsync(binding.Encoded, binding.Identity).ConfigureAwait(false);
                    _ = _owned.Remove(key);
                }
                catch (Exception exception) { errors.Add(exception); }
            }
            // The row sweep runs only after every in-memory retirement succeeded, as in
            // RetireConsumerAsync.
            if (errors.Count == 0)
            {
                await using var context = await contextFactory.CreateDbContextAsync(CancellationToken.None).ConfigureAwait(false);
                using (await SqliteDatabaseWriteCoordinator.EnterAsync(context.Database.GetDbConnection(), CancellationToken.None).ConfigureAwait(false))
                {
                    // Narrowed in the query to local active rows of this generation; the revision
                    // is checked after decoding, below.
                    var rows = await context.NativeDependencyServiceBindings.AsNoTracking()
                        .Where(row => row.AccountId == accountId && row.ApplicationId == applicationId
                            && row.GenerationId == generationId && row.MachineId == "local"
                            && row.Status == "active")
                        .Select(row => new { row.Id, row.ProcessRef })
                        .ToListAsync(CancellationToken.None).ConfigureAwait(false);
                    foreach (var row in rows)
                    {
                        if (!NativeServiceDurableBinding.TryRead(row.ProcessRef, out NativeServiceDurableBinding? durable)
                            || durable.ActivationRevision != activationRevision) continue;
                        _ = await context.NativeDependencyServiceBindings.Where(current => current.Id == row.Id
                            && current.ProcessRef == row.ProcessRef).ExecuteUpdateAsync(static setters =>
                                setters.SetProperty(current => current.Status, "stopped")
                                    .SetProperty(current => current.ProcessRef, string.Empty)
                                    .SetProperty(current => current.UpdatedAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                                CancellationToken.None).ConfigureAwait(false);
                    }
                }
            }
            if (errors.Count > 0) throw new AggregateException("Native graph retirement remains incomplete.", errors);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Retires bindings created under one configuration row of the account, so every dependency
    /// using that credential stops. Rows this instance does not hold are not swept.
    /// </summary>
    public async ValueTask RetireCredentialAsync(string accountId, string configurationRowId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(configurationRowId);
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            List<Exception> errors = [];
            // ConfigurationRowId is the credential binding's configuration id captured when the
            // binding was added.
            foreach ((string key, OwnedBinding binding) in _owned.Where(pair => pair.Value.Identity.AccountId == accountId
                && pair.Value.ConfigurationRowId == configurationRowId).ToArray())
            {
                try
                {
                    await binding.Lease.DisposeAsync().ConfigureAwait(false);
                    await RetireDurableAsync(binding.Encoded, binding.Identity).ConfigureAwait(false);
                    _ = _owned.Remove(key);
                }
                catch (Exception exception) { errors.Add(exception); }
            }
            if (errors.Count > 0) throw new AggregateException("Native credential retirement remains incomplete.", errors);
        }
        finally { _ = _gate.Release(); }
    }

    /// <summary>
    /// Marks a row stopped and empties its ProcessRef only while the row still holds exactly this
    /// encoded value. A row that was since rebound is left as it is.
    /// </summary>
    private async Task RetireDurableAsync(string encoded, NativeDependencyProcessBindingIdentity identity)
    {
        await using var context = await contextFactory.CreateDbContextAsync(CancellationToken.None).ConfigureAwait(false);
        using var writeScope = await SqliteDatabaseWriteCoordinator.EnterAsync(context.Database.GetDbConnection(), CancellationToken.None).ConfigureAwait(false);
        // Runs without cancellation so a half-finished retirement is not abandoned midway.
        _ = await context.NativeDependencyServiceBindings.Where(row => row.AccountId == identity.AccountId
            && row.ApplicationId == identity.ApplicationId && row.PackageId == identity.PackageId && row.ProcessRef == encoded)
            .ExecuteUpdateAsync(static setters => setters.SetProperty(current => current.Status, "stopped")
                .SetProperty(current => current.ProcessRef, "")
                .SetProperty(current => current.UpdatedAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Lowercase SHA-256 hex of the scope fields as a JSON array; the array keeps field boundaries,
    /// so ["a","bc"] and ["ab","c"] hash differently.
    /// </summary>
    private static string ScopeOwner(InstalledNativeServiceAdmission admission) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes<string[]>([
            admission.AccountId, admission.ApplicationId, admission.PrincipalKind, admission.PrincipalId,
            admission.ConsumerPackageId, admission.ConsumerPackageDigest, admission.ConsumerContributionId])))
            .ToLowerInvariant();
    /// <summary>
    /// The consumer id is lowercased before hashing, so the hash ignores case.
    /// </summary>
    private static string ConsumerHash(string consumerPackageId) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(consumerPackageId.ToLowerInvariant()))).ToLowerInvariant();

    /// <summary>
    /// All denials use the same exception type and differ only by code.
    /// </summary>
    private static NativeServiceDispatchAuthorityException Deny(string code) => new(code);

    /// <summary>
    /// One directory per account, application and dependency package under
    /// &lt;homeDir&gt;/native-dependencies/&lt;kind&gt;, named by the digest of those three ids so no id
    /// reaches the path.
    /// </summary>
    private string DataRoot(string kind, InstalledNativeServiceAdmission admission, string packageId) =>
        Path.Combine(options.StagingRoot, "native-dependencies", kind,
            Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes<string[]>([
                admission.AccountId, admission.ApplicationId, packageId.ToLowerInvariant()]))).ToLowerInvariant());

    /// <summary>
    /// Marks the coordinator disposed, then releases every owned lease and stops its row. Failures
    /// stay in _owned and are thrown together.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _disposed = true;
            List<Exception> errors = [];
            foreach ((string key, OwnedBinding binding) in _owned.ToArray())
            {
                try
                {
                    await binding.Lease.DisposeAsync().ConfigureAwait(false);
                    await RetireDurableAsync(binding.Encoded, binding.Identity).ConfigureAwait(false);
                    _ = _owned.Remove(key);
                }
                catch (Exception exception) { errors.Add(exception); }
            }
            if (errors.Count > 0)
                throw new AggregateException("Native binding shutdown remains incomplete.", errors);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// One lease held by this instance with the values the retire methods filter on.
    /// </summary>
    private sealed record OwnedBinding(
        string ConsumerPackageId,
        string ConfigurationRowId,
        string Encoded,
        NativeDependencyProcessBindingIdentity Identity,
        NativeDependencyProcessBindingRegistry.NativeDependencyProcessBindingLease Lease)
    {
        /// <summary>
        /// Starts at 1 because the EnsureAsync call that creates the binding counts as its first
        /// invocation.
        /// </summary>
        public int InvocationCount { get; set; } = 1;
    }
}
