/*
 * Decides whether a caller holding a native-service handle may invoke one operation on a native
 * dependency, and builds the dispatch authority when it may. ResolveCurrentAsync first compares
 * the handle's stored binding with the caller's execution context. It then calls
 * ResolveAdmissionAsync, which re-derives the caller's admission from the installed package, its
 * v2 manifest, entitlements, the signed credential configuration, the active dependency graph,
 * manifest evidence, approvals, grants and stored consent. The handle binding must equal that
 * fresh admission, and the persisted service row and the live process binding must match the same
 * identity before an invocation is returned. Each rejection is raised through Deny as a
 * NativeServiceDispatchAuthorityException carrying a short code.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Extensions;
using Dramenex.ControlPlane;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.ServiceCatalog;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server.NativeServices;

/// <summary>
/// All fields are read-only collaborators assigned in the constructor. Each call keeps its own
/// state in locals and opens its own database context.
/// </summary>
internal sealed class InstalledNativeServiceDispatchAuthorityResolver :
    INativeServiceDispatchAuthorityResolver
{
    private readonly IInstalledPackageDirectory _packages;
    private readonly IAppEntitlementStore _entitlements;
    private readonly IExtensionCapabilityGrantReader _grants;
    /// <summary>
    /// A new context is created per call and disposed by await using, so no tracked entities
    /// outlive a request.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    /// <summary>
    /// Queried only for secret slot metadata, when checking that a credential binding is still
    /// current.
    /// </summary>
    private readonly IHostSecretService _secretService;
    /// <summary>
    /// Supplies handle-to-binding lookups for ResolveCurrentAsync, and the consumer activation
    /// revision read at the end of admission.
    /// </summary>
    private readonly NativeServiceHandleStore _handles;
    /// <summary>
    /// Answers publisher and artifact approval and revocation questions. It is also passed to the
    /// evidence reader and into each returned dispatch authority.
    /// </summary>
    private readonly INativeDependencyApprovalRegistry _approvals;
    /// <summary>
    /// Reads manifest evidence per graph node; two of its InvalidDataException messages are mapped
    /// to specific denial codes in ResolveAdmissionAsync.
    /// </summary>
    private readonly NativeDependencyManifestEvidenceStore _manifestEvidence;
    /// <summary>
    /// Live process bindings looked up by process reference; this lookup is the last gate before an
    /// invocation is built.
    /// </summary>
    private readonly NativeDependencyProcessBindingRegistry _processBindings;

    /// <summary>
    /// Checks run cheapest first. The handle binding is compared with the execution context without
    /// I/O; only then is the full admission re-derived and the database and process registry
    /// consulted. Any failed check throws a denial, so there is never a partial result.
    /// </summary>
    public async ValueTask<NativeServiceDispatchAuthority> ResolveCurrentAsync(
        string handle,
        ExtensionExecutionContext execution,
        string operation,
        int requestBodyBytes,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(execution);
        cancellationToken.ThrowIfCancellationRequested();
        // The same gate opens HasNativeDependencies and ResolveAdmissionAsync, so an incomplete
        // identity is denied before any lookup.
        if (!execution.HasCompleteInstalledNativeServiceIdentity)
            throw Deny("consumer_package_not_active");

        // An unknown handle and a stored null binding both deny as invalid_handle.
        if (!_handles.TryGetBinding(handle, out var binding) || binding is null)
            throw Deny("invalid_handle");
        if (!string.Equals(binding.AccountId, execution.AccountId, StringComparison.Ordinal))
            throw Deny("account_mismatch");
        if (!string.Equals(binding.ApplicationId, execution.CallingApplicationId, StringComparison.Ordinal))
            throw Deny("application_mismatch");
        if (!string.Equals(binding.PrincipalKind, execution.CallingPrincipalKind, StringComparison.Ordinal))
            throw Deny("principal_kind_mismatch");
        if (!string.Equals(binding.PrincipalId, execution.CallingPrincipalId, StringComparison.Ordinal))
            throw Deny("principal_mismatch");
        // Among this method's identity checks, only the consumer package id compares without case;
        // digests, ids and every other field compare ordinally.
        if (!string.Equals(
            binding.ConsumerPackageId,
            execution.ExtensionId,
            StringComparison.OrdinalIgnoreCase))
            throw Deny("consumer_package_mismatch");
        if (!string.Equals(
            binding.ConsumerPackageDigest,
            execution.PackageDigest,
            StringComparison.Ordinal))
            throw Deny("consumer_package_digest_mismatch");
        if (!string.Equals(
            binding.ConsumerContributionId,
            execution.ContributionId,
            StringComparison.Ordinal))
            throw Deny("consumer_contribution_mismatch");

        // The handle stores a derived credential binding id, so the caller's binding is turned
        // into an id the same way and the two ids are compared.
        var requestedCredentialBinding = execution.NativeServiceCredentialBinding;
        if (requestedCredentialBinding is null)
            throw Deny("native_service_credential_binding_missing");
        string requestedCredentialBindingId;
        try
        {
            requestedCredentialBindingId = NativeServiceOwnerIdentity.CreateCredentialBindingId(
                requestedCredentialBinding);
        }
        catch (ArgumentException exception)
        {
            // An ArgumentException from deriving the id is reported as a missing binding rather
            // than escaping to the caller.
            throw Deny("native_service_credential_binding_missing", exception);
        }
        if (!string.Equals(
            binding.CredentialBindingId,
            requestedCredentialBindingId,
            StringComparison.Ordinal))
            throw Deny("credential_binding_mismatch");
        // Only bindings placed on the machine id "local" are dispatched from here; the persisted
        // row is checked for the same value further down.
        if (!string.Equals(binding.MachineId, "local", StringComparison.Ordinal))
            throw Deny("native_service_unplaced");
        // The operation must be well formed and listed in the handle binding. It is checked again
        // below against the admission's allowed operations, so both sources must agree.
        if (!NativeServiceOperationId.IsWellFormed(operation) ||
            !binding.AllowedOperations.Contains(operation, StringComparer.Ordinal))
            throw Deny("operation_not_allowed");
        // The body size must lie between 0 and MaxRequestBodyBytes inclusive; with a limit of
        // 1024, a size of 1024 passes while 1025 or -1 is denied.
        if (requestBodyBytes < 0 || requestBodyBytes > binding.MaxRequestBodyBytes)
            throw Deny("request_body_too_large");

        // Re-derives admission from current state instead of relying on the values stored in the
        // handle binding.
        var current = await ResolveAdmissionAsync(execution, cancellationToken)
            .ConfigureAwait(false);
        // Any drift between the handle binding and the fresh admission, including a new graph
        // generation or activation revision, denies here.
        DemandBindingMatchesAdmission(binding, current);
        // Take(2) is enough to tell one match from several. Zero matches and two matches both
        // deny, so an ambiguous graph never receives a dispatch.
        var dependencyMatches = current.Dependencies.Where(dependency =>
            string.Equals(
                dependency.Node.PackageId,
                binding.PackageId,
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                dependency.Node.ArtifactDigest,
                binding.ArtifactDigest,
                StringComparison.Ordinal)).Take(2).ToArray();
        if (dependencyMatches.Length != 1)
            throw Deny("native_graph_untrusted");
        var dependencyAdmission = dependencyMatches[0];
        // The admission's operations come from the node's capabilities, and the publisher found in
        // the evidence must be the one stored on the handle binding.
        if (!dependencyAdmission.AllowedOperations.Contains(operation, StringComparer.Ordinal) ||
            !string.Equals(
                dependencyAdmission.PublisherId,
                binding.PublisherId,
                StringComparison.Ordinal))
            throw Deny("operation_not_allowed");

        // scopeOwnerId, derived from the caller's identity and credential binding, feeds the
        // process identity that both the durable record and the live process binding must match.
        var scopeOwnerId = NativeServiceOwnerIdentity.CreateOwnerId(
            current.AccountId,
            current.ApplicationId,
            current.PrincipalKind,
            current.PrincipalId,
            current.ConsumerPackageId,
            current.ConsumerPackageDigest,
            current.ConsumerContributionId,
            current.CredentialBinding);
        var processIdentity = new NativeDependencyProcessBindingIdentity(
            current.AccountId,
            current.ApplicationId,
            scopeOwnerId,
            dependencyAdmission.Node.PackageId,
            current.GraphGenerationId,
            binding.MachineId,
            dependencyAdmission.Node.ArtifactDigest,
            current.CredentialBindingId);

        // A single SingleOrDefaultAsync query is made; more than one row for the account,
        // application and package makes it throw rather than pick one.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var persisted = await context.NativeDependencyServiceBindings
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row =>
                    row.AccountId == current.AccountId &&
                    row.ApplicationId == current.ApplicationId &&
                    row.PackageId == dependencyAdmission.Node.PackageId,
                cancellationToken)
            .ConfigureAwait(false);
        // The persisted row must be active, local and on the current generation. Its ProcessRef
        // must decode into a durable binding that matches the process identity and activation
        // revision, the lowercase-id consumer hash and the scope owner hash. Every mismatch is
        // reported under the same unavailable code.
        if (persisted is null ||
            persisted.Status != "active" ||
            persisted.MachineId != "local" ||
            persisted.GenerationId != current.GraphGenerationId ||
            !NativeServiceDurableBinding.TryRead(persisted.ProcessRef, out var durable) ||
            durable is null ||
            !durable.Matches(processIdentity, current.GraphActivationRevision) ||
            durable.ConsumerPackageHash != ConsumerHash(current.ConsumerPackageId) ||
            durable.ScopeOwnerId != ScopeOwner(current))
            throw Deny("native_service_binding_unavailable");

        // The registry result is compared again for exact identity and process reference, so an
        // entry resolved under a different identity or reference is refused.
        if (!_processBindings.TryResolve(
            durable.ProcessRef,
            processIdentity,
            out var dependencyBinding) || dependencyBinding is null ||
            dependencyBinding.Identity != processIdentity ||
            !string.Equals(dependencyBinding.ProcessRef, durable.ProcessRef, StringComparison.Ordinal))
            throw Deny("native_service_binding_unavailable");

        // Values come from the fresh admission and the dependency node, not the handle binding,
        // apart from the handle string, the machine id and the already validated operation and
        // size.
        var invocation = new NativeServiceInvocationRequest(
            handle,
            current.AccountId,
            current.ApplicationId,
            current.PrincipalKind,
            current.PrincipalId,
            dependencyAdmission.Node.PackageId,
            dependencyAdmission.Node.ArtifactDigest,
            current.ConsumerPackageId,
            current.ConsumerPackageDigest,
            current.ConsumerContributionId,
            binding.MachineId,
            operation,
            requestBodyBytes,
            current.CredentialBindingId);

        // The authority carries the graph digest, generation and activation revision with the
        // approvals registry. It invokes through the resolved process binding and uses the
        // handle's timeout.
        return new NativeServiceDispatchAuthority(
            invocation,
            current.GraphDigest,
            current.GraphGenerationId,
            current.GraphActivationRevision,
            _approvals,
            binding.RequestTimeout,
            new NativeServiceProcessReferenceOperationInvoker(dependencyBinding));
    }

    
    public InstalledNativeServiceDispatchAuthorityResolver(
        IInstalledPackageDirectory packages,
        IAppEntitlementStore entitlements,
        IExtensionCapabilityGrantReader grants,
        IDbContextFactory<CellDbContext> contextFactory,
        IHostSecretService secretService,
        NativeServiceHandleStore handles,
        INativeDependencyApprovalRegistry approvals,
        NativeDependencyManifestEvidenceStore manifestEvidence,
        NativeDependencyProcessBindingRegistry processBindings)
    {
        _packages = packages;
        _entitlements = entitlements;
        _grants = grants;
        _contextFactory = contextFactory;
        _secretService = secretService;
        _handles = handles;
        _approvals = approvals;
        _manifestEvidence = manifestEvidence;
        _processBindings = processBindings;
    }

    /// <summary>
    /// Returns the exception for callers to throw, attaching the cause only when one exists.
    /// </summary>
    private static NativeServiceDispatchAuthorityException Deny(
        string code,
        Exception? inner = null) => inner is null ? new(code) : new(code, inner);

    /// <summary>
    /// Compares every identity and graph field stored in the handle binding with the fresh
    /// admission. A single difference throws graph_activation_stale, even when the change is to
    /// identity rather than to the graph.
    /// </summary>
    private static void DemandBindingMatchesAdmission(
        NativeServiceHandleBinding binding,
        InstalledNativeServiceAdmission current)
    {
        if (!string.Equals(binding.AccountId, current.AccountId, StringComparison.Ordinal) ||
            !string.Equals(binding.ApplicationId, current.ApplicationId, StringComparison.Ordinal) ||
            !string.Equals(binding.PrincipalKind, current.PrincipalKind, StringComparison.Ordinal) ||
            !string.Equals(binding.PrincipalId, current.PrincipalId, StringComparison.Ordinal) ||
            !string.Equals(binding.ConsumerPackageId, current.ConsumerPackageId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(binding.ConsumerPackageDigest, current.ConsumerPackageDigest, StringComparison.Ordinal) ||
            !string.Equals(binding.ConsumerContributionId, current.ConsumerContributionId, StringComparison.Ordinal) ||
            !string.Equals(binding.CredentialBindingId, current.CredentialBindingId, StringComparison.Ordinal) ||
            !string.Equals(binding.GraphDigest, current.GraphDigest, StringComparison.Ordinal) ||
            !string.Equals(binding.GraphGenerationId, current.GraphGenerationId, StringComparison.Ordinal) ||
            binding.GraphActivationRevision != current.GraphActivationRevision ||
            binding.ConsumerActivationRevision != current.ConsumerActivationRevision)
            throw Deny("graph_activation_stale");
    }

    /// <summary>
    /// Serializes the seven identity strings as a JSON array, hashes the UTF-8 bytes with SHA-256
    /// and returns 64 lowercase hex characters. The JSON encoding keeps field boundaries: "a","bc"
    /// and "ab","c" serialize differently, where plain concatenation would give the same bytes. The
    /// credential binding is not part of this hash.
    /// </summary>
    private static string ScopeOwner(InstalledNativeServiceAdmission admission) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new[]
        {
            admission.AccountId,
            admission.ApplicationId,
            admission.PrincipalKind,
            admission.PrincipalId,
            admission.ConsumerPackageId,
            admission.ConsumerPackageDigest,
            admission.ConsumerContributionId,
        }))).ToLowerInvariant();

    /// <summary>
    /// Lowercases the id before hashing, so ids that differ only in case, such as Pkg.A and pkg.a,
    /// give the same 64-character hash.
    /// </summary>
    private static string ConsumerHash(string consumerPackageId) =>
        Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(consumerPackageId.ToLowerInvariant())))
            .ToLowerInvariant();

    /// <summary>
    /// A lighter check than ResolveAdmissionAsync. It confirms the installed package, digest,
    /// manifest identity and contribution, then reports only whether any native dependency is
    /// declared. No entitlement, graph, credential or approval check is made, and a failure denies
    /// rather than returning false.
    /// </summary>
    internal bool HasNativeDependencies(ExtensionExecutionContext execution)
    {
        ArgumentNullException.ThrowIfNull(execution);
        if (!execution.HasCompleteInstalledNativeServiceIdentity)
            throw Deny("consumer_package_not_active");
        var resolution = _packages.Resolve(execution.ExtensionId);
        var package = resolution.Package;
        if (package is null ||
            !string.Equals(package.PackageDigest, execution.PackageDigest, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(package.ManifestJson))
            throw Deny("consumer_package_not_active");
        ModuleManifest manifest;
        try
        {
            // ReadConsumerManifest reports structural problems as JsonException.
            // InvalidOperationException is also caught, and both become
            // consumer_package_not_active.
            manifest = ReadConsumerManifest(package.ManifestJson);
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException)
        {
            throw Deny("consumer_package_not_active", exception);
        }
        if (!string.Equals(manifest.Id, package.PackageId, StringComparison.Ordinal) ||
            !string.Equals(manifest.Version, package.Version, StringComparison.Ordinal) ||
            !package.ContributionIds.Contains(execution.ContributionId))
            throw Deny("consumer_package_not_active");
        return manifest.NativeDependencies.Count > 0;
    }

    /// <summary>
    /// Builds the full admission for the caller's consumer contribution. Stages run in order:
    /// package and entitlement, manifest, signed configuration and credential binding, active graph
    /// and its digest, per-node evidence and approvals, required dependencies, capability grants
    /// and scopes, and stored consent. Last, the graph pointer and the credential binding are read
    /// again, so a change made during the awaits is caught before returning.
    /// </summary>
    internal async ValueTask<InstalledNativeServiceAdmission> ResolveAdmissionAsync(
        ExtensionExecutionContext execution,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(execution);
        cancellationToken.ThrowIfCancellationRequested();
        if (!execution.HasCompleteInstalledNativeServiceIdentity)
            throw Deny("consumer_package_not_active");

        var extensionId = execution.ExtensionId;
        var contributionId = execution.ContributionId;
        var recordedDigest = execution.PackageDigest;
        var applicationId = execution.CallingApplicationId;
        var principalKind = execution.CallingPrincipalKind;
        var principalId = execution.CallingPrincipalId;
        // A recorded digest that does not parse is treated as stale. The parsed Value, not the raw
        // string, is what gets compared with the installed package's digest.
        if (!PackageDigest.TryParse(recordedDigest, out var digest))
            throw Deny("consumer_digest_stale");

        var resolution = _packages.Resolve(extensionId);
        var package = resolution.Package;
        if (package is null)
            throw Deny("consumer_package_not_active");
        if (!string.Equals(package.PackageDigest, digest.Value, StringComparison.Ordinal))
            throw Deny("consumer_digest_stale");
        if (!package.ContributionIds.Contains(contributionId))
            throw Deny("consumer_contribution_missing");
        if (string.IsNullOrWhiteSpace(package.ManifestJson))
            throw Deny("consumer_package_not_active");
        // Entitlement is checked for the contribution.invoke action against this exact package
        // digest and contribution.
        if (!await _entitlements.IsEntitledAsync(
            execution.AccountId,
            applicationId,
            package.PackageId,
            "contribution.invoke",
            package.PackageDigest,
            contributionId,
            cancellationToken: cancellationToken).ConfigureAwait(false))
            throw Deny("application_entitlement_missing");
        ModuleManifest manifest;
        try
        {
            manifest = ReadConsumerManifest(package.ManifestJson);
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException)
        {
            throw Deny("consumer_package_not_active", exception);
        }
        if (!string.Equals(manifest.Id, package.PackageId, StringComparison.Ordinal) ||
            !string.Equals(manifest.Version, package.Version, StringComparison.Ordinal))
            throw Deny("consumer_package_not_active");

        // The configuration id is read from the raw manifest JSON, because the ModuleManifest
        // built by ReadConsumerManifest keeps only id, version and native dependencies.
        var signedConfigurationId = ResolveSignedConfigurationId(
            package.ManifestJson,
            contributionId);
        // Exactly one account-scoped configuration asset must carry that id. A null asset list
        // becomes empty and therefore denies.
        var signedConfigurations = package.ConfigurationAssets?
            .Where(asset => string.Equals(
                asset.Id,
                signedConfigurationId,
                StringComparison.Ordinal) &&
                string.Equals(asset.Scope, "account", StringComparison.Ordinal))
            .Take(2)
            .ToArray() ?? [];
        if (signedConfigurations.Length != 1)
            throw Deny("native_service_credential_binding_stale");

        var requestedCredentialBinding = execution.NativeServiceCredentialBinding;
        var requestedExecutionScope = execution.NativeServiceCredentialScope;
        // For package pkg.a and contribution c1, the expected scope is pkg.a/c1. The execution
        // scope and the binding's own scope must both equal it, and the binding needs a
        // configuration id and a revision of at least 1.
        var expectedCredentialScope =
            package.PackageId + "/" + contributionId;
        if (requestedCredentialBinding is null ||
            string.IsNullOrWhiteSpace(requestedExecutionScope) ||
            !string.Equals(
                requestedExecutionScope,
                expectedCredentialScope,
                StringComparison.Ordinal) ||
            !string.Equals(
                requestedCredentialBinding.Scope,
                expectedCredentialScope,
                StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(requestedCredentialBinding.ConfigurationId) ||
            requestedCredentialBinding.Revision < 1)
            throw Deny("native_service_credential_binding_missing");
        string credentialBindingId;
        try
        {
            credentialBindingId = NativeServiceOwnerIdentity.CreateCredentialBindingId(
                requestedCredentialBinding);
        }
        catch (ArgumentException exception)
        {
            throw Deny("native_service_credential_binding_missing", exception);
        }

        // One context serves the first credential check, every graph repository call and the
        // closing re-check.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // This is the first credential check; the same check repeats after the graph work below.
        if (!await IsCredentialBindingCurrentAsync(
            context,
            execution.AccountId,
            package.PackageId,
            package.PackageDigest,
            contributionId,
            signedConfigurationId,
            signedConfigurations[0].Schema,
            requestedCredentialBinding,
            cancellationToken).ConfigureAwait(false))
            throw Deny("native_service_credential_binding_stale");
        var repository = new NativeDependencyGraphRepository(context);
        // The graph pointer selects the active generation. A missing pointer, a phase other than
        // active, or no active generation all deny as native_graph_unavailable.
        var pointer = await repository.GetPointerAsync(
            execution.AccountId,
            applicationId,
            cancellationToken).ConfigureAwait(false);
        if (pointer is null ||
            pointer.Phase != "active" ||
            pointer.ActiveGenerationId is null)
            throw Deny("native_graph_unavailable");
        var generation = await repository.GetGenerationAsync(
            execution.AccountId,
            applicationId,
            pointer.ActiveGenerationId,
            cancellationToken).ConfigureAwait(false);
        if (generation is null)
            throw Deny("native_graph_unavailable");
        var nodes = await repository.GetGenerationNodesAsync(
            execution.AccountId,
            generation.Id,
            cancellationToken).ConfigureAwait(false);
        // The digest is recomputed from the loaded nodes and the generation's revision and must
        // equal the stored digest, so nodes that no longer match the stored digest are refused.
        var graphDigest = NativeDependencyGraphLock.ComputeDigest(
            nodes,
            generation.GraphRevision,
            1);
        var graphDigestValue = graphDigest.Value;
        if (!string.Equals(graphDigestValue, generation.GraphDigest, StringComparison.Ordinal))
            throw Deny("native_graph_untrusted");

        var dependencyAdmissions = new List<InstalledNativeServiceDependencyAdmission>(
            nodes.Count);
        // Before it is admitted, each node needs readable manifest evidence, exactly one matching
        // consumer declaration and artifact, supported capabilities, accepted permissions, and an
        // approved, unrevoked publisher and digest.
        foreach (var node in nodes)
        {
            NativeDependencyManifestEvidence evidence;
            try
            {
                evidence = await _manifestEvidence.ReadVerifiedAsync(
                    node.PackageId,
                    node.Version,
                    node.Rid,
                    node.ArtifactDigest,
                    _approvals,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException exception) when (
                exception.Message == "native_manifest_evidence_not_admitted:publisher_revoked")
            {
                // The two revocation messages get their own codes. These filters come first
                // because the general clause below also catches InvalidDataException.
                throw Deny("publisher_revoked", exception);
            }
            catch (InvalidDataException exception) when (
                exception.Message == "native_manifest_evidence_not_admitted:digest_revoked")
            {
                throw Deny("artifact_digest_revoked", exception);
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or
                UnauthorizedAccessException or JsonException)
            {
                // Other read or verification failures, including InvalidDataException with any
                // other message, become native_graph_untrusted.
                throw Deny("native_graph_untrusted", exception);
            }

            // A package id declared twice in the consumer manifest yields no declaration, just as
            // a missing one does, and both deny below.
            var declarationMatches = manifest.NativeDependencies.Where(dependency =>
                string.Equals(
                    dependency.PackageId,
                    node.PackageId,
                    StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            var consumerDeclaration =
                declarationMatches.Length == 1 ? declarationMatches[0] : null;
            // In the same way, the declaration must list exactly one artifact for the node's
            // runtime id, compared without case.
            var manifestArtifactMatches = consumerDeclaration?.Artifacts.Where(artifact =>
                string.Equals(
                    artifact.Rid,
                    node.Rid,
                    StringComparison.OrdinalIgnoreCase)).Take(2).ToArray() ?? [];
            var manifestArtifact =
                manifestArtifactMatches.Length == 1 ? manifestArtifactMatches[0] : null;
            // The node must agree with the evidence on id and version, and with the consumer's
            // declaration on version, artifact SHA-256 (without case), service ABI, required flag
            // and capabilities. Capabilities are compared as sorted lists, so order is ignored but
            // duplicates count: [b, a] equals [a, b], while [a, a] does not equal [a].
            if (!string.Equals(
                evidence.Manifest.Id,
                node.PackageId,
                StringComparison.Ordinal) ||
                !string.Equals(
                    evidence.Manifest.Version,
                    node.Version,
                    StringComparison.Ordinal) ||
                consumerDeclaration is null ||
                manifestArtifact is null ||
                !string.Equals(
                    consumerDeclaration.Version,
                    node.Version,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    manifestArtifact.Sha256,
                    node.ArtifactDigest,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    consumerDeclaration.ServiceAbi,
                    node.ServiceAbi,
                    StringComparison.Ordinal) ||
                consumerDeclaration.Required != node.Required ||
                !consumerDeclaration.Capabilities.OrderBy(value => value, StringComparer.Ordinal)
                    .SequenceEqual(
                        node.Capabilities.OrderBy(value => value, StringComparer.Ordinal),
                        StringComparer.Ordinal))
                throw Deny("native_graph_untrusted");

            // ResolveAllowedOperations throws for an unknown capability. An empty capability list
            // yields no operations and is denied here.
            var allowedOperations = ResolveAllowedOperations(node.Capabilities);
            if (node.Capabilities.Count == 0 || allowedOperations.Count == 0)
                throw Deny("native_service_operation_unsupported");

            // Each distinct capability needs a declared permission, with its id compared without
            // case, and an entry in the package's accepted capabilities. This pass is also what
            // lets First in the grant loop below always find a permission.
            foreach (var capability in node.Capabilities.Distinct(StringComparer.Ordinal))
            {
                var permission = package.Permissions.FirstOrDefault(permission =>
                    string.Equals(permission.Id, capability, StringComparison.OrdinalIgnoreCase));
                if (permission is null ||
                    !package.AcceptedCapabilities.Contains(capability))
                    throw Deny("native_service_grant_missing");
            }

            // Publisher revocation is checked directly here as well as through the evidence
            // reader's publisher_revoked message. A blank publisher id denies the same way.
            var publisherId = evidence.PublisherId;
            if (string.IsNullOrWhiteSpace(publisherId) ||
                _approvals.IsPublisherRevoked(publisherId))
                throw Deny("publisher_revoked");
            if (!PackageDigest.TryParse(node.ArtifactDigest, out var artifactDigest))
                throw Deny("native_graph_untrusted");
            if (_approvals.IsDigestRevoked(artifactDigest))
                throw Deny("artifact_digest_revoked");
            // Approval needs both the publisher for this package and the exact artifact,
            // identified by publisher, package, version, runtime id and parsed digest.
            if (!_approvals.IsPublisherApproved(publisherId, node.PackageId) ||
                !_approvals.IsArtifactApproved(
                    publisherId,
                    node.PackageId,
                    node.Version,
                    node.Rid,
                    artifactDigest))
                throw Deny("native_graph_untrusted");

            dependencyAdmissions.Add(new InstalledNativeServiceDependencyAdmission(
                node,
                evidence.Manifest,
                publisherId,
                allowedOperations));
        }

        // Each required dependency in the consumer manifest must map to exactly one graph node; an
        // optional dependency may be absent.
        foreach (var requiredDependency in manifest.NativeDependencies.Where(
            dependency => dependency.Required))
        {
            var consumerMatches = nodes.Count(node =>
                string.Equals(
                    node.PackageId,
                    requiredDependency.PackageId,
                    StringComparison.OrdinalIgnoreCase));
            if (consumerMatches != 1)
                throw Deny("native_graph_untrusted");
        }
        // An empty graph is denied, even when the manifest declares no required dependencies.
        if (nodes.Count == 0)
            throw Deny("native_graph_untrusted");

        // Grants are listed as active at the current Unix time in milliseconds, for this package
        // digest and contribution.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var grants = await _grants.ListActiveAsync(
            execution.AccountId,
            package.PackageId,
            package.PackageDigest,
            contributionId,
            nowMs,
            cancellationToken).ConfigureAwait(false);

        foreach (var node in nodes)
        {
            foreach (var capability in node.Capabilities.Distinct(StringComparer.Ordinal))
            {
                // First cannot fail here, because the admission loop above already denied any
                // capability without a matching permission.
                var permission = package.Permissions.First(permission =>
                    string.Equals(
                        permission.Id,
                        capability,
                        StringComparison.OrdinalIgnoreCase));
                // The first grant whose capability matches without case is used; a missing grant
                // denies.
                var grant = grants.FirstOrDefault(row =>
                    string.Equals(
                        row.Capability,
                        capability,
                        StringComparison.OrdinalIgnoreCase));
                if (grant is null)
                    throw Deny("native_service_grant_missing");

                JsonObject? raw;
                try
                {
                    // An empty grant scope falls back to a deep copy of the permission's declared
                    // scope. Otherwise the stored scope JSON is parsed, and a result that is not
                    // an object becomes null. The effective scope must then lie within the
                    // declared scope.
                    raw = string.IsNullOrWhiteSpace(grant.ScopeJson)
                        ? permission.Scope?.DeepClone() as JsonObject
                        : JsonNode.Parse(grant.ScopeJson) as JsonObject;
                }
                catch (JsonException exception)
                {
                    throw Deny("native_service_grant_missing", exception);
                }
                if (!ExtensionPermissionReconsent.IsScopeWithin(raw, permission.Scope))
                    throw Deny("native_service_grant_missing");
            }
        }

        // Stored consent must cover this exact graph digest and the graph's capability set.
        var storedConsent = await repository.ValidateStoredConsentAsync(
            execution.AccountId,
            applicationId,
            graphDigestValue,
            NativeDependencyGraphLock.CapabilitySet(nodes),
            cancellationToken).ConfigureAwait(false);
        if (!storedConsent.Valid)
            throw Deny("native_graph_consent_invalid");

        // The pointer is read again. If its revision or active generation changed while the checks
        // above awaited, the admission is stale and is denied.
        var currentPointer = await repository.GetPointerAsync(
            execution.AccountId,
            applicationId,
            cancellationToken).ConfigureAwait(false);
        if (currentPointer is null ||
            currentPointer.Phase != "active" ||
            currentPointer.Revision != pointer.Revision ||
            !string.Equals(
                currentPointer.ActiveGenerationId,
                generation.Id,
                StringComparison.Ordinal))
            throw Deny("graph_activation_stale");
        // The credential binding is re-checked for the same reason, catching a secret or
        // configuration change made during graph validation.
        if (!await IsCredentialBindingCurrentAsync(
            context,
            execution.AccountId,
            package.PackageId,
            package.PackageDigest,
            contributionId,
            signedConfigurationId,
            signedConfigurations[0].Schema,
            requestedCredentialBinding,
            cancellationToken).ConfigureAwait(false))
            throw Deny("native_service_credential_binding_stale");
        // The handle store supplies the consumer activation revision; an InvalidOperationException
        // from it is reported as consumer_activation_stale.
        long consumerActivationRevision;
        try
        {
            consumerActivationRevision = _handles.GetConsumerActivationRevision(
                package.PackageId);
        }
        catch (InvalidOperationException exception)
        {
            throw Deny("consumer_activation_stale", exception);
        }

        // The admission holds the pointer revision read at the start, which the re-read above has
        // shown to be unchanged.
        return new InstalledNativeServiceAdmission(
            execution,
            execution.AccountId,
            applicationId,
            principalKind,
            principalId,
            package.PackageId,
            package.PackageDigest,
            contributionId,
            manifest,
            requestedCredentialBinding,
            signedConfigurationId,
            credentialBindingId,
            consumerActivationRevision,
            generation.Id,
            graphDigestValue,
            pointer.Revision,
            dependencyAdmissions.AsReadOnly());
    }

    /// <summary>
    /// Decides whether the caller's credential binding still names a current, validated
    /// configuration whose secret slots agree with host secret metadata. On any mismatch or
    /// unreadable data it returns false instead of throwing, and the caller maps false to
    /// native_service_credential_binding_stale.
    /// </summary>
    private async Task<bool> IsCredentialBindingCurrentAsync(
        CellDbContext context,
        string accountId,
        string packageId,
        string packageDigest,
        string contributionId,
        string signedConfigurationId,
        JsonElement signedConfigurationSchema,
        NativeServiceCredentialBinding binding,
        CancellationToken cancellationToken)
    {
        // The row must match the binding's configuration id and revision, and the caller's
        // account, package digest, contribution and signed configuration id. Its validation state
        // must be valid or rolled-back.
        var configuration = await context.ContributionConfigurations
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row =>
                    row.Id == binding.ConfigurationId &&
                    row.AccountId == accountId &&
                    row.Scope == "account" &&
                    row.ResourceId == accountId &&
                    row.PackageId == packageId &&
                    row.PackageDigest == packageDigest &&
                    row.ContributionId == contributionId &&
                    row.ConfigurationId == signedConfigurationId &&
                    row.Revision == binding.Revision &&
                    (row.ValidationState == "valid" || row.ValidationState == "rolled-back"),
                cancellationToken).ConfigureAwait(false);
        // The signed schema must be an object with an object-valued properties member. Without it
        // no secret declarations can be read, so the binding is rejected.
        if (configuration is null ||
            signedConfigurationSchema.ValueKind != JsonValueKind.Object ||
            !signedConfigurationSchema.TryGetProperty(
                "properties",
                out var properties) ||
            properties.ValueKind != JsonValueKind.Object)
            return false;

        JsonObject? stored;
        try
        {
            stored = JsonNode.Parse(configuration.SecretSlotsJson) as JsonObject;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return false;
        }
        if (stored is null)
            return false;

        var declaredNames = new HashSet<string>(StringComparer.Ordinal);
        // Only properties that the schema marks as secret are checked. Each one needs a stored
        // slot with readable metadata whose kind equals the declared secret slot kind.
        foreach (var declaration in properties.EnumerateObject())
        {
            if (!ExtensionConfigurationValidation.IsSecret(declaration.Value))
                continue;
            var name = declaration.Name;
            declaredNames.Add(name);
            if (stored[name] is not JsonObject slot ||
                !TryReadCredentialSlotMetadata(
                    slot,
                    out var storedConfigured,
                    out var storedVersion,
                    out var storedRevoked,
                    out var storedKind) ||
                !string.Equals(
                    storedKind,
                    ExtensionConfigurationValidation.SecretSlotKind(declaration.Value),
                    StringComparison.Ordinal))
                return false;
            HostSecretSlot hostSlot;
            try
            {
                // Host metadata is read under the secret key for this account, configuration and
                // name. Any failure other than cancellation rejects the binding, while
                // cancellation propagates.
                hostSlot = _secretService.Metadata(
                    ContributionConfigurationService.SecretKey(accountId, configuration, name));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                return false;
            }

            // A configured slot needs a version of at least 1, no revocation on either side, a
            // host version equal to the stored one, and a health value that is neither revoked nor
            // expired; a missing health value passes. For example, stored version 3 with host
            // version 4 is rejected.
            if (storedConfigured)
            {
                var health = slot["health"] is JsonValue healthValue &&
                    healthValue.TryGetValue<string>(out var healthState)
                        ? healthState
                        : null;
                if (!(!storedRevoked &&
                    storedVersion >= 1 &&
                    !hostSlot.Revoked &&
                    hostSlot.Configured &&
                    hostSlot.Version == storedVersion &&
                    !string.Equals(health, "revoked", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(health, "expired", StringComparison.OrdinalIgnoreCase)))
                    return false;
            }
            else if (storedVersion != 0 || storedRevoked ||
                hostSlot.Configured || hostSlot.Revoked)
            {
                // An unconfigured slot must be at version 0 and unrevoked, and the host must hold
                // neither a configured nor a revoked secret under that key.
                return false;
            }
        }
        // Each stored slot must be a declared secret, so an extra slot fails. With no secrets
        // declared and an empty stored object, the result is true.
        return stored.All(slot => declaredNames.Contains(slot.Key));
    }

    /// <summary>
    /// All four members must be present with the expected JSON types, with a non-negative version
    /// and a non-blank kind. The outs are preset so every path assigns them; a partial read can
    /// still leave some of them set when false is returned.
    /// </summary>
    private static bool TryReadCredentialSlotMetadata(
        JsonObject slot,
        out bool configured,
        out int version,
        out bool revoked,
        out string? kind)
    {
        configured = false;
        version = 0;
        revoked = false;
        kind = null;
        return slot["configured"] is JsonValue configuredValue &&
            configuredValue.TryGetValue(out configured) &&
            slot["version"] is JsonValue versionValue &&
            versionValue.TryGetValue(out version) &&
            slot["revoked"] is JsonValue revokedValue &&
            revokedValue.TryGetValue(out revoked) &&
            slot["kind"] is JsonValue kindValue &&
            kindValue.TryGetValue(out kind) &&
            version >= 0 &&
            !string.IsNullOrWhiteSpace(kind);
    }

    /// <summary>
    /// Scans every contribution family array for items whose id equals the contribution id. Exactly
    /// one such item must exist across all families, and it must carry a non-empty configuration
    /// string; the same id in two families gives a count of 2 and denies. A denial thrown inside
    /// the try is not a JsonException, so it passes the catch unchanged, while malformed JSON
    /// becomes consumer_package_not_active.
    /// </summary>
    private static string ResolveSignedConfigurationId(
        string manifestJson,
        string contributionId)
    {
        try
        {
            using var document = JsonDocument.Parse(manifestJson);
            if (!document.RootElement.TryGetProperty("contributions", out var contributions) ||
                contributions.ValueKind != JsonValueKind.Object)
                throw Deny("native_service_credential_binding_stale");
            var matches = new List<string>();
            var count = 0;
            foreach (var family in contributions.EnumerateObject())
            {
                if (family.Value.ValueKind != JsonValueKind.Array)
                    continue;
                foreach (var value in family.Value.EnumerateArray())
                {
                    if (value.ValueKind != JsonValueKind.Object ||
                        !value.TryGetProperty("id", out var id) ||
                        id.ValueKind != JsonValueKind.String ||
                        !string.Equals(id.GetString(), contributionId, StringComparison.Ordinal))
                        continue;
                    count++;
                    if (!value.TryGetProperty("configuration", out var configuration) ||
                        configuration.ValueKind != JsonValueKind.String)
                        continue;
                    var configurationId = configuration.GetString();
                    if (!string.IsNullOrEmpty(configurationId))
                        matches.Add(configurationId);
                }
            }
            if (count != 1 || matches.Count != 1 || string.IsNullOrWhiteSpace(matches[0]))
                throw Deny("native_service_credential_binding_stale");
            return matches[0];
        }
        catch (JsonException exception)
        {
            throw Deny("consumer_package_not_active", exception);
        }
    }

    /// <summary>
    /// Parses only what admission needs from the installed manifest. schemaVersion must be the
    /// integer 2, the document must pass v2 contract validation, id and version must be non-blank
    /// strings, and nativeDependencies, when present, must be an array without null entries. Each
    /// failure is raised as JsonException, so callers map it to a single denial code.
    /// </summary>
    internal static ModuleManifest ReadConsumerManifest(string manifestJson)
    {
        using var document = JsonDocument.Parse(manifestJson);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("schemaVersion", out var schemaVersion) ||
            schemaVersion.ValueKind != JsonValueKind.Number ||
            !schemaVersion.TryGetInt32(out var version) ||
            version != 2)
            throw new JsonException("The installed manifest-of-record is not a v2 document.");
        ExtensionContractDiagnostic contractDiagnostic;
        try
        {
            contractDiagnostic = ExtensionContractValidation.ValidateManifestV2(root);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or FormatException)
        {
            // Validator exceptions are wrapped so that callers see only JsonException.
            throw new JsonException(
                "The installed v2 manifest-of-record is malformed.", exception);
        }
        if (!contractDiagnostic.Ok)
            throw new JsonException(
                "The installed v2 manifest-of-record is invalid: " +
                contractDiagnostic.Code + ".");
        if (!root.TryGetProperty("id", out var id) ||
            id.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(id.GetString()) ||
            !root.TryGetProperty("version", out var releaseVersion) ||
            releaseVersion.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(releaseVersion.GetString()))
            throw new JsonException("The installed v2 manifest identity is incomplete.");

        // A manifest without nativeDependencies yields an empty list, which HasNativeDependencies
        // reports as false.
        var dependencies = Array.Empty<NativeDependencyDeclaration>();
        if (root.TryGetProperty("nativeDependencies", out var nativeDependenciesElement))
        {
            if (nativeDependenciesElement.ValueKind != JsonValueKind.Array)
                throw new JsonException("The installed v2 nativeDependencies field must be an array.");
            var decoded = JsonSerializer.Deserialize<NativeDependencyDeclaration[]>(
                nativeDependenciesElement.GetRawText(),
                ControlPlaneJson.Options) ??
                throw new JsonException("The installed v2 nativeDependencies field is invalid.");
            if (decoded.Any(dependency => dependency is null))
                throw new JsonException("The installed v2 nativeDependencies field contains a null declaration.");
            dependencies = decoded.Select(dependency => dependency).ToArray();
        }

        return new ModuleManifest
        {
            Id = id.GetString()!,
            Version = releaseVersion.GetString()!,
            NativeDependencies = dependencies,
        };
    }

    /// <summary>
    /// Maps each capability, compared without case, to one operation: dramenex.cliproxy.models
    /// gives models.list and dramenex.cliproxy.chat gives chat.completions. Any other capability
    /// throws native_service_operation_unsupported. The result is deduplicated and sorted
    /// ordinally, so [dramenex.cliproxy.chat, dramenex.cliproxy.models, DRAMENEX.CLIPROXY.CHAT]
    /// yields [chat.completions, models.list].
    /// </summary>
    private static IReadOnlyList<string> ResolveAllowedOperations(
        IReadOnlyList<string> capabilities)
    {
        var operations = new List<string>(2);
        foreach (var capability in capabilities)
        {
            if (string.Equals(
                capability,
                "dramenex.cliproxy.models",
                StringComparison.OrdinalIgnoreCase))
            {
                operations.Add("models.list");
                continue;
            }
            if (string.Equals(
                capability,
                "dramenex.cliproxy.chat",
                StringComparison.OrdinalIgnoreCase))
            {
                operations.Add("chat.completions");
                continue;
            }
            throw Deny("native_service_operation_unsupported");
        }
        return operations.Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
    }
}
