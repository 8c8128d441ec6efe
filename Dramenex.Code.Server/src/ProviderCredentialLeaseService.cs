/*
 * Issues, claims, renews and revokes short-lived provider credential leases for two kinds of
 * caller: an unlocked client acting for a session, and the workflow runtime acting for one
 * published workflow attempt. Issuing checks scopes and the application grant, loads the provider
 * profile and target machine, builds a JSON credential envelope and seals it with NaCl to the
 * machine's 32-byte exchange key. It stores only SHA-256 hashes of a random token and nonce plus
 * the ciphertext, and the raw token goes back to the caller once. The target machine later
 * presents that token with an execution grant to ClaimAsync, which finds the lease by token hash.
 * RenewAsync takes a lease id instead of a token and reseals a fresh copy after re-running the
 * scope and grant checks under a context rebuilt for the issuer. Token prefixes pick the path:
 * pcl_ for client leases, wpcl_ for workflow leases, and a wgrt_ execution grant selects workflow
 * renewal.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Crypto;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Registry;

namespace Dramenex.Code.Server;

/// <summary>
/// Single-use transport leases for machine-owned provider credentials.  The server records only
/// token and nonce hashes plus ciphertext; the raw lease token is returned once to the issuing
/// unlocked client, and the credential envelope is sealed to the target machine's exchange public key.
/// </summary>
internal sealed class ProviderCredentialLeaseService(
    DeviceAuthDatabase database,
    ExecutionGrantService executionGrants,
    BundledLocalDataStore store,
    ManagedCliProxyAccountService managedCliProxyAccounts,
    IProviderApplicationGrantStore providerApplicationGrants,
    ContributionConfigurationService? contributionConfigurations = null,
    IInstalledPackageDirectory? installedPackages = null,
    InstalledLlmProviderRegistry? installedLlmProviders = null,
    IContributionRegistry<IDramenexLlmProvider>? llmContributions = null,
    IWorkflowRunCapabilityAuthority? workflowRunAuthority = null)
{
    /// <summary>
    /// The transport lifetime must cover desktop, mobile, VPN, and cloud round-trip jitter.
    /// Provider lease tokens remain 256 bits and strictly single-use.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Plaintext shape of a sealed credential: it is serialized to UTF-8 JSON, encrypted for the
    /// machine key and stored only in encrypted form. The last three members default to null and
    /// are filled only when a contribution configuration resolved. ExpiresAtMs carries the lease
    /// expiry, so the expiry also travels inside the sealed payload.
    /// </summary>
    private sealed record ProviderCredentialEnvelope(
        string ProviderAccountId,
        string Provider,
        string? Adapter,
        string SecretScope,
        IReadOnlyDictionary<string, string> Secrets,
        string SessionId,
        string? Model,
        string? Capability,
        long ExpiresAtMs,
        JsonElement? PublicConfiguration = null,
        IReadOnlyList<string>? SecretSlotNames = null,
        NativeServiceCredentialBinding? NativeServiceCredentialBinding = null);

    /// <summary>
    /// Issues a client lease in a fixed order: argument and scope checks, request shape checks,
    /// application grant check, provider lookup, target lookup, machine pinning check,
    /// managed-provider resolution, configuration resolution, then sealing and storing. Each
    /// failure throws a ProviderCredentialLeaseException with a stable code. This method creates no
    /// lease before CreateProviderCredentialLeaseAsync.
    /// </summary>
    public async Task<IssueProviderCredentialLeaseResponse> IssueAsync(
        AuthorizedAccountContext client,
        IssueProviderCredentialLeaseRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(request);
        // providerApplicationGrants is a required constructor parameter but is still checked here,
        // so a null injection fails with ArgumentNullException before any other work.
        ArgumentNullException.ThrowIfNull(providerApplicationGrants);
        // Both scopes are demanded before the principal kind is checked; RenewTargetAsync later
        // demands the same two scopes from the issuer again.
        client.Demand("integrations.read");
        client.Demand("sessions.execute");
        // Any principal whose IsClient is false is rejected; workflow leases go through
        // IssueWorkflowRunAsync instead.
        if (!client.IsClient)
        {
            throw new ProviderCredentialLeaseException(
                "client_principal_required",
                "Only an unlocked client can issue a provider lease.");
        }

        // Shape checks run before any I/O, so a blank or oversize field never reaches the grant
        // store, the profile store or the database.
        ValidateRequest(request);
        // The grant is checked against the caller's own ApplicationId; renewal later requires the
        // issuer's ApplicationId to equal the stored target's ApplicationId.
        await providerApplicationGrants.EnsureApplicationMayLeaseAsync(
            client.AccountId,
            request.ProviderAccountId,
            client.ApplicationId,
            cancellationToken).ConfigureAwait(false);
        // The profile is looked up by the caller's account id together with the requested provider
        // id; a null result ends issuance.
        var provider = store.GetProviderCredentialProfile(client.AccountId, request.ProviderAccountId)
            ?? throw new ProviderCredentialLeaseException(
                "provider_not_found",
                "The provider account was not found.");
        // One timestamp serves the target lookup, the created-at value and the expiry, so
        // expiresAt is exactly now plus Lifetime, which is 180,000 ms later in Unix milliseconds.
        var now = DateTimeOffset.UtcNow;
        // The database resolves the session, writer lease and machine from the request; the
        // returned machine id and exchange key decide where the envelope is sealed.
        var target = await database.GetProviderCredentialLeaseTargetAsync(client, request, now, cancellationToken).ConfigureAwait(false)
            ?? throw new ProviderCredentialLeaseException(
                "provider_lease_target_not_found",
                "The provider, session, writer lease, or target machine was not found.");
        // A blank MachineId means the profile is not pinned and may be sealed to any target;
        // otherwise it must equal the target machine by ordinal, case-sensitive comparison.
        // Example: profile machine "m1" with target "M1" is a mismatch.
        if (!string.IsNullOrWhiteSpace(provider.MachineId) &&
            !string.Equals(provider.MachineId, target.MachineId, StringComparison.Ordinal))
        {
            throw new ProviderCredentialLeaseException(
                "provider_machine_mismatch",
                "This provider account is managed by a different machine. Configure it on the selected machine or choose another provider account.");
        }
        // Managed providers swap the stored profile for one resolved for the target machine; this
        // runs after the pinning check, so that check uses the stored profile's MachineId.
        if (ManagedCliProxyAccountService.IsManagedProvider(provider.Provider))
        {
            provider = await managedCliProxyAccounts.ResolveProviderCredentialProfileAsync(
                client.AccountId,
                request.ProviderAccountId,
                target.MachineId,
                cancellationToken).ConfigureAwait(false) ?? throw new ProviderCredentialLeaseException(
                    "managed_provider_runtime_unavailable",
                    "The managed provider runtime is unavailable on its owning machine. Restart it from provider settings and try again.");
        }

        // The result may be null. The implementation id and secrets then fall back to the provider
        // profile, while configuration values, slot names and the native binding stay null.
        var configs = await InstalledWasmContributionConfigurationResolver.ResolveAsync(
            client,
            provider,
            installedLlmProviders,
            installedPackages,
            llmContributions,
            contributionConfigurations,
            cancellationToken).ConfigureAwait(false);
        // Declared outside the try block so the finally block can clear whichever buffers were
        // created before an exception.
        byte[]? plaintext = null;
        byte[]? machinePublicKey = null;
        byte[]? ciphertext = null;
        // 256-bit token and nonce come from the cryptographic random generator; the nonce is only
        // hashed and stored and is never returned.
        var tokenBytes = RandomNumberGenerator.GetBytes(32);
        var nonceBytes = RandomNumberGenerator.GetBytes(32);
        // The pcl_ prefix is how ClaimAsync routes the token to the client path, where at least 36
        // characters must follow the 4-character prefix.
        var token = "pcl_" + Base64Codec.Encode(tokenBytes);
        var expiresAt = now.Add(Lifetime);
        try
        {
            machinePublicKey = Base64Codec.Decode(target.MachineExchangePublicKey);
            // A NaCl public key is 32 bytes; any other length is rejected before encryption is
            // attempted.
            if (machinePublicKey.Length != 32)
                throw new ProviderCredentialLeaseException("invalid_machine_key", "The machine exchange key is invalid.");
            // ImplementationId overrides Adapter and resolved secrets override profile secrets. A
            // NativeServiceCredentialBinding is added only when the configuration has a non-null
            // RowId and a Revision above 0, so Revision 0 or a null RowId yields no binding.
            plaintext = JsonSerializer.SerializeToUtf8Bytes(new ProviderCredentialEnvelope(
                provider.Id, provider.Provider, configs?.ImplementationId ?? provider.Adapter, provider.SecretScope, configs?.Secrets ?? provider.Secrets,
                request.SessionId, request.Model, request.Capability, expiresAt.ToUnixTimeMilliseconds(),
                configs?.Values is null ? null : JsonSerializer.SerializeToElement(configs.Values),
                configs?.SecretSlotNames,
                configs is { RowId: not null, Revision: > 0 }
                    ? new NativeServiceCredentialBinding(provider.SecretScope, configs.RowId, configs.Revision) : null));
            // Only this ciphertext, base64-encoded, is stored; the plaintext buffer is zeroed in
            // the finally block.
            ciphertext = NaClCrypto.EncryptForPublicKey(plaintext, machinePublicKey);
            // Token and nonce are stored as lowercase hex SHA-256 hashes; the nonce is hashed from
            // its base64 text, not from its raw bytes.
            var leaseId = await database.CreateProviderCredentialLeaseAsync(
                client,
                request,
                Hash(token),
                Hash(Base64Codec.Encode(nonceBytes)),
                Base64Codec.Encode(ciphertext),
                now,
                expiresAt,
                cancellationToken).ConfigureAwait(false);
            // The raw token leaves this method only in this response; the database receives just
            // its hash.
            return new IssueProviderCredentialLeaseResponse(
                leaseId,
                token,
                expiresAt.ToUnixTimeMilliseconds(),
                request.ExecutionEnvironmentId);
        }
        catch (FormatException)
        {
            // A FormatException anywhere in the try block is reported as the same
            // invalid_machine_key error as a wrong-length key.
            throw new ProviderCredentialLeaseException(
                "invalid_machine_key",
                "The machine exchange key is invalid.");
        }
        finally
        {
            // Runs on success and on every exception, clearing the random bytes and any sealing
            // buffers already allocated.
            CryptographicOperations.ZeroMemory(tokenBytes);
            CryptographicOperations.ZeroMemory(nonceBytes);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
            if (machinePublicKey is not null) CryptographicOperations.ZeroMemory(machinePublicKey);
            if (ciphertext is not null) CryptographicOperations.ZeroMemory(ciphertext);
        }
    }

    /// <summary>
    /// Issues a lease for one workflow attempt. Unlike IssueAsync, session, machine and environment
    /// come from a binding resolved by the workflow authority, and the grant check uses
    /// app.dramenex-code rather than the caller's application. A 64-hex credential fingerprint is
    /// recorded, and the authority is checked again after the lease row exists.
    /// </summary>
    public async Task<IssueWorkflowRunProviderCredentialLeaseResponse> IssueWorkflowRunAsync(
        AuthorizedAccountContext workflowCaller, WorkflowRunCapabilityIssueRequest issue,
        string providerAccountId, string? model, string? capability, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller);
        ArgumentNullException.ThrowIfNull(issue);
        // Only a workflow principal with exactly the runtime application id and a non-empty
        // account id passes; == is an ordinal comparison, so a case difference fails.
        if (!workflowCaller.IsWorkflow || workflowCaller.ApplicationId != "app.dramenex-workflow-runtime" ||
            workflowCaller.AccountId.Length == 0)
        {
            throw new ProviderCredentialLeaseException("workflow_principal_required", "Only the active workflow runtime can request a session bootstrap lease.");
        }
        // The authority is optional in the constructor; without it every workflow issuance fails
        // here.
        if (workflowRunAuthority is null)
            throw new ProviderCredentialLeaseException("workflow_capability_authority_unavailable", "Workflow run authority is unavailable.");
        // Provider account and model must be non-blank, while capability may be null but at most
        // 120 characters. Example: a 301-character model fails, and a null capability passes
        // because the lifted comparison null > 120 is false.
        if (string.IsNullOrWhiteSpace(providerAccountId) || string.IsNullOrWhiteSpace(model) ||
            providerAccountId.Length > 200 || model.Length > 300 || capability?.Length > 120)
            throw new ProviderCredentialLeaseException("invalid_workflow_provider_lease", "Provider account, concrete model, and operation capability are required.");
        // Scopes are demanded only after the cheap shape checks, in the reverse order from
        // IssueAsync.
        workflowCaller.Demand("sessions.execute");
        workflowCaller.Demand("integrations.read");
        // A null binding means the run does not authorize this issuance.
        var binding = await workflowRunAuthority.ResolveForIssueAsync(workflowCaller, issue, cancellationToken).ConfigureAwait(false) ??
            throw new ProviderCredentialLeaseException("workflow_run_authority_invalid", "The active workflow run does not authorize this provider lease.");
        // Every binding field must exactly equal the caller and the issue request, and the run
        // must execute a published version whose source id is that version's id. A mismatch in any
        // one field rejects the lease.
        if (binding.AccountId != workflowCaller.AccountId || binding.WorkflowPrincipalId != workflowCaller.PrincipalId ||
            binding.RunId != issue.RunId || binding.NodeId != issue.NodeId || binding.AttemptNumber != issue.AttemptNumber ||
            binding.SessionId != issue.SessionId ||
            binding.MachineId != issue.MachineId || binding.ExecutionEnvironmentId != issue.ExecutionEnvironmentId ||
            binding.WriterFencingToken != issue.WriterFencingToken || binding.ExecutionSourceKind != "published-version" ||
            binding.ExecutionSourceId != binding.VersionId)
        {
            throw new ProviderCredentialLeaseException("workflow_run_authority_invalid", "The provider lease binding does not match the active published workflow attempt.");
        }
        // The grant check uses the binding's account and the fixed app.dramenex-code application,
        // the same application id placed in the lease request below.
        await providerApplicationGrants.EnsureApplicationMayLeaseAsync(
            binding.AccountId, providerAccountId, "app.dramenex-code", cancellationToken).ConfigureAwait(false);
        var provider = store.GetProviderCredentialProfile(binding.AccountId, providerAccountId)
            ?? throw new ProviderCredentialLeaseException("provider_not_found", "The provider account was not found.");
        var now = DateTimeOffset.UtcNow;
        var target = await database.GetWorkflowRunProviderCredentialLeaseTargetAsync(binding, providerAccountId, now, cancellationToken).ConfigureAwait(false)
            ?? throw new ProviderCredentialLeaseException("provider_lease_target_not_found", "The provider, reserved session, writer lease, or target machine was not found.");
        // The target must match the binding's machine and environment, and a pinned provider must
        // be pinned to the binding's machine; a blank provider MachineId passes.
        if (target.MachineId != binding.MachineId || target.ExecutionEnvironmentId != binding.ExecutionEnvironmentId ||
            (!string.IsNullOrWhiteSpace(provider.MachineId) && provider.MachineId != binding.MachineId))
        {
            throw new ProviderCredentialLeaseException("provider_machine_mismatch", "The provider account is not available on the assigned workflow target.");
        }
        // Managed providers are re-resolved for the binding's machine, after the pinning check has
        // used the stored profile.
        if (ManagedCliProxyAccountService.IsManagedProvider(provider.Provider))
        {
            provider = await managedCliProxyAccounts.ResolveProviderCredentialProfileAsync(
                binding.AccountId, providerAccountId, binding.MachineId, cancellationToken)
                .ConfigureAwait(false) ?? throw new ProviderCredentialLeaseException("managed_provider_runtime_unavailable", "The managed provider runtime is unavailable on its owning machine.");
        }
        // The credential fingerprint must be exactly 64 hex digits of either case, since
        // Uri.IsHexDigit accepts both. A null or shorter value, or one containing a letter such as
        // 'g', is refused before any sealing.
        if (provider.CredentialFingerprint is not { Length: 64 } fingerprint ||
            fingerprint.Any(value => !Uri.IsHexDigit(value)))
        {
            throw new ProviderCredentialLeaseException("provider_credential_revision_unavailable", "The selected provider credential revision is unavailable.");
        }
        // Carries the fingerprint and the fixed application id into the stored lease alongside the
        // binding.
        var request = new WorkflowRunProviderCredentialLeaseRequest(
            binding, providerAccountId, "app.dramenex-code", model, capability, fingerprint);
        var configs = await InstalledWasmContributionConfigurationResolver.ResolveAsync(
            workflowCaller, provider, installedLlmProviders, installedPackages, llmContributions, contributionConfigurations,
            cancellationToken).ConfigureAwait(false);
        byte[]? plaintext = null;
        byte[]? machinePublicKey = null;
        byte[]? ciphertext = null;
        var tokenBytes = RandomNumberGenerator.GetBytes(32);
        var nonceBytes = RandomNumberGenerator.GetBytes(32);
        // The wpcl_ prefix routes ClaimAsync to the workflow path, which requires at least 36
        // characters after this 5-character prefix.
        var token = "wpcl_" + Base64Codec.Encode(tokenBytes);
        var expiresAt = now.Add(Lifetime);
        try
        {
            machinePublicKey = Base64Codec.Decode(target.MachineExchangePublicKey);
            if (machinePublicKey.Length != 32)
                throw new ProviderCredentialLeaseException("invalid_machine_key", "The machine exchange key is invalid.");
            // Same envelope rules as IssueAsync, but the session comes from the binding and the
            // model and capability from the arguments.
            plaintext = JsonSerializer.SerializeToUtf8Bytes(new ProviderCredentialEnvelope(
                provider.Id, provider.Provider, configs?.ImplementationId ?? provider.Adapter, provider.SecretScope, configs?.Secrets ?? provider.Secrets,
                binding.SessionId, model, capability, expiresAt.ToUnixTimeMilliseconds(),
                configs?.Values is null ? null : JsonSerializer.SerializeToElement(configs.Values),
                configs?.SecretSlotNames,
                configs is { RowId: not null, Revision: > 0 }
                    ? new NativeServiceCredentialBinding(provider.SecretScope, configs.RowId, configs.Revision) : null));
            ciphertext = NaClCrypto.EncryptForPublicKey(plaintext, machinePublicKey);
            var leaseId = await database.CreateWorkflowRunProviderCredentialLeaseAsync(
                binding, request, Hash(token), Hash(Base64Codec.Encode(nonceBytes)),
                Base64Codec.Encode(ciphertext), now, expiresAt, cancellationToken).ConfigureAwait(false);
            // The authority is checked again after the row exists, so a run that changed during
            // issuance does not keep a live lease. The new lease is revoked with
            // CancellationToken.None, so a cancelled caller cannot abandon the revocation, and
            // then issuance fails.
            if (!await workflowRunAuthority.IsCurrentAsync(binding, cancellationToken).ConfigureAwait(false))
            {
                await executionGrants.RevokeWorkflowRunProviderLeaseAsync(
                    binding, leaseId, token, "workflow-authority-changed", CancellationToken.None).ConfigureAwait(false);
                throw new ProviderCredentialLeaseException("workflow_run_authority_invalid", "The workflow run changed while issuing the provider lease.");
            }
            // Returns the raw token once, with the binding's environment rather than one supplied
            // by the caller.
            return new IssueWorkflowRunProviderCredentialLeaseResponse(
                leaseId, token, expiresAt.ToUnixTimeMilliseconds(), binding.ExecutionEnvironmentId);
        }
        catch (FormatException)
        {
            throw new ProviderCredentialLeaseException("invalid_machine_key", "The machine exchange key is invalid.");
        }
        finally
        {
            // Clears random and sealing buffers on every exit, including the revoke-and-throw
            // path.
            CryptographicOperations.ZeroMemory(tokenBytes);
            CryptographicOperations.ZeroMemory(nonceBytes);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
            if (machinePublicKey is not null) CryptographicOperations.ZeroMemory(machinePublicKey);
            if (ciphertext is not null) CryptographicOperations.ZeroMemory(ciphertext);
        }
    }

    /// <summary>
    /// Consumes a lease for a machine principal. The lease token prefix picks the workflow or
    /// client path. Each path validates the execution grant for the provider-lease.claim purpose
    /// with the caller's writer fence, then claims by token hash, limited to the lease ids the
    /// grant lists. A null claim becomes one generic invalid_provider_lease error.
    /// </summary>
    public async Task<ClaimProviderCredentialLeaseResponse> ClaimAsync(
        AuthorizedAccountContext machine,
        ClaimProviderCredentialLeaseRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(request);
        if (!machine.IsMachine)
            throw new ProviderCredentialLeaseException("machine_principal_required",
                "Only the assigned machine can claim a provider lease.");
        // The machine must hold the claim scope; RenewAsync demands this same scope.
        machine.Demand("machine.provider-lease.claim");
        // A null token becomes empty and surrounding whitespace is ignored; an empty token matches
        // neither prefix and ends as an invalid lease.
        var leaseToken = request.LeaseToken?.Trim() ?? string.Empty;
        if (leaseToken.StartsWith("wpcl_", StringComparison.Ordinal))
        {
            // On this path the grant is validated before the token length is checked.
            var workflowGrant = await executionGrants.ValidateWorkflowRunAsync(
                machine,
                new ValidateExecutionGrantRequest(request.ExecutionGrantToken,
                    "provider-lease.claim", request.WriterFencingToken),
                cancellationToken).ConfigureAwait(false);
            // The minimum is the 5-character prefix plus 36 characters; a grant with an empty
            // session id is also refused.
            if (leaseToken.Length < 41 || workflowGrant.SessionId.Length == 0)
                throw InvalidLease();
            // The grant's lease ids are copied into an ordinal set, so ids that differ only in
            // case count as distinct.
            var workflowLease = await database.ClaimWorkflowRunProviderCredentialLeaseAsync(
                machine, Hash(leaseToken), workflowGrant.ProviderLeaseIds.ToHashSet(StringComparer.Ordinal),
                request.WriterFencingToken, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false)
                ?? throw InvalidLease();
            return new ClaimProviderCredentialLeaseResponse(
                workflowLease.Id, workflowLease.ProviderAccountId, workflowLease.SessionId,
                workflowLease.SealedCredential, workflowLease.Model, workflowLease.Capability,
                workflowLease.ExpiresAt.ToUnixTimeMilliseconds());
        }
        // Client tokens need pcl_ plus at least 36 characters, 40 in all, and are checked before
        // the grant is validated.
        if (!leaseToken.StartsWith("pcl_", StringComparison.Ordinal) || leaseToken.Length < 40)
            throw InvalidLease();
        var grant = await executionGrants.ValidateAsync(machine,
            new ValidateExecutionGrantRequest(request.ExecutionGrantToken,
                "provider-lease.claim", request.WriterFencingToken), cancellationToken).ConfigureAwait(false);
        // Mirrors the workflow claim: the token hash, the grant's lease ids, the writer fence and
        // the current time go to the database.
        var lease = await database.ClaimProviderCredentialLeaseAsync(
            machine, Hash(leaseToken), grant.ProviderLeaseIds.ToHashSet(StringComparer.Ordinal),
            request.WriterFencingToken, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false)
            ?? throw InvalidLease();
        // Returns the sealed credential stored at issuance, together with the lease's own model,
        // capability and expiry.
        return new ClaimProviderCredentialLeaseResponse(
            lease.Id, lease.ProviderAccountId, lease.SessionId, lease.SealedCredential,
            lease.Model, lease.Capability, lease.ExpiresAt.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Rotates the cloud-side transport copy for still-running jobs. Unlike <see cref="ClaimAsync" />,
    /// renewal does not consume the lease; it creates a fresh sealed value while the caller remains
    /// bound to the active provider job.
    /// </summary>
    public async Task<ClaimProviderCredentialLeaseResponse> RenewAsync(
        AuthorizedAccountContext machine,
        RenewProviderCredentialLeaseRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(request);
        if (!machine.IsMachine)
            throw new ProviderCredentialLeaseException(
                "machine_principal_required",
                "Only the assigned machine can renew a provider lease.");
        machine.Demand("machine.provider-lease.claim");
        // A missing lease id, an id over 200 characters, a blank grant token or a writer fence
        // below 1 is refused before any lookup.
        if (string.IsNullOrWhiteSpace(request.LeaseId) ||
            request.LeaseId.Length > 200 ||
            string.IsNullOrWhiteSpace(request.ExecutionGrantToken) ||
            request.WriterFencingToken < 1)
        {
            throw InvalidLease();
        }

        // An execution grant token starting with wgrt_ selects workflow renewal; any other grant
        // goes through ValidateAsync below.
        if (request.ExecutionGrantToken.StartsWith("wgrt_", StringComparison.Ordinal))
        {
            var workflowGrant = await executionGrants.ValidateWorkflowRunAsync(
                machine,
                new ValidateExecutionGrantRequest(
                    request.ExecutionGrantToken,
                    "provider-lease.claim",
                    request.WriterFencingToken),
                cancellationToken).ConfigureAwait(false);
            // The renewal target is resolved from the validated workflow grant and the lease id;
            // null ends renewal with the generic invalid lease error.
            var workflowTarget = await database.GetWorkflowRunProviderCredentialLeaseRenewalTargetAsync(
                machine,
                workflowGrant,
                request.LeaseId,
                DateTimeOffset.UtcNow,
                cancellationToken).ConfigureAwait(false)
                ?? throw InvalidLease();
            // Renewal checks run under a workflow context built from the grant's account and
            // workflow principal, not under the machine principal.
            var workflowContext = WorkflowAuthContext.Create(
                workflowGrant.AccountId,
                workflowGrant.WorkflowPrincipalId);
            // RenewTargetAsync returns a fresh seal without creating a lease; the result is
            // returned only after the revalidation below succeeds.
            var result = await RenewTargetAsync(
                workflowContext,
                workflowTarget,
                request.LeaseId,
                cancellationToken).ConfigureAwait(false);

            // Revalidation after the fresh cloud seal prevents publishing a replacement
            // transport credential across a revocation that happened during renewal.
            await executionGrants.ValidateWorkflowRunAsync(
                machine,
                new ValidateExecutionGrantRequest(
                    request.ExecutionGrantToken,
                    "provider-lease.claim",
                    request.WriterFencingToken),
                cancellationToken).ConfigureAwait(false);
            // The target is looked up again only to confirm it still resolves; its value is
            // discarded and a null ends renewal.
            _ = await database.GetWorkflowRunProviderCredentialLeaseRenewalTargetAsync(
                machine,
                workflowGrant,
                request.LeaseId,
                DateTimeOffset.UtcNow,
                cancellationToken).ConfigureAwait(false) ?? throw InvalidLease();
            return result;
        }

        // Client-issued leases: the validated grant must list this exact lease id by ordinal
        // comparison.
        var grant = await executionGrants.ValidateAsync(
            machine,
            new ValidateExecutionGrantRequest(
                request.ExecutionGrantToken,
                "provider-lease.claim",
                request.WriterFencingToken),
            cancellationToken).ConfigureAwait(false);
        if (!grant.ProviderLeaseIds.Contains(request.LeaseId, StringComparer.Ordinal))
            throw InvalidLease();
        var now = DateTimeOffset.UtcNow;
        var target = await database.GetProviderCredentialLeaseRenewalTargetAsync(
            machine,
            grant,
            request.LeaseId,
            now,
            cancellationToken).ConfigureAwait(false) ?? throw InvalidLease();
        // The stored lease must belong to the grant's session and environment and to this machine,
        // and must name a provider account; any mismatch is reported as a generic invalid lease.
        if (!string.Equals(target.SessionId, grant.SessionId, StringComparison.Ordinal) ||
            !string.Equals(
                target.ExecutionEnvironmentId,
                grant.ExecutionEnvironmentId,
                StringComparison.Ordinal) ||
            !string.Equals(target.MachineId, machine.MachineId, StringComparison.Ordinal) ||
            target.ProviderAccountId.Length == 0)
        {
            throw InvalidLease();
        }
        // Claims are reloaded for the client principal named in the grant, so renewal is judged
        // against the issuer's current claims rather than the machine's.
        var issuerClaims = await database.GetPrincipalClaimsAsync(
            grant.AccountId,
            grant.ClientPrincipalId,
            cancellationToken).ConfigureAwait(false)
            ?? throw new ProviderCredentialLeaseException(
                "stale_client_context",
                "The provider lease issuer is no longer active.");
        // Builds an authorization context from those fresh claims; it must still be a client of
        // the same application the lease was stored with.
        var issuer = new AccountAuthorizationPolicy().Create(issuerClaims);
        if (!issuer.IsClient ||
            !string.Equals(
                issuer.ApplicationId,
                target.ApplicationId,
                StringComparison.Ordinal))
        {
            throw InvalidLease();
        }
        return await RenewTargetAsync(
            issuer,
            target,
            request.LeaseId,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared renewal step: re-checks the issuer's scopes and application grant, reloads the
    /// provider profile for the stored lease, and seals a new envelope to the target machine.
    /// Unlike issuance, no token or nonce is generated and no lease is created. The response reuses
    /// the existing lease id with an expiry of renewal time plus Lifetime, 180,000 ms later.
    /// </summary>
    private async Task<ClaimProviderCredentialLeaseResponse> RenewTargetAsync(
        AuthorizedAccountContext issuer,
        ProviderCredentialLeaseRenewalTarget target,
        string leaseId,
        CancellationToken cancellationToken)
    {
        // Taken before the checks, so the new expiry counts from the start of renewal.
        var now = DateTimeOffset.UtcNow;
        issuer.Demand("integrations.read");
        issuer.Demand("sessions.execute");
        await providerApplicationGrants.EnsureApplicationMayLeaseAsync(
            issuer.AccountId,
            target.ProviderAccountId,
            target.ApplicationId,
            cancellationToken).ConfigureAwait(false);
        var provider = store.GetProviderCredentialProfile(
            issuer.AccountId,
            target.ProviderAccountId)
            ?? throw new ProviderCredentialLeaseException(
                "provider_not_found",
                "The provider account was not found.");
        // Same pinning rule as issuance, applied to the stored lease's machine.
        if (!string.IsNullOrWhiteSpace(provider.MachineId) &&
            !string.Equals(provider.MachineId, target.MachineId, StringComparison.Ordinal))
        {
            throw new ProviderCredentialLeaseException(
                "provider_machine_mismatch",
                "This provider account is managed by a different machine.");
        }
        if (ManagedCliProxyAccountService.IsManagedProvider(provider.Provider))
        {
            provider = await managedCliProxyAccounts.ResolveProviderCredentialProfileAsync(
                issuer.AccountId,
                target.ProviderAccountId,
                target.MachineId,
                cancellationToken).ConfigureAwait(false) ?? throw new ProviderCredentialLeaseException(
                    "managed_provider_runtime_unavailable",
                    "The managed provider runtime is unavailable on its owning machine.");
        }
        var configs = await InstalledWasmContributionConfigurationResolver.ResolveAsync(
            issuer,
            provider,
            installedLlmProviders,
            installedPackages,
            llmContributions,
            contributionConfigurations,
            cancellationToken).ConfigureAwait(false);
        byte[]? plaintext = null;
        byte[]? machinePublicKey = null;
        byte[]? ciphertext = null;
        var expiresAt = now.Add(Lifetime);
        try
        {
            machinePublicKey = Base64Codec.Decode(target.MachineExchangePublicKey);
            if (machinePublicKey.Length != 32)
                throw new ProviderCredentialLeaseException(
                    "invalid_machine_key",
                    "The machine exchange key is invalid.");
            // Session, model and capability come from the stored lease target rather than from the
            // caller.
            plaintext = JsonSerializer.SerializeToUtf8Bytes(new ProviderCredentialEnvelope(
                provider.Id,
                provider.Provider,
                configs?.ImplementationId ?? provider.Adapter,
                provider.SecretScope,
                configs?.Secrets ?? provider.Secrets,
                target.SessionId,
                target.Model,
                target.Capability,
                expiresAt.ToUnixTimeMilliseconds(),
                configs?.Values is null ? null : JsonSerializer.SerializeToElement(configs.Values),
                configs?.SecretSlotNames,
                configs is { RowId: not null, Revision: > 0 }
                    ? new NativeServiceCredentialBinding(
                        provider.SecretScope, configs.RowId, configs.Revision) : null));
            ciphertext = NaClCrypto.EncryptForPublicKey(plaintext, machinePublicKey);
            // The ciphertext is returned directly instead of being stored.
            return new ClaimProviderCredentialLeaseResponse(
                leaseId,
                target.ProviderAccountId,
                target.SessionId,
                Base64Codec.Encode(ciphertext),
                target.Model,
                target.Capability,
                expiresAt.ToUnixTimeMilliseconds());
        }
        catch (FormatException)
        {
            throw new ProviderCredentialLeaseException(
                "invalid_machine_key",
                "The machine exchange key is invalid.");
        }
        finally
        {
            // Only sealing buffers exist here, since renewal generates no token or nonce.
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
            if (machinePublicKey is not null) CryptographicOperations.ZeroMemory(machinePublicKey);
            if (ciphertext is not null) CryptographicOperations.ZeroMemory(ciphertext);
        }
    }

    /// <summary>
    /// Revocation needs integrations.manage, a different scope from the integrations.read demanded
    /// for issuance; the result is whatever the database reports for this client and lease id.
    /// </summary>
    public Task<bool> RevokeAsync(
        AuthorizedAccountContext client,
        string leaseId,
        CancellationToken cancellationToken)
    {
        client.Demand("integrations.manage");
        return database.RevokeProviderCredentialLeaseAsync(
            client,
            leaseId,
            DateTimeOffset.UtcNow,
            cancellationToken);
    }

    /// <summary>
    /// Rejects blank provider, session or environment ids, a writer fence below 1, ids over 200
    /// characters, a model over 300 and a capability over 120. Model and capability are optional:
    /// when null, the lifted comparison is false and the check passes. Example: WriterFencingToken
    /// 0 or a 201-character SessionId fails.
    /// </summary>
    private static void ValidateRequest(IssueProviderCredentialLeaseRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ProviderAccountId) ||
            string.IsNullOrWhiteSpace(request.SessionId) ||
            string.IsNullOrWhiteSpace(request.ExecutionEnvironmentId) ||
            request.WriterFencingToken < 1 ||
            request.ProviderAccountId.Length > 200 ||
            request.SessionId.Length > 200 ||
            request.ExecutionEnvironmentId.Length > 200 ||
            request.Model?.Length > 300 ||
            request.Capability?.Length > 120)
        {
            throw new ProviderCredentialLeaseException(
                "invalid_provider_lease_request",
                "Provider, session, execution environment, and current writer fence are required.");
        }
    }

    /// <summary>
    /// One shared error for every claim and renewal failure, so the response does not show which
    /// condition failed.
    /// </summary>
    private static ProviderCredentialLeaseException InvalidLease() =>
        new("invalid_provider_lease",
            "The provider credential lease is invalid, expired, replayed, revoked, stale, or assigned elsewhere.");

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text; the 32-byte digest always becomes 64 hex
    /// characters, whatever the input length.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
