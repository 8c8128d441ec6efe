/*
 * Coordinates the lifecycle of contribution configurations around a structural store: two-stage
 * validation, OAuth connect/refresh/logout, secret rotation, health reporting, short-lived
 * credential leases, per-application grants and dialect migration. Configuration data goes through
 * ContributionConfigurationService, while secret values go only to IHostSecretService under keys
 * derived from the configuration snapshot. Every credential change follows the same order: mutate
 * the vault, touch the configuration's credential revision, then retire any native binding that
 * holds the old credential. Grants live only in an in-memory concurrent dictionary, so they are
 * shared across callers of one instance. Most responses are checked for leaked secret values
 * before they are returned, failing with "secret_on_read" instead.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Code.Server.NativeServices;
using Dramenex.Contracts.Extensions;

namespace Dramenex.Code.Server;

internal sealed class ContributionConfigurationLifecycleService
{
    /// <summary>
    /// One application's access to one configuration of one account; Enabled is always written as
    /// true and CreatedAt holds Unix milliseconds from the injected clock.
    /// </summary>
    private sealed record GrantRecord(string AccountId, string ConfigurationId, string ApplicationId, bool Enabled, long CreatedAt);

    private readonly ContributionConfigurationService _configurations;
    private readonly IHostSecretService _secrets;
    private readonly IContributionOAuthBroker _oauth;
    private readonly ContributionValidationLeaseStore _leases;
    private readonly ContributionDialectMigrator _migrator;
    private readonly IContributionSemanticValidator _semantic;
    /// <summary>
    /// Optional; when null, the credential-retirement steps below are skipped.
    /// </summary>
    private readonly NativeServiceBindingActivationCoordinator? _nativeBindings;
    /// <summary>
    /// Keyed by GrantKey (account|configuration|application) with ordinal comparison, so ids that
    /// differ only in case count as different grants.
    /// </summary>
    private readonly ConcurrentDictionary<string, GrantRecord> _grants = new(StringComparer.Ordinal);
    /// <summary>
    /// Injectable so that grant timestamps and OAuth expiry checks in Health can be tested against
    /// a fixed time.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    public ContributionConfigurationLifecycleService(
        ContributionConfigurationService configurations,
        IHostSecretService secrets,
        IContributionOAuthBroker oauth,
        ContributionValidationLeaseStore leases,
        ContributionDialectMigrator migrator,
        IContributionSemanticValidator? semantic = null,
        Func<DateTimeOffset>? clock = null,
        NativeServiceBindingActivationCoordinator? nativeBindings = null)
    {
        _configurations = configurations;
        _secrets = secrets;
        _oauth = oauth;
        _leases = leases;
        _migrator = migrator;
        _semantic = semantic!;
        _nativeBindings = nativeBindings;
        // Without an injected clock, UTC now is read on every call.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Runs structural validation first and stops on its failure; only a structurally valid write,
    /// with its contract resolved from the snapshot, reaches the semantic validator. Nothing is
    /// stored.
    /// </summary>
    public async Task<ContributionConfigurationResult> ValidateAsync(AuthorizedAccountContext actor, ContributionConfigurationWrite write, string runtime = "native", CancellationToken cancellationToken = default)
    {
        var structural = await _configurations.ValidateAsync(actor, write, cancellationToken).ConfigureAwait(false);
        if (!structural.Ok) return structural;
        write = WithResolvedContract(write, structural);
        return await ApplySemanticAsync(write, structural, runtime, persist: false, cancellationToken);
    }

    /// <summary>
    /// Same two-stage validation as ValidateAsync, followed by storing the resolved write; a
    /// semantic failure returns before PutAsync, so nothing is written.
    /// </summary>
    public async Task<ContributionConfigurationResult> PutValidatedAsync(AuthorizedAccountContext actor, ContributionConfigurationWrite write, string runtime = "native", CancellationToken cancellationToken = default)
    {
        var structural = await _configurations.ValidateAsync(actor, write, cancellationToken).ConfigureAwait(false);
        if (!structural.Ok) return structural;
        write = WithResolvedContract(write, structural);
        var semantic = await ApplySemanticAsync(write, structural, runtime, persist: false, cancellationToken);
        if (!semantic.Ok) return semantic;
        return await _configurations.PutAsync(actor, write, cancellationToken);
    }

    /// <summary>
    /// Replaces the caller's schema and UI with those of the structurally resolved snapshot and
    /// clears Declaration, so semantic validation and storage see the contract the store resolved.
    /// The snapshot's schema wins only when it is non-null, while Ui is copied even if null. With
    /// no snapshot the write is returned unchanged.
    /// </summary>
    private static ContributionConfigurationWrite WithResolvedContract(ContributionConfigurationWrite write, ContributionConfigurationResult structural)
    {
        var snapshot = structural.Configuration;
        if (snapshot is null) return write;
        return write with
        {
            Schema = snapshot.Schema ?? write.Schema,
            Ui = snapshot.Ui,
            Declaration = null,
        };
    }

    public async Task<ContributionConfigurationResult> StartOAuthAsync(AuthorizedAccountContext actor, ContributionOAuthStartRequest request, CancellationToken cancellationToken = default)
    {
        // The account id is forced to the caller's own, so a request cannot start a flow on behalf
        // of another account.
        var scoped = request with { AccountId = actor.AccountId };
        ContributionOAuthStartResult start;
        try
        {
            start = _oauth.Start(scoped);
        }
        catch (ContributionOAuthUnavailableException)
        {
            // A broker that reports itself unavailable becomes a failed result instead of an
            // exception.
            return ContributionConfigurationResult.Fail("oauth_unavailable");
        }
        // Only state, authorization URL, expiry and slot go back to the client; the body is still
        // scanned for secret values before it is returned.
        var body = new JsonObject { ["state"] = start.State, ["authorizationUrl"] = start.AuthorizationUrl, ["expiresAt"] = start.ExpiresAt, ["slot"] = scoped.Slot };
        if (ExtensionConfigurationValidation.ContainsSecretValue(body)) return ContributionConfigurationResult.Fail("secret_on_read");
        return new ContributionConfigurationResult(true, "ok", null, null, null, null, body);
    }

    public async Task<ContributionConfigurationResult> CompleteOAuthAsync(AuthorizedAccountContext actor, string state, string code, ContributionConfigurationWrite write, CancellationToken cancellationToken = default)
    {
        ContributionOAuthStartRequest? pending;
        ContributionOAuthTokenSet? tokens;
        try
        {
            // The pending state must belong to this account; an unknown, foreign or empty state
            // fails before any code exchange is attempted.
            if (!_oauth.TryGetPending(state, actor.AccountId, out pending) || pending is null) return ContributionConfigurationResult.Fail("oauth_state_invalid");
            tokens = _oauth.Exchange(state, code, actor.AccountId);
        }
        catch (ContributionOAuthUnavailableException)
        {
            return ContributionConfigurationResult.Fail("oauth_unavailable");
        }
        // A null token set from the exchange means the provider refused the code.
        if (tokens is null) return ContributionConfigurationResult.Fail("oauth_exchange_failed");
        if (write is null) return ContributionConfigurationResult.Fail("missing_configuration");
        // Writes the access token into the values under the slot name, so the store sees that slot
        // as supplied when it validates and saves the write.
        var values = OverlaySecret(write.Values, pending.Slot, tokens.AccessToken);
        // The parsed document is disposed at method exit; the clone on the next line keeps the
        // stored values independent of it.
        using var _ = values;
        var stored = await _configurations.PutAsync(actor, write with { Values = values.RootElement.Clone() }, cancellationToken);
        if (!stored.Ok) return stored;
        // Tokens reach the vault only after the configuration is stored, so a failed store leaves
        // the vault untouched; a vault failure retires native bindings and propagates.
        await MutateCredentialVaultAsync(
            actor.AccountId,
            stored.Configuration!.Id,
            () => StoreOAuthSecrets(actor.AccountId, stored.Configuration!, pending.Slot, tokens)).ConfigureAwait(false);
        // Bumps the credential revision and retires bindings so running services stop using the
        // previous token.
        stored = await TouchCredentialRevisionAndRetireAsync(
            actor,
            stored.Configuration.Id,
            cancellationToken).ConfigureAwait(false);
        if (!stored.Ok) return stored;
        var body = new JsonObject { ["connected"] = true, ["slot"] = pending.Slot, ["expiresAt"] = tokens.ExpiresAt };
        // Fails if the response body or the stored values as read back still contain the raw
        // access token.
        if (ExtensionConfigurationValidation.ContainsSecretValue(body) || stored.Configuration?.Values.ToJsonString().Contains(tokens.AccessToken, StringComparison.Ordinal) == true) return ContributionConfigurationResult.Fail("secret_on_read");
        return stored with { OAuth = body };
    }

    public async Task<ContributionConfigurationResult> RefreshOAuthAsync(AuthorizedAccountContext actor, string id, string slot, CancellationToken cancellationToken = default)
    {
        // Loads through the credential-mutation path of the store, whose access rules may differ
        // from a plain read.
        var loaded = await _configurations.GetForCredentialMutationAsync(actor, id, cancellationToken);
        if (!loaded.Ok || loaded.Configuration is null) return loaded;
        // The refresh token lives under the slot's secret key with "|refresh" appended, as written
        // by StoreOAuthSecrets.
        var refreshKey = SecretKey(actor.AccountId, loaded.Configuration, slot) + "|refresh";
        if (!_secrets.TryReveal(refreshKey, out var refresh) || string.IsNullOrWhiteSpace(refresh)) return ContributionConfigurationResult.Fail("oauth_refresh_missing");
        ContributionOAuthTokenSet? tokens;
        try
        {
            // Rebuilds a start request from the stored snapshot so the broker can identify the
            // package, contribution, scope and slot; the unused fields are null and the last
            // argument is the stored configuration id.
            tokens = _oauth.Refresh(refresh, new ContributionOAuthStartRequest(actor.AccountId, loaded.Configuration.PackageId, loaded.Configuration.PackageDigest, loaded.Configuration.ContributionId, loaded.Configuration.ConfigurationId, loaded.Configuration.Scope, slot, null, null, null, null, null, loaded.Configuration.Id));
        }
        catch (ContributionOAuthUnavailableException)
        {
            return ContributionConfigurationResult.Fail("oauth_unavailable");
        }
        // A null token set from the broker becomes "oauth_refresh_failed"; nothing in the vault is
        // changed in that case.
        if (tokens is null) return ContributionConfigurationResult.Fail("oauth_refresh_failed");
        // Stores the new access token, and the refresh token only if the broker returned one, so
        // an earlier refresh token stays in place otherwise.
        await MutateCredentialVaultAsync(
            actor.AccountId,
            id,
            () => StoreOAuthSecrets(actor.AccountId, loaded.Configuration, slot, tokens)).ConfigureAwait(false);
        var stored = await TouchCredentialRevisionAndRetireAsync(
            actor,
            id,
            cancellationToken).ConfigureAwait(false);
        if (!stored.Ok) return stored;
        return stored with { OAuth = new JsonObject { ["connected"] = true, ["slot"] = slot, ["expiresAt"] = tokens.ExpiresAt } };
    }

    /// <summary>
    /// Revokes the access secret and deletes the refresh secret, then bumps the revision and
    /// returns fresh health so the caller sees the slot as revoked or unknown.
    /// </summary>
    public async Task<ContributionConfigurationResult> LogoutOAuthAsync(AuthorizedAccountContext actor, string id, string slot, CancellationToken cancellationToken = default)
    {
        var loaded = await _configurations.GetForCredentialMutationAsync(actor, id, cancellationToken);
        if (!loaded.Ok || loaded.Configuration is null) return loaded;
        await MutateCredentialVaultAsync(
            actor.AccountId,
            id,
            () =>
            {
                _secrets.Revoke(SecretKey(actor.AccountId, loaded.Configuration, slot));
                _secrets.Delete(SecretKey(actor.AccountId, loaded.Configuration, slot) + "|refresh");
            }).ConfigureAwait(false);
        var result = await TouchCredentialRevisionAndRetireAsync(
            actor,
            id,
            cancellationToken).ConfigureAwait(false);
        if (!result.Ok || result.Configuration is null) return result;
        return result with { Health = Health(actor.AccountId, result.Configuration) };
    }

    public async Task<ContributionConfigurationResult> RotateSecretAsync(AuthorizedAccountContext actor, string id, string slot, string value, CancellationToken cancellationToken = default)
    {
        var loaded = await _configurations.GetForCredentialMutationAsync(actor, id, cancellationToken);
        if (!loaded.Ok || loaded.Configuration is null) return loaded;
        // Blank values and a lone "*" are refused before the vault is touched.
        if (string.IsNullOrWhiteSpace(value) || value == "*") return ContributionConfigurationResult.Fail("missing_secret");
        // The vault's Put result is kept; if it reports the slot as configured the response code
        // is forced to "ok".
        var stored = await MutateCredentialVaultAsync(
            actor.AccountId,
            id,
            () => _secrets.Put(SecretKey(actor.AccountId, loaded.Configuration, slot), value)).ConfigureAwait(false);
        var result = await TouchCredentialRevisionAndRetireAsync(
            actor,
            id,
            cancellationToken).ConfigureAwait(false);
        if (!result.Ok) return result;
        // Fails if the rotated value is echoed in the stored configuration's values as read back.
        if (result.Configuration?.Values.ToJsonString().Contains(value, StringComparison.Ordinal) == true) return ContributionConfigurationResult.Fail("secret_on_read");
        // Health is computed from the snapshot loaded before rotation, with vault metadata read
        // now.
        return result with { Health = Health(actor.AccountId, loaded.Configuration), Code = stored.Configured ? "ok" : result.Code };
    }

    /// <summary>
    /// Retires native bindings in a finally block, so they are dropped even when the revision touch
    /// fails or throws; the touch result or exception is still passed to the caller.
    /// </summary>
    private async Task<ContributionConfigurationResult> TouchCredentialRevisionAndRetireAsync(
        AuthorizedAccountContext actor,
        string id,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _configurations.TouchCredentialRevisionAsync(actor, id, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (_nativeBindings is not null)
            {
                await _nativeBindings.RetireCredentialAsync(actor.AccountId, id).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Runs a synchronous vault mutation; if it throws, any native binding for the configuration is
    /// retired before the exception is rethrown, so no binding keeps a credential the vault may now
    /// hold only in part. On success nothing is retired here; the caller's revision touch does
    /// that.
    /// </summary>
    private async Task<T> MutateCredentialVaultAsync<T>(
        string accountId,
        string configurationId,
        Func<T> mutation)
    {
        try
        {
            return mutation();
        }
        catch
        {
            if (_nativeBindings is not null)
            {
                await _nativeBindings.RetireCredentialAsync(accountId, configurationId).ConfigureAwait(false);
            }
            throw;
        }
    }

    /// <summary>
    /// Adapts a void mutation to the generic overload by returning a dummy true.
    /// </summary>
    private Task MutateCredentialVaultAsync(
        string accountId,
        string configurationId,
        Action mutation)
    {
        return MutateCredentialVaultAsync(accountId, configurationId, () =>
        {
            mutation();
            return true;
        });
    }

    public async Task<ContributionConfigurationResult> HealthAsync(AuthorizedAccountContext actor, string id, CancellationToken cancellationToken = default)
    {
        // Uses the ordinary read path, not the credential-mutation path, since health is
        // read-only.
        var loaded = await _configurations.GetAsync(actor, id, cancellationToken);
        if (!loaded.Ok || loaded.Configuration is null) return loaded;
        return loaded with { Health = Health(actor.AccountId, loaded.Configuration) };
    }

    /// <summary>
    /// Issues a session lease of revealed secrets for the caller's application. The application
    /// needs a grant on this configuration, and every configured slot has to be neither revoked nor
    /// expired and hold a non-blank value in the vault. A single bad slot fails the whole lease;
    /// unconfigured slots are simply left out.
    /// </summary>
    public async Task<ContributionConfigurationResult> IssueLeaseAsync(AuthorizedAccountContext actor, string id, string sessionId, CancellationToken cancellationToken = default)
    {
        var loaded = await _configurations.GetAsync(actor, id, cancellationToken);
        if (!loaded.Ok || loaded.Configuration is null) return loaded;
        if (!HasGrant(actor.AccountId, id, actor.ApplicationId)) return ContributionConfigurationResult.Fail("application_not_granted");
        var snapshot = loaded.Configuration;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var revisions = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (name, node) in snapshot.SecretSlots)
        {
            // Slot metadata that is not a JSON object is skipped; missing flags default to false
            // and a missing version to 0.
            if (node is not JsonObject slot) continue;
            var configured = slot["configured"]?.GetValue<bool>() ?? false;
            var version = slot["version"]?.GetValue<int>() ?? 0;
            var revoked = slot["revoked"]?.GetValue<bool>() ?? false;
            var health = slot["health"]?.GetValue<string>();
            if (!configured) continue;
            // Either the revoked flag or a health of "revoked" yields "credential_revoked"; only a
            // health of "expired" yields "credential_expired".
            if (revoked || health is "expired" or "revoked") return ContributionConfigurationResult.Fail(health == "expired" ? "credential_expired" : "credential_revoked");
            var key = SecretKey(actor.AccountId, snapshot, name);
            // Metadata may claim a slot is configured while the vault has nothing under its key;
            // that mismatch is reported as revoked.
            if (!_secrets.TryReveal(key, out var value) || string.IsNullOrWhiteSpace(value)) return ContributionConfigurationResult.Fail("credential_revoked");
            fields[name] = value;
            revisions[name] = version;
        }
        // Secret values go only into the lease store; the caller receives the store's view of the
        // lease, which is checked for secret values first.
        var lease = _leases.Issue(actor.AccountId, snapshot.Id, sessionId, actor.ApplicationId, fields, revisions);
        var view = _leases.View(lease);
        if (ExtensionConfigurationValidation.ContainsSecretValue(view)) return ContributionConfigurationResult.Fail("secret_on_read");
        return loaded with { Lease = view };
    }

    /// <summary>
    /// Reports only whether the account's lease holds a non-blank value for the field; the value
    /// itself is not put into the result.
    /// </summary>
    public ContributionConfigurationResult RevealLeaseForHost(AuthorizedAccountContext actor, string leaseId, string field)
    {
        if (!_leases.TryReveal(actor.AccountId, leaseId, field, out var value) || string.IsNullOrWhiteSpace(value)) return ContributionConfigurationResult.Fail("lease_not_found");
        return new ContributionConfigurationResult(true, "ok", null, null, null, null, null, null, null, null, null, null);
    }

    /// <summary>
    /// Returns the raw secret to in-process callers, scoped by account, lease and field.
    /// </summary>
    public bool TryRevealLeaseSecret(string accountId, string leaseId, string field, out string value) => _leases.TryReveal(accountId, leaseId, field, out value);

    public ContributionLeaseSnapshot? GetLease(string accountId, string leaseId) => _leases.Get(accountId, leaseId);

    /// <summary>
    /// A grant for the same account, configuration and application replaces the existing record,
    /// refreshing its timestamp. The configuration id is not checked against the store here, and
    /// only a blank application id is refused.
    /// </summary>
    public ContributionConfigurationResult Grant(AuthorizedAccountContext actor, string configurationId, string applicationId)
    {
        if (string.IsNullOrWhiteSpace(applicationId)) return ContributionConfigurationResult.Fail("unknown_application");
        var key = GrantKey(actor.AccountId, configurationId, applicationId);
        _grants[key] = new GrantRecord(actor.AccountId, configurationId, applicationId, true, _clock().ToUnixTimeMilliseconds());
        return new ContributionConfigurationResult(true, "ok", null, null, null, null, null, null, GrantArray(actor.AccountId, configurationId));
    }

    /// <summary>
    /// Removing a grant that does not exist still returns "ok"; both calls return the remaining
    /// grants for the configuration.
    /// </summary>
    public ContributionConfigurationResult RevokeGrant(AuthorizedAccountContext actor, string configurationId, string applicationId)
    {
        _grants.TryRemove(GrantKey(actor.AccountId, configurationId, applicationId), out _);
        return new ContributionConfigurationResult(true, "ok", null, null, null, null, null, null, GrantArray(actor.AccountId, configurationId));
    }

    public bool HasGrant(string accountId, string configurationId, string applicationId) => _grants.ContainsKey(GrantKey(accountId, configurationId, applicationId));

    /// <summary>
    /// Handles three strategies: "dry-run" returns the plan without writing, "rollback" resets each
    /// record's existing configuration, and any other string applies the migration. A backup is
    /// taken first in every case and its id and records appear in the returned plan.
    /// </summary>
    public async Task<ContributionConfigurationResult> MigrateDialectAsync(AuthorizedAccountContext actor, IReadOnlyList<DialectMigrationRecord> records, string strategy, CancellationToken cancellationToken = default)
    {
        var backup = _migrator.Backup(records);
        if (string.Equals(strategy, "dry-run", StringComparison.Ordinal)) return new ContributionConfigurationResult(true, "ok", null, null, null, null, null, null, null, null, RedactedPlan(records, backup, false));
        if (string.Equals(strategy, "rollback", StringComparison.Ordinal))
        {
            foreach (var record in records)
            {
                var existing = await FindExistingAsync(actor, record, cancellationToken);
                // Records without an existing configuration are skipped during rollback.
                if (existing is not null && existing.Ok && existing.Configuration is not null) await _configurations.ResetAsync(actor, existing.Configuration.Id, cancellationToken);
            }
            return new ContributionConfigurationResult(true, "ok", null, null, null, null, null, null, null, null, RedactedPlan(records, backup, false, true));
        }
        JsonObject? lastConflict = null;
        foreach (var record in records)
        {
            // The schema derived from the legacy fields is used to build the write for new
            // configurations.
            var (schema, _) = ContributionDialectMigrator.SchemaFromFields(record.Fields);
            var write = ContributionDialectMigrator.ToWrite(record, schema);
            var existing = await FindExistingAsync(actor, record, cancellationToken);
            // Existing configurations are never overwritten; an incompatible diff is only
            // recorded, and only the last such conflict appears in the plan.
            if (existing is not null && existing.Ok && existing.Configuration is not null)
            {
                using var _ = JsonDocument.Parse(schema.ToJsonString());
                var diff = await _configurations.DiffAsync(actor, existing.Configuration.Id, cancellationToken);
                if (diff.Diff is { Compatible: false })
                {
                    lastConflict = new JsonObject { ["code"] = "revision_conflict", ["integrationAccountId"] = record.IntegrationAccountId, ["configurationId"] = existing.Configuration.Id };
                }
                continue;
            }
            var put = await _configurations.PutAsync(actor, write, cancellationToken);
            // A failed put aborts the loop and returns that failure; records already written stay
            // written.
            if (!put.Ok) return put;
            // Each newly created configuration is granted to the caller's own application.
            Grant(actor, put.Configuration!.Id, actor.ApplicationId);
        }
        var plan = RedactedPlan(records, backup, true);
        if (lastConflict is not null) plan["conflict"] = lastConflict;
        // Conflicts do not make the result fail: Ok stays true and only the code changes to
        // "revision_conflict".
        return new ContributionConfigurationResult(true, lastConflict is null ? "ok" : "revision_conflict", null, null, null, null, null, null, null, null, plan);
    }

    private async Task<ContributionConfigurationResult> ApplySemanticAsync(ContributionConfigurationWrite write, ContributionConfigurationResult structural, string runtime, bool persist, CancellationToken cancellationToken)
    {
        // Falls back to a validator that accepts everything when none was injected.
        var validator = _semantic ?? NoOpContributionSemanticValidator.Instance;
        var request = ContributionSemanticValidation.BuildRequest(write, runtime);
        IReadOnlyList<SemanticConfigurationDiagnostic> diagnostics;
        // Any exception from the validator, cancellation included, becomes
        // "semantic_validation_failed".
        try { diagnostics = await validator.ValidateAsync(request, cancellationToken); }
        catch (Exception) { return ContributionConfigurationResult.Fail("semantic_validation_failed"); }
        // Sanitizing filters the validator's diagnostics against the schema and public
        // configuration, so later checks work on the sanitized list.
        var sanitized = ContributionSemanticValidation.Sanitize(write.Schema, diagnostics, request.PublicConfiguration);
        if (ExtensionConfigurationValidation.ContainsSecretValue(request.PublicConfiguration)) return ContributionConfigurationResult.Fail("secret_on_read");
        var sentinels = new List<string>();
        // Collects each top-level string value containing "sk-"; the sanitized diagnostics must
        // not reveal any of them.
        if (write.Values.ValueKind == JsonValueKind.Object)
            foreach (var p in write.Values.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { } raw && raw.Contains("sk-", StringComparison.Ordinal)) sentinels.Add(raw);
        if (ContributionSemanticValidation.RevealsUnrelatedSecret(sanitized, sentinels)) return ContributionConfigurationResult.Fail("secret_on_read");
        // When the validator returned diagnostics matching IsMalicious and sanitizing removed
        // every diagnostic, the structural result is returned with an empty diagnostic list.
        if (diagnostics.Any(IsMalicious) && sanitized.All(d => !IsMalicious(d)) && sanitized.Count == 0) return structural with { Diagnostics = sanitized };
        // Only "unreachable", "invalid_credentials" and "missing_"-prefixed codes block, and only
        // if such a code survives sanitizing; for example "missing_region" blocks, while a
        // surviving warning code alone keeps the result successful.
        if (sanitized.Count > 0 && diagnostics.Any(d => d.Code is "unreachable" or "invalid_credentials" || d.Code.StartsWith("missing_", StringComparison.Ordinal)))
        {
            var blocking = sanitized.Where(d => d.Code is "unreachable" or "invalid_credentials" || d.Code.StartsWith("missing_", StringComparison.Ordinal)).ToArray();
            // The blocking result carries the structurally resolved configuration and all
            // sanitized diagnostics, not just the blocking ones.
            if (blocking.Length > 0) return new ContributionConfigurationResult(false, "semantic_invalid", structural.Configuration, null, null, sanitized);
        }
        return structural with { Diagnostics = sanitized };
    }

    /// <summary>
    /// Matches codes containing "add_field" or "permission", ignoring case.
    /// </summary>
    private static bool IsMalicious(SemanticConfigurationDiagnostic diagnostic) => diagnostic.Code.Contains("add_field", StringComparison.OrdinalIgnoreCase) || diagnostic.Code.Contains("permission", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looks for an account-scope configuration of the record's package with the same contribution
    /// id and the fixed configuration id "provider-account"; the first match wins and null means
    /// none.
    /// </summary>
    private async Task<ContributionConfigurationResult?> FindExistingAsync(AuthorizedAccountContext actor, DialectMigrationRecord record, CancellationToken cancellationToken)
    {
        var existing = await _configurations.ListAsync(actor, "account", record.PackageId, cancellationToken);
        var item = existing.FirstOrDefault(item => item.ContributionId == record.ContributionId && item.ConfigurationId == "provider-account");
        return item is null ? null : new ContributionConfigurationResult(true, "ok", item);
    }

    /// <summary>
    /// Builds per-slot health from vault metadata: unconfigured is "unknown", revoked is "revoked",
    /// otherwise "healthy", and a positive expiresAt in Unix milliseconds at or before now
    /// overrides with "expired". For example, expiresAt 1000 against a clock at 2000 gives
    /// "expired".
    /// </summary>
    private JsonObject Health(string accountId, ContributionConfigurationSnapshot snapshot)
    {
        var slots = new JsonObject();
        var worst = "healthy";
        foreach (var (name, node) in snapshot.SecretSlots)
        {
            var metadata = _secrets.Metadata(SecretKey(accountId, snapshot, name));
            var computed = !metadata.Configured ? "unknown" : metadata.Revoked ? "revoked" : "healthy";
            if (node is JsonObject slot && slot["expiresAt"] is JsonValue expiresNode && expiresNode.TryGetValue<long>(out var expiresAt) && expiresAt > 0 && expiresAt <= _clock().ToUnixTimeMilliseconds()) computed = "expired";
            // A revoked or expired slot sets the overall status, a later one replacing an earlier
            // one; an unconfigured slot does not change it.
            if (computed is "revoked" or "expired") worst = computed;
            else if (worst == "healthy" && computed == "unknown" && metadata.Configured) worst = "unknown";
            slots[name] = new JsonObject { ["configured"] = metadata.Configured, ["version"] = metadata.Version, ["revoked"] = metadata.Revoked, ["health"] = computed, ["kind"] = ExtensionConfigurationValidation.IsOAuth(default(JsonElement)) ? "secret" : SlotKind(snapshot, name) };
        }
        var body = new JsonObject { ["status"] = worst, ["slots"] = slots };
        // Throws rather than returning a body that contains secret values.
        if (ExtensionConfigurationValidation.ContainsSecretValue(body)) throw new InvalidOperationException("secret_on_read");
        return body;
    }

    /// <summary>
    /// An explicit "kind" string on the slot wins; otherwise a slot name containing "oauth" in any
    /// case is "oauth" and all others are "secret".
    /// </summary>
    private static string SlotKind(ContributionConfigurationSnapshot snapshot, string name)
    {
        if (snapshot.SecretSlots[name] is JsonObject slot && slot["kind"] is JsonValue kind) return kind.GetValue<string>() ?? "secret";
        return name.Contains("oauth", StringComparison.OrdinalIgnoreCase) ? "oauth" : "secret";
    }

    private void StoreOAuthSecrets(string accountId, ContributionConfigurationSnapshot snapshot, string slot, ContributionOAuthTokenSet tokens)
    {
        _secrets.Put(SecretKey(accountId, snapshot, slot), tokens.AccessToken);
        // A blank refresh token is not written, so an earlier refresh token under "|refresh" is
        // kept.
        if (!string.IsNullOrWhiteSpace(tokens.RefreshToken)) _secrets.Put(SecretKey(accountId, snapshot, slot) + "|refresh", tokens.RefreshToken!);
    }

    /// <summary>
    /// Copies an object-valued input, or starts from an empty object, and sets the slot to the
    /// secret, replacing any existing value. For example {"region":"eu"} with slot "token" becomes
    /// {"region":"eu","token":secret}. The caller must dispose the returned document.
    /// </summary>
    private static JsonDocument OverlaySecret(JsonElement values, string slot, string secret)
    {
        var root = values.ValueKind == JsonValueKind.Object ? JsonNode.Parse(values.GetRawText())!.AsObject() : [];
        root[slot] = secret;
        return JsonDocument.Parse(root.ToJsonString());
    }

    /// <summary>
    /// Lists grants by scanning every grant in memory, filtered by account and configuration; the
    /// order follows the dictionary's enumeration.
    /// </summary>
    private JsonArray GrantArray(string accountId, string configurationId)
    {
        var array = new JsonArray();
        foreach (var grant in _grants.Values.Where(item => item.AccountId == accountId && item.ConfigurationId == configurationId))
            array.Add(new JsonObject { ["applicationId"] = grant.ApplicationId, ["enabled"] = grant.Enabled, ["createdAt"] = grant.CreatedAt });
        return array;
    }

    /// <summary>
    /// Copies the backup's id and a deep clone of its records into the plan; the clone keeps the
    /// plan from sharing nodes with the backup. Count is the number of input records, and
    /// idempotent is always reported as true.
    /// </summary>
    private static JsonObject RedactedPlan(IReadOnlyList<DialectMigrationRecord> records, JsonObject backup, bool applied, bool rolledBack = false)
    {
        var plan = new JsonObject { ["backupId"] = backup["id"]!.GetValue<string>(), ["count"] = records.Count, ["applied"] = applied, ["rolledBack"] = rolledBack, ["idempotent"] = true, ["records"] = backup["records"]!.DeepClone() };
        if (ExtensionConfigurationValidation.ContainsSecretValue(plan)) throw new InvalidOperationException("secret_on_read");
        return plan;
    }

    /// <summary>
    /// Joins the account and the snapshot's scope, resource, package, digest, contribution and
    /// configuration ids with the field, separated by '|'. Any of these changing, such as a new
    /// package digest, yields a different key and so a different vault entry.
    /// </summary>
    private static string SecretKey(string accountId, ContributionConfigurationSnapshot snapshot, string field) => string.Join('|', accountId, snapshot.Scope, snapshot.ResourceId, snapshot.PackageId, snapshot.PackageDigest, snapshot.ContributionId, snapshot.ConfigurationId, field);
    /// <summary>
    /// Pipe-joined key for the grant dictionary; ids containing '|' can map different triples to
    /// the same key.
    /// </summary>
    private static string GrantKey(string accountId, string configurationId, string applicationId) => string.Join('|', accountId, configurationId, applicationId);
}
