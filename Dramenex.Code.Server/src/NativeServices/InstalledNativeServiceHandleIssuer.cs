/*
 * Hands out native service handles for one extension invocation and takes them back later.
 * IssueAsync resolves the caller's admission and ensures a supervised process binding for each
 * native dependency. It checks that each binding's identity is the expected one and that the
 * admission has not changed, then mints a handle token per dependency. Each token is recorded in a
 * shared concurrent map together with its owner snapshot and process lease. ReleaseAsync revokes
 * only the tokens whose recorded owner matches the caller, and SweepExpiredAsync, which runs
 * before both, revokes tokens the store no longer resolves and releases their leases.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server.NativeServices;

/// <summary>
/// Issues and revokes authenticated, supervised native handles for one explicit owner.
/// </summary>
internal sealed class InstalledNativeServiceHandleIssuer : INativeServiceHandleIssuer
{
    /// <summary>
    /// Shared read-only empty result returned when the execution has no native dependencies, so no
    /// dictionary is allocated for that common case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyHandles = new ReadOnlyDictionary<string, string>(
        new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>
    /// Snapshot of the caller's identity taken at issue time. A later release must present the same
    /// ten values before it may revoke a handle.
    /// </summary>
    private sealed record InvocationOwner(
        string AccountId,
        string ApplicationId,
        string PrincipalKind,
        string PrincipalId,
        string ConsumerPackageId,
        string ConsumerPackageDigest,
        string ConsumerContributionId,
        string CredentialBindingId,
        string InvocationId,
        string SessionId)
    {
        public static InvocationOwner From(ExtensionExecutionContext execution, string credentialBindingId)
            => new(
                execution.AccountId,
                execution.CallingApplicationId,
                execution.CallingPrincipalKind,
                execution.CallingPrincipalId,
                execution.ExtensionId,
                execution.PackageDigest,
                execution.ContributionId,
                credentialBindingId,
                execution.InvocationId,
                execution.SessionId);

        /// <summary>
        /// Every field must match. One differing value, such as another InvocationId within the
        /// same session, makes the caller a non-owner.
        /// </summary>
        public bool Matches(ExtensionExecutionContext execution, string credentialBindingId)
            => string.Equals(AccountId, execution.AccountId, StringComparison.Ordinal)
               && string.Equals(ApplicationId, execution.CallingApplicationId, StringComparison.Ordinal)
               && string.Equals(PrincipalKind, execution.CallingPrincipalKind, StringComparison.Ordinal)
               && string.Equals(PrincipalId, execution.CallingPrincipalId, StringComparison.Ordinal)
               && string.Equals(ConsumerPackageId, execution.ExtensionId, StringComparison.OrdinalIgnoreCase)
               && string.Equals(ConsumerPackageDigest, execution.PackageDigest, StringComparison.Ordinal)
               && string.Equals(ConsumerContributionId, execution.ContributionId, StringComparison.Ordinal)
               && string.Equals(CredentialBindingId, credentialBindingId, StringComparison.Ordinal)
               && string.Equals(InvocationId, execution.InvocationId, StringComparison.Ordinal)
               && string.Equals(SessionId, execution.SessionId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Key is the "native-service:" name the handle was returned under, and ProcessRef is the lease
    /// that must be released together with the handle.
    /// </summary>
    private sealed record IssuedHandleOwner(string Key, InvocationOwner Owner, string ProcessRef);

    private InstalledNativeServiceDispatchAuthorityResolver _authority;
    private NativeServiceHandleStore _handles;
    private IInstalledNativeServiceProcessBindingActivator _activator;
    /// <summary>
    /// Keyed by the handle token string; this map is the only record linking a live token to its
    /// owner and process lease.
    /// </summary>
    private readonly ConcurrentDictionary<string, IssuedHandleOwner> _issued = new(StringComparer.Ordinal);

    /// <summary>
    /// Creates an issuer over a supervised activator independent of service DI registration order.
    /// </summary>
    public InstalledNativeServiceHandleIssuer(
        InstalledNativeServiceDispatchAuthorityResolver authority,
        NativeServiceHandleStore handles,
        IInstalledNativeServiceProcessBindingActivator activator)
    {
        _authority = authority;
        _handles = handles;
        _activator = activator;
    }

    /// <inheritdoc />
    public async ValueTask<IReadOnlyDictionary<string, string>> IssueAsync(
        ExtensionExecutionContext execution,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(execution);
        cancellationToken.ThrowIfCancellationRequested();
        // Expired handles are reclaimed first so their leases are freed before new ones are taken.
        await SweepExpiredAsync().ConfigureAwait(false);
        if (!_authority.HasNativeDependencies(execution))
            return EmptyHandles;

        // This admission is the baseline that is compared again after each dependency's process is
        // ensured.
        var admission = await _authority.ResolveAdmissionAsync(execution, cancellationToken)
            .ConfigureAwait(false);
        var issued = new Dictionary<string, string>(StringComparer.Ordinal);
        var acquired = new List<InstalledNativeServiceProcessBinding>(admission.Dependencies.Count);

        try
        {
            foreach (var dependency in admission.Dependencies)
            {
                cancellationToken.ThrowIfCancellationRequested();
                InstalledNativeServiceProcessBinding process;
                try
                {
                    // A supervisor failure is rewrapped with its code so callers see a single
                    // dispatch-authority exception type.
                    process = await _activator.EnsureAsync(admission, dependency, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (NativeDependencySupervisorException ex)
                {
                    throw new NativeServiceDispatchAuthorityException(ex.Code, ex);
                }
                // Recorded immediately, before any identity check, so the catch block still
                // releases a lease that fails validation.
                acquired.Add(process);

                var ownerId = NativeServiceOwnerIdentity.CreateOwnerId(
                    admission.AccountId,
                    admission.ApplicationId,
                    admission.PrincipalKind,
                    admission.PrincipalId,
                    admission.ConsumerPackageId,
                    admission.ConsumerPackageDigest,
                    admission.ConsumerContributionId,
                    admission.CredentialBinding);
                // The binding must belong to this owner, graph generation, artifact digest and
                // credential binding on the "local" machine. A process started for another graph
                // generation fails the check below.
                var expectedIdentity = new NativeDependencyProcessBindingIdentity(
                    admission.AccountId,
                    admission.ApplicationId,
                    ownerId,
                    dependency.Node.PackageId,
                    admission.GraphGenerationId,
                    "local",
                    dependency.Node.ArtifactDigest,
                    admission.CredentialBindingId);
                // The binding's own identity and its reference must both equal the expected
                // identity, and both must name the same ProcessRef; otherwise no token is minted.
                if (process.Identity != expectedIdentity
                    || !string.Equals(process.ProcessRef, process.Reference.ProcessRef, StringComparison.Ordinal)
                    || process.Reference.Identity != expectedIdentity)
                    throw new NativeServiceDispatchAuthorityException("native_service_binding_unavailable");

                // Ensuring a process is asynchronous and can take time, so admission is resolved
                // again to abort if the graph or consumer changed meanwhile.
                var current = await _authority.ResolveAdmissionAsync(execution, cancellationToken)
                    .ConfigureAwait(false);
                DemandSameAdmission(admission, current);

                // For package id "a.b" the key is "native-service:a.b". A second dependency with
                // the same package id is treated as an untrusted graph rather than overwriting the
                // first handle.
                var key = "native-service:" + dependency.Node.PackageId;
                if (issued.ContainsKey(key))
                    throw new NativeServiceDispatchAuthorityException("native_graph_untrusted");
                // The token is scoped to this dependency's artifact, the consumer, the graph
                // revision and the allowed operations, with a fixed request body limit and the
                // store's default timeout.
                var handle = _handles.Mint(new NativeServiceHandleRequest
                {
                    AccountId = admission.AccountId,
                    ApplicationId = admission.ApplicationId,
                    PrincipalKind = admission.PrincipalKind,
                    PrincipalId = admission.PrincipalId,
                    PackageId = dependency.Node.PackageId,
                    ArtifactDigest = dependency.Node.ArtifactDigest,
                    ConsumerPackageId = admission.ConsumerPackageId,
                    ConsumerPackageDigest = admission.ConsumerPackageDigest,
                    ConsumerActivationRevision = admission.ConsumerActivationRevision,
                    ConsumerContributionId = admission.ConsumerContributionId,
                    GraphDigest = admission.GraphDigest,
                    GraphGenerationId = admission.GraphGenerationId,
                    GraphActivationRevision = admission.GraphActivationRevision,
                    MachineId = "local",
                    CredentialBindingId = admission.CredentialBindingId,
                    AllowedOperations = dependency.AllowedOperations,
                    MaxRequestBodyBytes = 131072,
                    PublisherId = dependency.PublisherId,
                    RequestTimeout = NativeServiceHandleStore.DefaultRequestTimeout,
                });
                issued.Add(key, handle.Handle);
            }
            // Admission reported native dependencies, so an empty list here is a failure rather
            // than an empty success.
            if (issued.Count == 0)
                throw new NativeServiceDispatchAuthorityException("native_service_binding_unavailable");

            var owner = InvocationOwner.From(execution, admission.CredentialBindingId);
            foreach (var pair in issued)
            {
                // Repeated package ids were rejected above, so exactly one acquired binding
                // matches each key; its ProcessRef becomes the lease tied to that token.
                var process = acquired.Single(item => string.Equals(
                    pair.Key,
                    "native-service:" + item.Identity.PackageId,
                    StringComparison.Ordinal));
                // A token already present in the shared map is refused. The catch block then
                // removes and revokes every token from this call, including ones already added.
                if (!_issued.TryAdd(pair.Value, new IssuedHandleOwner(pair.Key, owner, process.ProcessRef)))
                    throw new NativeServiceDispatchAuthorityException("native_service_handle_issue_failed");
            }
            return new ReadOnlyDictionary<string, string>(issued);
        }
        catch (Exception primary)
        {
            // Rollback first revokes every token minted in this call, then releases every acquired
            // lease, so a failed issue leaves no token and no process lease behind.
            foreach (var handle in issued.Values)
            {
                _issued.TryRemove(handle, out _);
                _handles.Revoke(handle);
            }
            List<Exception>? cleanupErrors = null;
            foreach (var process in acquired)
            {
                try
                {
                    await _activator.ReleaseAsync(process.ProcessRef).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    (cleanupErrors ??= []).Add(ex);
                }
            }
            // With primary plus two failed releases, the aggregate holds three exceptions with
            // primary first. An issuance exception's code is kept by wrapping the aggregate in a
            // dispatch-authority exception.
            if (cleanupErrors is not null)
            {
                cleanupErrors.Insert(0, primary);
                var cleanup = new AggregateException(
                    "Native handle issuance failed and process leases require lifecycle cleanup.",
                    cleanupErrors);
                if (primary is NativeServiceHandleIssuanceException issuance)
                    throw new NativeServiceDispatchAuthorityException(issuance.Code, cleanup);
                throw cleanup;
            }
            // When all releases succeeded, the original exception is rethrown unchanged.
            throw;
        }
    }

    /// <inheritdoc />
    public async ValueTask ReleaseAsync(
        ExtensionExecutionContext execution,
        IReadOnlyDictionary<string, string> issuedHandles)
    {
        ArgumentNullException.ThrowIfNull(execution);
        ArgumentNullException.ThrowIfNull(issuedHandles);
        // An execution without a complete native identity or credential binding cannot own any
        // handle, so release does nothing.
        await SweepExpiredAsync().ConfigureAwait(false);
        if (!execution.HasCompleteInstalledNativeServiceIdentity
            || execution.NativeServiceCredentialBinding is not { } credentialBinding)
            return;
        string credentialBindingId;
        try
        {
            credentialBindingId =
                NativeServiceOwnerIdentity.CreateCredentialBindingId(credentialBinding);
        }
        catch (ArgumentException)
        {
            // A credential binding that cannot produce an id matches no recorded owner, so nothing
            // is released.
            return;
        }
        foreach (var pair in issuedHandles)
        {
            // Entries are skipped silently when the key lacks the prefix, the token is unknown, it
            // was issued under another key, or the caller is not its owner. This keeps one
            // invocation from revoking another's handles.
            if (!pair.Key.StartsWith("native-service:", StringComparison.Ordinal)
                || !_issued.TryGetValue(pair.Value, out var entry)
                || !string.Equals(entry.Key, pair.Key, StringComparison.Ordinal)
                || !entry.Owner.Matches(execution, credentialBindingId))
                continue;
            _handles.Revoke(pair.Value);
            // Removal succeeds only if the entry is unchanged, so when a sweep and a release race,
            // only one of them releases the lease.
            if (_issued.TryRemove(new KeyValuePair<string, IssuedHandleOwner>(
                pair.Value,
                entry)))
            {
                try
                {
                    await _activator.ReleaseAsync(entry.ProcessRef).ConfigureAwait(false);
                }
                catch
                {
                    // If the lease release fails, the entry is put back so the lease stays tracked
                    // for a later release attempt, and the error propagates.
                    _issued.TryAdd(pair.Value, entry);
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Works on a snapshot array so entries can be removed while iterating. A token the store still
    /// resolves is kept; one it does not resolve is removed, revoked and has its lease released.
    /// </summary>
    private async ValueTask SweepExpiredAsync()
    {
        _handles.SweepExpired();
        foreach (var pair in _issued.ToArray())
        {
            if (_handles.TryGetBinding(pair.Key, out _)
                || !_issued.TryRemove(new KeyValuePair<string, IssuedHandleOwner>(
                    pair.Key,
                    pair.Value)))
                continue;
            _handles.Revoke(pair.Key);
            try
            {
                await _activator.ReleaseAsync(pair.Value.ProcessRef).ConfigureAwait(false);
            }
            catch
            {
                // As in ReleaseAsync, a failed lease release restores the entry and stops the
                // sweep by rethrowing.
                _issued.TryAdd(pair.Key, pair.Value);
                throw;
            }
        }
    }

    /// <summary>
    /// Proves the issuance admission is still current before its lease and token commit.
    /// </summary>
    private static void DemandSameAdmission(
        InstalledNativeServiceAdmission expected,
        InstalledNativeServiceAdmission current)
    {
        // Thirteen fields are compared. A change in any one, such as a higher
        // GraphActivationRevision, fails the whole issue as stale.
        if (!string.Equals(expected.AccountId, current.AccountId, StringComparison.Ordinal)
            || !string.Equals(expected.ApplicationId, current.ApplicationId, StringComparison.Ordinal)
            || !string.Equals(expected.PrincipalKind, current.PrincipalKind, StringComparison.Ordinal)
            || !string.Equals(expected.PrincipalId, current.PrincipalId, StringComparison.Ordinal)
            || !string.Equals(expected.ConsumerPackageId, current.ConsumerPackageId, StringComparison.Ordinal)
            || !string.Equals(expected.ConsumerPackageDigest, current.ConsumerPackageDigest, StringComparison.Ordinal)
            || !string.Equals(expected.ConsumerContributionId, current.ConsumerContributionId, StringComparison.Ordinal)
            || !string.Equals(expected.ConfigurationId, current.ConfigurationId, StringComparison.Ordinal)
            || !string.Equals(expected.CredentialBindingId, current.CredentialBindingId, StringComparison.Ordinal)
            || !string.Equals(expected.GraphGenerationId, current.GraphGenerationId, StringComparison.Ordinal)
            || !string.Equals(expected.GraphDigest, current.GraphDigest, StringComparison.Ordinal)
            || expected.GraphActivationRevision != current.GraphActivationRevision
            || expected.ConsumerActivationRevision != current.ConsumerActivationRevision)
            throw new NativeServiceDispatchAuthorityException("graph_activation_stale");
    }
}
