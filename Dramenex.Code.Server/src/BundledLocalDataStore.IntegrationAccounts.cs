/*
 * Answers questions about an owner account's stored integration accounts by loading the store
 * snapshot under the shared `_gate` lock and filtering rows by owning account id, non-blank token
 * payload, installed provider and, where a machine id is given, machine binding. Route queries
 * order the matching rows by the account's saved preference list first and by newest `UpdatedAt`
 * second. The model-matching helpers scan that ordered route list, so the first route that serves
 * a model wins. Served models are merged from user, discovered and advertised lists, and a stored
 * per-account model subselection is narrowed to that merged list.
 */
using Dramenex.Contracts;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.ServiceCatalog;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Code.Server;

    internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
    {
        /// <summary>
        /// Owner account ids compare case-sensitively, but provider ids are deduplicated
        /// case-insensitively, so rows for "Alpha" and "alpha" yield one id, the spelling of the
        /// first row met. Rows whose provider is not an installed storage provider are dropped even
        /// when they hold a token.
        /// </summary>
        public IReadOnlyList<string> ListConfiguredStorageProviderIds(string accountId)
        {
            lock (_gate)
            {
                return Load().IntegrationAccounts
                    .Where(a => string.Equals(a.AccountId, accountId, StringComparison.Ordinal))
                    .Where(a => !string.IsNullOrWhiteSpace(a.TokenPayload))
                    .Where(a => _storageProviders.IsInstalledProvider(a.Provider))
                    .Select(a => a.Provider)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        }

        /// <summary>
        /// Same filter chain as the storage listing, but checked against the installed LLM
        /// providers instead.
        /// </summary>
        public IReadOnlyList<string> ListConfiguredLlmProviderIds(string accountId)
        {
            lock (_gate)
            {
                return Load().IntegrationAccounts
                    .Where(a => string.Equals(a.AccountId, accountId, StringComparison.Ordinal))
                    .Where(a => !string.IsNullOrWhiteSpace(a.TokenPayload))
                    .Where(a => _llmProviders.IsInstalledProvider(a.Provider))
                    .Select(a => a.Provider)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        }

        /// <summary>
        /// Returns LLM routes ordered by the account's saved preference and then by recency. Rows
        /// survive only if they are available on the machine and yield a credential profile. A
        /// route builder that returns null also drops its row. No machine id means no machine
        /// filtering.
        /// </summary>
        public IReadOnlyList<LlmProviderRouteProfile> ListProviderRoutesByInstalledProvider(
            string accountId,
            string? machineId = null)
        {
            lock (_gate)
            {
                var current = Load();
                // With no saved defaults the preference list is empty, so every row gets rank
                // int.MaxValue and the order falls back to newest `UpdatedAt` first.
                var preferenceOrder = current.AccountDefaults.TryGetValue(accountId, out var defaults)
                    ? defaults.IntegrationAccountPreference
                    : new List<string>();
                // Maps each preferred integration id to its first position; duplicates keep the
                // earliest index, e.g. ["b","a","b"] gives b=0, a=1.
                var preferenceIndex = preferenceOrder
                    .Select((id, index) => new { id, index })
                    .GroupBy(entry => entry.id, StringComparer.Ordinal)
                    .ToDictionary(
                        group => group.Key,
                        group => group.First().index,
                        StringComparer.Ordinal);

                return current.IntegrationAccounts
                    .Where(a => string.Equals(a.AccountId, accountId, StringComparison.Ordinal))
                    .Where(a => IsAvailableOnMachine(a, machineId))
                    .Where(a => ToLlmCredentialProfile(a) is not null)
                    .OrderBy(a => preferenceIndex.TryGetValue(a.Id, out var index) ? index : int.MaxValue)
                    .ThenByDescending(a => a.UpdatedAt)
                    .Select(BuildProviderRouteProfile)
                    .Where(route => route is not null)
                    .Select(route => route!)
                    .ToArray();
            }
        }

        /// <summary>
        /// Unlike the route listing, this lookup applies no machine filter and no
        /// credential-profile check; it only requires a matching row with a non-blank token
        /// payload.
        /// </summary>
        public LlmProviderRouteProfile? GetProviderRouteForIntegration(
            string accountId,
            string integrationAccountId)
        {
            if (string.IsNullOrWhiteSpace(integrationAccountId))
            {
                return null;
            }

            lock (_gate)
            {
                var account = Load().IntegrationAccounts.FirstOrDefault(a =>
                    string.Equals(a.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(a.Id, integrationAccountId, StringComparison.Ordinal));
                if (account is null || string.IsNullOrWhiteSpace(account.TokenPayload))
                {
                    return null;
                }

                return BuildProviderRouteProfile(account);
            }
        }

        /// <summary>
        /// Blank ids fail fast without loading the store.
        /// </summary>
        public bool IntegrationAccountServesModel(
            string accountId,
            string integrationAccountId,
            string model,
            string? machineId = null)
        {
            if (string.IsNullOrWhiteSpace(integrationAccountId))
            {
                return false;
            }

            // Reuses the ordered, machine-filtered route list. That method takes the lock itself,
            // so an integration hidden from this machine never matches here.
            var route = ListProviderRoutesByInstalledProvider(accountId, machineId)
                .FirstOrDefault(candidate => string.Equals(
                    candidate.IntegrationAccountId,
                    integrationAccountId,
                    StringComparison.Ordinal));
            return route is not null && ProviderRouteServesModel(route, model);
        }

        public string? FindIntegrationAccountIdForModel(
            string accountId,
            string model,
            string? machineId = null)
        {
            // Because the route list is preference-ordered, the earliest route able to serve the
            // model is chosen, not necessarily the newest.
            return ListProviderRoutesByInstalledProvider(accountId, machineId)
                .FirstOrDefault(route => ProviderRouteServesModel(route, model))
                ?.IntegrationAccountId;
        }

        /// <summary>
        /// Returns a fresh copy of the stored preference list, so callers cannot change the stored
        /// list through the result.
        /// </summary>
        public IReadOnlyList<string> GetIntegrationAccountPreference(string accountId)
        {
            lock (_gate)
            {
                var current = Load();
                return current.AccountDefaults.TryGetValue(accountId, out var defaults)
                    ? defaults.IntegrationAccountPreference.ToList()
                    : Array.Empty<string>();
            }
        }

        /// <summary>
        /// Ignores the saved preference order and picks the most recently updated usable LLM row.
        /// It can therefore differ from the first route of the route listing.
        /// </summary>
        public string? FindAnyLlmIntegrationAccountId(string accountId, string? machineId = null)
        {
            lock (_gate)
            {
                var account = Load().IntegrationAccounts
                    .Where(a => string.Equals(a.AccountId, accountId, StringComparison.Ordinal))
                    .Where(a => IsAvailableOnMachine(a, machineId))
                    .Where(a => !string.IsNullOrWhiteSpace(a.TokenPayload))
                    .OrderByDescending(a => a.UpdatedAt)
                    .FirstOrDefault(a => ToLlmCredentialProfile(a) is not null);
                return account?.Id;
            }
        }

        /// <summary>
        /// Combines the row lookup with the machine, token and credential-profile checks used by
        /// the route listing. A true answer therefore means the id would pass all three of those
        /// checks.
        /// </summary>
        public bool IsUsableLlmIntegrationAccount(
            string accountId,
            string integrationAccountId,
            string? machineId = null)
        {
            if (string.IsNullOrWhiteSpace(integrationAccountId))
            {
                return false;
            }

            lock (_gate)
            {
                var account = Load().IntegrationAccounts.FirstOrDefault(a =>
                    string.Equals(a.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(a.Id, integrationAccountId, StringComparison.Ordinal));
                return account is not null &&
                    IsAvailableOnMachine(account, machineId) &&
                    !string.IsNullOrWhiteSpace(account.TokenPayload) &&
                    ToLlmCredentialProfile(account) is not null;
            }
        }

        /// <summary>
        /// On-device calls reach this host's local silos, so when the
        /// active account routes there the model turn must execute
        /// locally. Account scoping stays applied by the caller; this
        /// only widens WHERE the turn runs.
        /// </summary>
        public bool RequiresOnDeviceExecutionForIntegration(
            string accountId,
            string integrationAccountId)
        {
            // Blank ids and unknown rows both yield false, so unresolved integrations never force
            // on-device execution.
            if (string.IsNullOrWhiteSpace(integrationAccountId))
            {
                return false;
            }

            lock (_gate)
            {
                var account = Load().IntegrationAccounts.FirstOrDefault(a =>
                    string.Equals(a.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(a.Id, integrationAccountId, StringComparison.Ordinal));
                if (account is null)
                {
                    return false;
                }

                // When a persisted LLM provider resolves, its declared execution capabilities
                // decide the answer.
                var provider = ResolvePersistedLlmProvider(account);
                if (provider is null)
                {
                    // Legacy native account with no installed provider:
                    // routes only when automatic provider switching was
                    // explicitly turned off for it.
                    return ReadStoredAllowAutomaticProviderSwitching(account.TokenPayload) == false;
                }

                return RequiresOnDeviceExecution(provider);
            }
        }

        /// <summary>
        /// A provider with no execution block is treated as not needing on-device execution.
        /// Otherwise the capability string must match exactly, since the comparison is ordinal.
        /// </summary>
        private static bool RequiresOnDeviceExecution(LlmProviderContribution provider)
        {
            var execution = provider.Execution;
            if (execution is null)
            {
                return false;
            }

            return execution.RequiredCapabilities.Contains(
                "llm.execution.on-device",
                StringComparer.Ordinal);
        }

        /// <summary>
        /// Reads the "allowAutomaticProviderSwitching" policy straight
        /// from a legacy native credential payload without inventing a
        /// provider profile.
        /// </summary>
        private static bool? ReadStoredAllowAutomaticProviderSwitching(string? tokenPayload)
        {
            // Blank payloads return null without attempting a parse.
            if (string.IsNullOrWhiteSpace(tokenPayload))
            {
                return null;
            }

            try
            {
                using var json = JsonDocument.Parse(tokenPayload);
                if (json.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                // Property names match case-insensitively and the first match decides. A
                // non-boolean value such as a string "false" gives null rather than a guess.
                foreach (var property in json.RootElement.EnumerateObject())
                {
                    if (string.Equals(
                        property.Name,
                        "allowAutomaticProviderSwitching",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return property.Value.ValueKind switch
                        {
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            _ => null,
                        };
                    }
                }
            }
            catch (JsonException)
            {
            }

            return null;
        }

        /// <summary>
        /// Blank on either side means available, e.g. request "m1" with row "m2" is false, while a
        /// row with no machine id is true for any request.
        /// </summary>
        private static bool IsAvailableOnMachine(
            CellIntegrationAccountRow account,
            string? machineId)
        {
            return string.IsNullOrWhiteSpace(machineId) ||
                string.IsNullOrWhiteSpace(account.MachineId) ||
                string.Equals(account.MachineId, machineId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the stored provider string as-is: no token, install or machine check is made, so
        /// a row without credentials still reports its provider.
        /// </summary>
        public string? GetIntegrationProvider(string accountId, string integrationAccountId)
        {
            if (string.IsNullOrWhiteSpace(integrationAccountId))
            {
                return null;
            }

            lock (_gate)
            {
                return Load().IntegrationAccounts.FirstOrDefault(a =>
                    string.Equals(a.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(a.Id, integrationAccountId, StringComparison.Ordinal))?.Provider;
            }
        }

        public string? GetDefaultModelForIntegration(string accountId, string integrationAccountId)
        {
            if (string.IsNullOrWhiteSpace(integrationAccountId))
            {
                return null;
            }

            lock (_gate)
            {
                var account = Load().IntegrationAccounts.FirstOrDefault(a =>
                    string.Equals(a.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(a.Id, integrationAccountId, StringComparison.Ordinal));
                if (account is null)
                {
                    return null;
                }

                // No default model is offered when the row's provider cannot be resolved as an LLM
                // provider.
                var provider = ResolvePersistedLlmProvider(account);
                if (provider is null)
                {
                    return null;
                }

                // The first usable entry of the account's model list becomes the default, skipping
                // blanks and the "auto" placeholder in any letter case.
                var accountModels = ResolveAccountModels(provider, account);
                return accountModels.FirstOrDefault(model =>
                    !string.IsNullOrWhiteSpace(model) &&
                    !string.Equals(model, "auto", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Merges model ids in a fixed priority: user-added models, then models discovered for this
        /// integration, then the provider's advertised list. The merge also adds a host catalog for
        /// built-in providers when still empty.
        /// </summary>
        private IReadOnlyList<string> ResolveServedModels(
            LlmProviderContribution provider,
            string integrationAccountId)
        {
            // Ids are trimmed and deduplicated case-insensitively, keeping the first spelling,
            // e.g. "M1 " then "m1" yields only "M1".
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var models = new List<string>();

            void AddModels(IEnumerable<string> items)
            {
                foreach (var item in items)
                {
                    var trimmed = item.Trim();
                    if (trimmed.Length > 0 && seen.Add(trimmed))
                    {
                        models.Add(trimmed);
                    }
                }
            }

            AddModels(_llmProviders.ReadUserModels(provider.Id));
            var (discovered, discoveredAt) = _llmProviders.ReadDiscoveredModels(
                provider.ExtensionId,
                integrationAccountId);
            AddModels(discovered);
            // A snapshot counts only if the provider supports discovery and a positive timestamp
            // was recorded. Discovered ids read with timestamp 0 are still added, but then the
            // advertised list is merged in too.
            var hasDiscoveredSnapshot = provider.ModelDiscovery is not null && discoveredAt > 0;
            if (!hasDiscoveredSnapshot)
            {
                AddModels(provider.Models);
            }

            // The host catalog is a last resort: built-in origin, no discovery snapshot, and
            // nothing gathered from user or advertised models.
            if (!hasDiscoveredSnapshot &&
                BuiltInProviderPolicy.IsBuiltInSource(provider.Origin) &&
                models.Count == 0)
            {
                AddModels(HostModelCatalog.Resolve(_homeDir, provider.Id));
            }

            return models;
        }

        private IReadOnlyList<string> ResolveAccountModels(
            LlmProviderContribution provider,
            CellIntegrationAccountRow account)
        {
            var served = ResolveServedModels(provider, account.Id);
            // An empty stored selection means the account may use everything the provider
            // currently serves.
            if (account.Models.Count == 0)
            {
                return served;
            }

            // A persisted subselection must still identify models this
            // account can currently serve; stale or user-edited account rows
            // cannot create a servable model id that the provider does not
            // advertise.
            return account.Models
                .Select(selected => served.FirstOrDefault(model =>
                    string.Equals(model, selected, StringComparison.OrdinalIgnoreCase)))
                .Where(model => !string.IsNullOrWhiteSpace(model))
                .Select(model => model!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Accepts between one and eight requested ids and throws ArgumentException on the first
        /// bad entry. The returned list keeps request order but uses the served spelling of each
        /// id.
        /// </summary>
        private IReadOnlyList<string> ValidateAccountModels(
            LlmProviderContribution provider,
            string integrationAccountId,
            IReadOnlyList<string> requestedModels)
        {
            if (requestedModels.Count < 1 || requestedModels.Count > 8)
            {
                throw new ArgumentException("integration_models_invalid", nameof(requestedModels));
            }

            var served = ResolveServedModels(provider, integrationAccountId);
            var validated = new List<string>(requestedModels.Count);
            foreach (var requested in requestedModels)
            {
                var normalized = requested?.Trim();
                // Blank entries and the placeholders "auto" and "default" are rejected, so only
                // concrete model ids can be stored.
                if (string.IsNullOrWhiteSpace(normalized) ||
                    string.Equals(normalized, "auto", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "default", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("integration_models_invalid", nameof(requestedModels));
                }

                var servedModel = served.FirstOrDefault(model =>
                    string.Equals(model, normalized, StringComparison.OrdinalIgnoreCase));
                if (servedModel is null)
                {
                    throw new ArgumentException("integration_model_not_supported", nameof(requestedModels));
                }

                // Duplicates are detected case-insensitively against already accepted ids, so
                // ["a","A"] throws rather than collapsing.
                if (validated.Contains(servedModel, StringComparer.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("integration_models_invalid", nameof(requestedModels));
                }

                validated.Add(servedModel);
            }

            return validated;
        }

        public string? GetAutoModelForIntegration(string accountId, string integrationAccountId)
        {
            if (string.IsNullOrWhiteSpace(integrationAccountId))
            {
                return null;
            }

            lock (_gate)
            {
                var current = Load();
                if (!current.AccountDefaults.TryGetValue(accountId, out var defaults))
                {
                    return null;
                }

                // A stored but blank auto-model value is reported as null, the same as having no
                // entry.
                return defaults.IntegrationAutoModels.TryGetValue(integrationAccountId, out var model) &&
                    !string.IsNullOrWhiteSpace(model)
                    ? model
                    : null;
            }
        }

        /// <summary>
        /// Returns the stored router configuration string unparsed, or null when the account has no
        /// defaults.
        /// </summary>
        public string? GetAutoRouterConfig(string accountId)
        {
            lock (_gate)
            {
                var current = Load();
                return current.AccountDefaults.TryGetValue(accountId, out var defaults)
                    ? defaults.AutoRouterConfig
                    : null;
            }
        }

        public string? FindIntegrationAccountIdByProvider(string accountId, string provider)
        {
            // A null or whitespace provider is normalised to empty and answered with null before
            // taking the lock.
            var wanted = provider?.Trim() ?? string.Empty;
            if (wanted.Length == 0)
            {
                return null;
            }

            lock (_gate)
            {
                // Matches the provider name case-insensitively without checking that it is
                // installed, and returns the id of the newest row that holds a token.
                return Load().IntegrationAccounts
                    .Where(a => string.Equals(a.AccountId, accountId, StringComparison.Ordinal))
                    .Where(a => !string.IsNullOrWhiteSpace(a.TokenPayload))
                    .Where(a => string.Equals(a.Provider, wanted, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(a => a.UpdatedAt)
                    .Select(a => a.Id)
                    .FirstOrDefault();
            }
        }

        public object CreateIntegrationAccount(
            string accountId,
            CreateIntegrationAccountInput input)
        {
            // Passes a null id, leaving id choice to the shared creation path, and returns only
            // the account part of its result.
            return CreateIntegrationAccountWithId(accountId, input, null).Account;
        }
    }
