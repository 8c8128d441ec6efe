/*
 * Keeps per-account provider credentials inside the persisted snapshot: it links an account's
 * memory setting to a Mem0 API key, creates or imports integration accounts, and reads them back
 * as LLM, storage or Mem0 credential profiles. Every method that touches the snapshot holds
 * `_gate`, calls `Load`, and (when it mutates) calls `Save` and then `NotifyEntityChanged` before
 * leaving the lock. Incoming token payloads are rewritten by `NormalizeProviderTokenPayload` into
 * a `ProviderSecretPayload` JSON that records a provider id, extension id and secret scope next to
 * the protected values. When a payload is read back, those identity fields are checked against the
 * resolved LLM provider before any secret values are returned.
 */
using System.Data;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.ServiceCatalog;
using Microsoft.Extensions.DependencyInjection;
using Dramenex.Extensions.Abstractions.Filesystem;
using Dramenex.Extensions.Abstractions.Git;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    /// <summary>
    /// Reports the stored memory provider and whether a usable Mem0 key exists. The linked
    /// integration row counts only if its account, its id (from `Mem0IntegrationAccountId`) and its
    /// provider "mem0" all match. The key can be reported present even while the provider is
    /// "local".
    /// </summary>
    internal MemoryProviderSettings GetMemoryProviderSettings(string accountId)
    {
        lock (_gate)
        {
            var snapshot = Load();
            // An account with no defaults row reads as an empty row, so it reports "local" with no
            // key; nothing is written back.
            var defaults = snapshot.AccountDefaults.GetValueOrDefault(accountId) ?? new();
            var row = string.IsNullOrWhiteSpace(defaults.Mem0IntegrationAccountId)
                ? null
                : snapshot.IntegrationAccounts.FirstOrDefault(row =>
                    string.Equals(row.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(row.Id, defaults.Mem0IntegrationAccountId, StringComparison.Ordinal) &&
                    string.Equals(row.Provider, "mem0", StringComparison.Ordinal));
            // The key flag is true only when the row exists, its payload decodes, and it holds an
            // "apiKey" entry.
            return new MemoryProviderSettings(
                NormalizeStoredMemoryProvider(defaults.MemoryProvider),
                row is not null && (ReadProviderSecretValues(row.TokenPayload)?.ContainsKey("apiKey") ?? false));
        }
    }

    /// <summary>
    /// Steps run in a fixed order: validate the provider, optionally clear the old key, store any
    /// new key, require a key for "mem0", then save. Because the key is applied before the check,
    /// one call can switch to "mem0" and supply its key together.
    /// </summary>
    internal MemoryProviderSettings UpdateMemoryProviderSettings(
        string accountId,
        string provider,
        string? apiKey,
        bool clearApiKey)
    {
        // Exact, case-sensitive match: "Mem0" or "" throws before the lock is taken.
        if (provider is not "local" and not "mem0")
            throw new ArgumentException("Memory provider must be local or mem0.", nameof(provider));
        lock (_gate)
        {
            var snapshot = Load();
            // A missing defaults row is inserted into the dictionary first, so later assignments
            // to `defaults` land in the saved snapshot.
            if (!snapshot.AccountDefaults.TryGetValue(accountId, out var defaults))
                snapshot.AccountDefaults[accountId] = defaults = new CellAccountDefaultsRow();
            var row = string.IsNullOrWhiteSpace(defaults.Mem0IntegrationAccountId)
                ? null
                : snapshot.IntegrationAccounts.FirstOrDefault(row =>
                    string.Equals(row.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(row.Id, defaults.Mem0IntegrationAccountId, StringComparison.Ordinal) &&
                    string.Equals(row.Provider, "mem0", StringComparison.Ordinal));
            // Clearing deletes the whole integration row and unlinks it, rather than only blanking
            // the key. A clear without a new key while asking for "mem0" then fails the check
            // further down.
            if (clearApiKey && row is not null)
            {
                snapshot.IntegrationAccounts.Remove(row);
                row = null;
                defaults.Mem0IntegrationAccountId = null;
            }
            // Blank or whitespace keys count as "no new key"; others are trimmed, so "  k1 " is
            // stored as "k1".
            var normalizedApiKey = string.IsNullOrWhiteSpace(apiKey) ? (string?)null : apiKey.Trim();
            if (normalizedApiKey is not null)
            {
                // Fixed identity written into the payload. It is not checked against any provider
                // registry here.
                const string id = "mem0";
                const string extensionId = "builtin:memory";
                const string scope = "account";
                var protectedValues = ProtectProviderSecretValues(new Dictionary<string, string>(StringComparer.Ordinal) { ["apiKey"] = normalizedApiKey });
                var tokenPayload = JsonSerializer.Serialize(new ProviderSecretPayload(id, extensionId, scope, null, protectedValues), JsonOptions);
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // An existing linked row is updated in place so its id stays stable. Otherwise a
                // fresh "intg" id is created and linked from the defaults.
                if (row is null)
                {
                    row = new CellIntegrationAccountRow
                    {
                        Id = NewId("intg"),
                        AccountId = accountId,
                        Provider = "mem0",
                        Label = "Mem0 Platform",
                        AccountHandle = "memory",
                        TokenPayload = tokenPayload,
                        HealthStatus = "unknown",
                        CreatedAt = now,
                        UpdatedAt = now,
                    };
                    snapshot.IntegrationAccounts.Add(row);
                    defaults.Mem0IntegrationAccountId = row.Id;
                }
                else
                {
                    // A replaced key has not been verified yet, so health returns to "unknown" and
                    // the old detail is dropped.
                    row.TokenPayload = tokenPayload;
                    row.HealthStatus = "unknown";
                    row.HealthDetail = null;
                    row.UpdatedAt = now;
                }
            }
            // Example: provider "mem0", no apiKey, no linked row → throws. Provider "local" in the
            // same state succeeds and keeps any stored key.
            if (provider is "mem0" && row is null)
                throw new InvalidOperationException("A Mem0 Platform API key is required.");
            defaults.MemoryProvider = provider;
            Save(snapshot);
            NotifyEntityChanged(accountId, "memory-settings", null);
            return new MemoryProviderSettings(provider, row is not null);
        }
    }

    /// <summary>
    /// Returns a key only when the account's provider is "mem0" and a linked row exists whose
    /// payload holds a non-blank "apiKey". In every other case it returns null.
    /// </summary>
    internal Mem0CredentialProfile? GetMem0Credential(string accountId)
    {
        lock (_gate)
        {
            var snapshot = Load();
            if (!snapshot.AccountDefaults.TryGetValue(accountId, out var defaults) ||
                !string.Equals(defaults.MemoryProvider, "mem0", StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(defaults.Mem0IntegrationAccountId))
                return null;
            var row = snapshot.IntegrationAccounts.FirstOrDefault(row =>
                string.Equals(row.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(row.Id, defaults.Mem0IntegrationAccountId, StringComparison.Ordinal) &&
                string.Equals(row.Provider, "mem0", StringComparison.Ordinal));
            var values = row is null ? null : ReadProviderSecretValues(row.TokenPayload);
            return values is not null && values.TryGetValue("apiKey", out var apiKey) && !string.IsNullOrWhiteSpace(apiKey)
                ? new Mem0CredentialProfile(apiKey)
                : null;
        }
    }

    /// <summary>
    /// Anything other than exact "mem0" maps to "local", including null, "" and "MEM0".
    /// </summary>
    private static string NormalizeStoredMemoryProvider(string? provider) =>
        string.Equals(provider, "mem0", StringComparison.Ordinal)
            ? "mem0"
            : "local";

    /// <summary>
    /// Order: validate the reserved id, resolve the provider, validate models and auth method,
    /// normalize the payload, then either refresh the MCP "default" account or insert a new row.
    /// Any throw happens before `Save`.
    /// </summary>
    internal CreatedIntegrationAccount CreateIntegrationAccountWithId(
        string accountId,
        CreateIntegrationAccountInput input,
        string? reservedId = null)
    {
        lock (_gate)
        {
            var snap = Load();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A caller-chosen id must start with "intg_", be at most 200 characters and be unused
            // in the snapshot. For example, "intg_a1" is accepted once, while "a1" throws
            // "integration_identity_invalid".
            if (reservedId is not null &&
                (!reservedId.StartsWith("intg_", StringComparison.Ordinal) ||
                 reservedId.Length > 200 || snap.IntegrationAccounts.Any(row => row.Id == reservedId)))
                throw new InvalidOperationException("integration_identity_invalid");
            var id = reservedId ?? NewId("intg");
            var provider = input.Provider.Trim();
            var llmContribution = _llmProviders.FindProvider(provider);
            var gitAdapter = _gitProviders.FindProvider(provider);
            // When an LLM contribution matches, the stored provider becomes that contribution's
            // `Id` instead of the trimmed input.
            if (llmContribution is not null)
                provider = llmContribution.Id;
            // Validate declared models before resolving a secret or inserting/updating the account.
            var models = input.Models is not null
                ? (llmContribution is null
                    ? throw new ArgumentException("integration_models_require_llm_provider", nameof(input.Models))
                    : ValidateAccountModels(llmContribution, id, input.Models))
                : Array.Empty<string>() as IReadOnlyList<string>;
            // A non-blank auth method must pass `IsLocalIdentifier` and be declared by the matched
            // LLM contribution or git adapter. The `!= true` comparisons treat a missing provider
            // as "not declared", so with neither registry matching, any auth method throws.
            var authMethodId = string.IsNullOrWhiteSpace(input.AuthMethodId) ? null : input.AuthMethodId.Trim();
            if (authMethodId is not null && (!LlmProviderContributionContract.IsLocalIdentifier(authMethodId) ||
                    (llmContribution?.AuthMethods.Any(method => string.Equals(method.Id, authMethodId, StringComparison.Ordinal)) != true &&
                     gitAdapter?.Descriptor.AuthMethods.Any(method => string.Equals(method.Id, authMethodId, StringComparison.Ordinal)) != true)))
                throw new ArgumentException("auth_method_not_declared", nameof(input.AuthMethodId));
            // Only an exact "default" handle triggers the MCP refresh path below; a padded "
            // default " matches too because of the trim.
            var accountHandle = string.IsNullOrWhiteSpace(input.AccountHandle) ? null : input.AccountHandle.Trim();
            // Normalization happens before the branch below, so both the refresh and insert paths
            // store the protected payload, and a malformed payload throws before anything is
            // changed.
            var tokenPayload = NormalizeProviderTokenPayload(provider, input.TokenPayload);
            // Sign-in returns the existing default account.
            if (IsMcpCredentialProvider(provider) &&
                string.Equals(accountHandle, "default", StringComparison.Ordinal))
            {
                // Provider matching ignores case here, but account and handle must match exactly.
                var existing = snap.IntegrationAccounts
                    .FirstOrDefault(account =>
                        string.Equals(account.AccountId, accountId, StringComparison.Ordinal) &&
                        string.Equals(account.Provider, provider, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(account.AccountHandle, accountHandle, StringComparison.Ordinal));
                if (existing is not null)
                {
                    // On refresh, a blank label keeps the old one, a null auth method keeps the
                    // old one, and a null `Scopes` becomes an empty list. Blank site, transport
                    // and machine values are cleared. The reserved or generated id is discarded
                    // and the existing id is returned.
                    existing.Label = string.IsNullOrWhiteSpace(input.Label) ? existing.Label : input.Label!.Trim();
                    existing.SiteOrOrg = string.IsNullOrWhiteSpace(input.SiteOrOrg) ? null : input.SiteOrOrg!.Trim();
                    existing.Scopes = input.Scopes?.ToList() ?? [];
                    // Omit means leave unchanged; an explicit empty/one-item array is provider truth.
                    if (input.Models is not null) existing.Models = models.ToList();
                    // The observed-scopes flag and token expiry are always overwritten, even with
                    // null.
                    existing.ScopesProviderObserved = input.ScopesProviderObserved;
                    existing.AuthMethodId = authMethodId ?? existing.AuthMethodId;
                    existing.TokenPayload = tokenPayload;
                    existing.TokenExpiresAt = input.TokenExpiresAt;
                    existing.Transport = string.IsNullOrWhiteSpace(input.Transport) ? null : input.Transport!.Trim();
                    existing.MachineId = string.IsNullOrWhiteSpace(input.MachineId) ? null : input.MachineId!.Trim();
                    // A successful sign-in is taken as proof of health, so any previous failure
                    // detail is cleared.
                    existing.HealthStatus = "healthy";
                    existing.HealthDetail = null;
                    existing.UpdatedAt = now;
                    Save(snap);
                    NotifyEntityChanged(accountId, "integration", existing.Id);
                    return new CreatedIntegrationAccount(existing.Id, ToIntegrationAccountDto(existing));
                }
            }
            // Omitted models were turned into an empty array above, so `Models` is always a list.
            var row = new CellIntegrationAccountRow
            {
                Id = id,
                AccountId = accountId,
                Provider = provider,
                AuthMethodId = authMethodId,
                Label = string.IsNullOrWhiteSpace(input.Label) ? null : input.Label!.Trim(),
                SiteOrOrg = string.IsNullOrWhiteSpace(input.SiteOrOrg) ? null : input.SiteOrOrg!.Trim(),
                AccountHandle = accountHandle,
                Scopes = input.Scopes?.ToList() ?? [],
                Models = models.ToList(),
                ScopesProviderObserved = input.ScopesProviderObserved,
                TokenPayload = tokenPayload,
                TokenExpiresAt = input.TokenExpiresAt,
                Transport = string.IsNullOrWhiteSpace(input.Transport) ? null : input.Transport!.Trim(),
                MachineId = string.IsNullOrWhiteSpace(input.MachineId) ? null : input.MachineId!.Trim(),
                HealthStatus = "healthy",
                CreatedAt = now,
                UpdatedAt = now
            };
            snap.IntegrationAccounts.Add(row);
            Save(snap);
            NotifyEntityChanged(accountId, "integration", row.Id);
            return new CreatedIntegrationAccount(row.Id, ToIntegrationAccountDto(row));
        }
    }

    /// <summary>
    /// Lookup precedence is git, then LLM, then storage, then MCP, then generic. An id known to
    /// several registries therefore takes the first matching branch. Every branch except a null
    /// generic payload stores values through `ProtectProviderSecretValues`.
    /// </summary>
    private string? NormalizeProviderTokenPayload(string providerId, string? tokenPayload)
    {
        if (_gitProviders.FindProvider(providerId) is { } gitAdapter)
        {
            // Git payloads are re-tagged with the adapter descriptor's id and extension, and the
            // scope from `GitSecretScope`.
            var gitValues = ReadProviderSecretValues(tokenPayload) ?? throw new InvalidOperationException("Git provider credentials must be a JSON object.");
            return JsonSerializer.Serialize(new ProviderSecretPayload(
                gitAdapter.Descriptor.Id,
                gitAdapter.Descriptor.ExtensionId,
                GitSecretScope(gitAdapter),
                null,
                ProtectProviderSecretValues(gitValues)), JsonOptions);
        }
        if (_llmProviders.FindProvider(providerId) is { } llm)
        {
            // LLM values are checked against the contribution's declared fields by
            // `ValidateProviderSecretValues` before they are protected.
            var llmValues = ReadProviderSecretValues(llm, tokenPayload) ?? throw new InvalidOperationException("LLM provider credentials must be a JSON object keyed by declared credential field id.");
            ValidateProviderSecretValues(llm, llmValues);
            // The last argument is false for providers that need on-device execution, and null
            // otherwise.
            return JsonSerializer.Serialize(new ProviderSecretPayload(
                llm.Id,
                llm.ExtensionId,
                llm.SecretScope,
                null,
                ProtectProviderSecretValues(llmValues),
                RequiresOnDeviceExecution(llm) ? false : null), JsonOptions);
        }
        if (_storageProviders.FindProvider(providerId) is not { } storage)
        {
            // A generic integration with a null payload stays null; a non-null one must decode to
            // an object.
            if (!IsMcpCredentialProvider(providerId))
                return tokenPayload is null ? null : JsonSerializer.Serialize(new ProviderSecretPayload(
                    providerId,
                    "builtin:integration",
                    "integration",
                    null,
                    ProtectProviderSecretValues(ReadProviderSecretValues(tokenPayload) ?? throw new InvalidOperationException("Integration credentials must be a JSON object."))), JsonOptions);
            var mcpValues = ReadProviderSecretValues(tokenPayload) ?? throw new InvalidOperationException("MCP credentials must be a JSON object.");
            // Both MCP providers need a non-blank "token" entry.
            if (!mcpValues.TryGetValue("token", out var mcpToken) || string.IsNullOrWhiteSpace(mcpToken))
                throw new InvalidOperationException("MCP credentials require a token.");
            // GitLab MCP also needs an absolute "mcpUrl" that passes `IsSecureProviderEndpoint`.
            // An http URL to a non-loopback host fails, and so does an https URL with a query
            // string.
            if (string.Equals(providerId, "mcp-gitlab", StringComparison.OrdinalIgnoreCase))
            {
                if (!mcpValues.TryGetValue("mcpUrl", out var mcpUrl) ||
                    !Uri.TryCreate(mcpUrl, UriKind.Absolute, out var mcpEndpoint) ||
                    !IsSecureProviderEndpoint(mcpEndpoint))
                    throw new InvalidOperationException(
                        "GitLab MCP credentials require HTTPS (HTTP is allowed only for loopback development).");
            }
            return JsonSerializer.Serialize(new ProviderSecretPayload(
                providerId,
                "builtin:mcp",
                "mcp",
                null,
                ProtectProviderSecretValues(mcpValues)), JsonOptions);
        }
        // Storage values are read and validated against the storage contribution's declared
        // fields.
        var values = ReadProviderSecretValues(storage, tokenPayload) ?? throw new InvalidOperationException("Storage provider credentials must be a JSON object keyed by declared credential field id.");
        ValidateProviderSecretValues(storage, values);
        return JsonSerializer.Serialize(new ProviderSecretPayload(
            storage.Id,
            storage.ExtensionId,
            storage.SecretScope,
            null,
            ProtectProviderSecretValues(values)), JsonOptions);
    }

    /// <summary>
    /// Identity is required here: a payload whose stored provider, extension or scope does not
    /// match the resolved provider yields null instead of a profile.
    /// </summary>
    private LlmCredentialProfile? ToLlmCredentialProfile(CellIntegrationAccountRow row)
    {
        var provider = ResolvePersistedLlmProvider(row);
        if (provider is null)
            return null;
        var values = ReadProviderSecretValues(provider, row.TokenPayload, requireStoredIdentity: true);
        return values is null ? null : new LlmCredentialProfile(
            row.Id,
            provider.Id,
            provider.Label,
            row.Label,
            row.SiteOrOrg,
            provider.ImplementationId,
            provider.SecretScope,
            values,
            provider.ModelRouting,
            provider.ModelDiscovery,
            ResolveAccountModels(provider, row),
            provider.ModelCatalog,
            row.MachineId,
            row.AuthMethodId,
            row.Scopes.ToArray(),
            row.ScopesProviderObserved);
    }

    /// <summary>
    /// The row is stored as given, and its payload is not normalized or protected. Any row with the
    /// same id is removed first, whatever account it belongs to, so re-importing replaces it. The
    /// passed object itself is modified and added.
    /// </summary>
    internal void ImportLegacyIntegrationAccount(
        CellIntegrationAccountRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentException.ThrowIfNullOrWhiteSpace(row.Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(row.AccountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(row.Provider);
        lock (_gate)
        {
            var snap = Load();
            snap.IntegrationAccounts.RemoveAll(existing => string.Equals(
                existing.Id,
                row.Id,
                StringComparison.Ordinal));
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A zero `CreatedAt` counts as unset and becomes now; `UpdatedAt` is always reset.
            row.CreatedAt = row.CreatedAt == 0 ? now : row.CreatedAt;
            row.UpdatedAt = now;
            snap.IntegrationAccounts.Add(row);
            Save(snap);
            NotifyEntityChanged(row.AccountId, "integration", row.Id);
        }
    }

    /// <summary>
    /// A registry hit on the row's provider wins. Otherwise the payload must carry a complete
    /// identity whose provider id equals the row's provider (ignoring case). That identity is then
    /// used to find a legacy built-in provider, which is also checked by
    /// `StoredProviderSecretIdentityMatches`.
    /// </summary>
    private LlmProviderContribution? ResolvePersistedLlmProvider(CellIntegrationAccountRow row)
    {
        if (_llmProviders.FindProvider(row.Provider) is { } provider)
            return provider;
        if (!TryReadProviderSecretIdentity(row.TokenPayload, out var storedProvider, out var storedExtensionId, out var storedScope, out var hasIdentity) ||
            !hasIdentity || !string.Equals(storedProvider, row.Provider, StringComparison.OrdinalIgnoreCase))
            return null;
        return _llmProviders.FindLegacyBuiltinProvider(row.Provider, storedExtensionId, storedScope) is { } legacy &&
            StoredProviderSecretIdentityMatches(legacy, row.TokenPayload)
                ? legacy
                : null;
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 payload text, always 64 characters; a null payload gives
    /// null.
    /// </summary>
    private static string? ProviderCredentialFingerprint(string? tokenPayload) =>
        tokenPayload is null
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(tokenPayload))).ToLowerInvariant();

    /// <summary>
    /// Only these two ids, compared ignoring case, take the MCP paths.
    /// </summary>
    private static bool IsMcpCredentialProvider(string provider) =>
        string.Equals(provider, "mcp-github", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(provider, "mcp-gitlab", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// https to any host, or http only to a loopback host. In both cases the URL must carry no user
    /// info, query or fragment.
    /// </summary>
    private static bool IsSecureProviderEndpoint(Uri endpoint) =>
        (string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            (string.Equals(endpoint.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                endpoint.IsLoopback)) &&
        string.IsNullOrEmpty(endpoint.UserInfo) &&
        string.IsNullOrEmpty(endpoint.Query) &&
        string.IsNullOrEmpty(endpoint.Fragment);

    /// <summary>
    /// The default model is the configured auto model when the account's models contain it
    /// (ignoring case), returned in the list's own casing. Otherwise it is the first model not
    /// named "auto". Example: models ["auto","m1","M2"] with configured "m2" → "M2"; with nothing
    /// configured → "m1"; with only ["auto"] → null.
    /// </summary>
    private LlmProviderRouteProfile? BuildProviderRouteProfile(CellIntegrationAccountRow row)
    {
        var provider = ResolvePersistedLlmProvider(row);
        if (provider is null)
        {
            return null;
        }
        var models = ResolveAccountModels(provider, row);
        var configuredDefault = GetAutoModelForIntegration(row.AccountId, row.Id);
        var defaultModel = !string.IsNullOrWhiteSpace(configuredDefault) &&
                           models.Contains(configuredDefault!, StringComparer.OrdinalIgnoreCase)
            ? models.First(model => string.Equals(model, configuredDefault, StringComparison.OrdinalIgnoreCase))
            : models.FirstOrDefault(model => !string.Equals(model, "auto", StringComparison.OrdinalIgnoreCase));
        // The next-to-last argument is the negation of on-device execution. The last one marks
        // whether the row declared its own models.
        return new LlmProviderRouteProfile(
            row.Id,
            provider.Id,
            provider.Label,
            provider.ModelRouting.Families,
            provider.ModelRouting.Patterns,
            provider.ModelRouting.ServesAllFamilies,
            models,
            defaultModel,
            provider.ModelCatalog,
            !RequiresOnDeviceExecution(provider),
            row.Models.Count > 0);
    }

    /// <summary>
    /// Storage profiles skip the stored-identity check; any payload that decodes is accepted.
    /// </summary>
    private StorageCredentialProfile? ToStorageCredentialProfile(CellIntegrationAccountRow row)
    {
        var provider = _storageProviders.FindProvider(row.Provider);
        if (provider is null)
        {
            return null;
        }
        var values = ReadProviderSecretValues(provider, row.TokenPayload);
        return values is null ? null : new StorageCredentialProfile(
            row.Id,
            row.Provider,
            row.Label,
            row.SiteOrOrg,
            provider.ImplementationId,
            provider.SecretScope,
            values,
            provider.Capabilities);
    }

    /// <summary>
    /// The identity check runs only when requested; otherwise this is a plain read.
    /// </summary>
    private IReadOnlyDictionary<string, string>? ReadProviderSecretValues(
        LlmProviderContribution provider,
        string? tokenPayload,
        bool requireStoredIdentity = false)
    {
        if (requireStoredIdentity && !StoredProviderSecretIdentityMatches(provider, tokenPayload))
            return null;
        return ReadProviderSecretValues(tokenPayload);
    }

    /// <summary>
    /// An unreadable or partial identity fails. A payload with no identity fields passes unless the
    /// provider is a built-in alias under "builtin.llm". An exact, ordinal match on all three
    /// fields passes. Otherwise, a "builtin.llm" provider passes if the legacy lookup maps the
    /// stored identity to its own id.
    /// </summary>
    private bool StoredProviderSecretIdentityMatches(LlmProviderContribution provider, string? tokenPayload)
    {
        if (!TryReadProviderSecretIdentity(tokenPayload, out var storedProvider, out var storedExtensionId, out var storedScope, out var hasIdentity))
            return false;
        if (!hasIdentity)
            return !IsBuiltInProviderAlias(provider.Id) || !string.Equals(provider.ExtensionId, "builtin.llm", StringComparison.OrdinalIgnoreCase);
        if (string.Equals(storedProvider, provider.Id, StringComparison.Ordinal) &&
            string.Equals(storedExtensionId, provider.ExtensionId, StringComparison.Ordinal) &&
            string.Equals(storedScope, provider.SecretScope, StringComparison.Ordinal))
            return true;
        var legacyBuiltin = _llmProviders.FindLegacyBuiltinProvider(storedProvider, storedExtensionId, storedScope);
        return string.Equals(provider.ExtensionId, "builtin.llm", StringComparison.Ordinal) &&
               legacyBuiltin is not null &&
               string.Equals(legacyBuiltin.Id, provider.Id, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns false for blank or non-JSON text, a non-object root, a repeated identity key (names
    /// compared ignoring case, so "providerId" plus "ProviderId" fails), or a non-string identity
    /// value. It returns true with `hasIdentity` false when no identity key appears. On an early
    /// false, out values read so far may already be set.
    /// </summary>
    private static bool TryReadProviderSecretIdentity(
        string? tokenPayload,
        out string providerId,
        out string extensionId,
        out string secretScope,
        out bool hasIdentity)
    {
        providerId = string.Empty;
        extensionId = string.Empty;
        secretScope = string.Empty;
        hasIdentity = false;
        if (string.IsNullOrWhiteSpace(tokenPayload))
            return false;
        try
        {
            using var document = JsonDocument.Parse(tokenPayload);
            if (document.RootElement.ValueKind is not JsonValueKind.Object)
                return false;
            var sawProvider = false;
            var sawExtension = false;
            var sawScope = false;
            var providerValid = false;
            var extensionValid = false;
            var scopeValid = false;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, "providerId", StringComparison.OrdinalIgnoreCase))
                {
                    hasIdentity = true;
                    if (sawProvider || property.Value.ValueKind is not JsonValueKind.String)
                        return false;
                    sawProvider = true;
                    providerId = property.Value.GetString() ?? string.Empty;
                    providerValid = providerId.Length != 0;
                }
                else if (string.Equals(property.Name, "extensionId", StringComparison.OrdinalIgnoreCase))
                {
                    hasIdentity = true;
                    if (sawExtension || property.Value.ValueKind is not JsonValueKind.String)
                        return false;
                    sawExtension = true;
                    extensionId = property.Value.GetString() ?? string.Empty;
                    extensionValid = extensionId.Length != 0;
                }
                else if (string.Equals(property.Name, "secretScope", StringComparison.OrdinalIgnoreCase))
                {
                    hasIdentity = true;
                    if (sawScope || property.Value.ValueKind is not JsonValueKind.String)
                        return false;
                    sawScope = true;
                    secretScope = property.Value.GetString() ?? string.Empty;
                    scopeValid = secretScope.Length != 0;
                }
            }
            // `&&` binds tighter than `||`. Example: {"providerId":"p"} alone sets `hasIdentity`,
            // but the extension and scope are invalid, so the result is false.
            return !hasIdentity || providerValid && extensionValid && scopeValid;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
