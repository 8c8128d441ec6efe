/*
 * Turns a chat profile into an IChatClient or an IDramenexLlmProvider by checking three sources in
 * a fixed order: contributions in the LLM contribution registry, then adapters registered on a
 * per-session SessionAdapterScope, then adapters registered on this shared instance. A matching
 * contribution is bound to a host-issued ExtensionExecutionContext. Installed contributions must
 * also match their registry metadata exactly before a provider is resolved through
 * ILlmProviderResolver. Resolved contributions are wrapped so each call reports success or failure
 * back to the registry under the entry's contribution id. Built-in identities are reserved:
 * neither the shared nor the session adapter tables accept them.
 */
using System.Collections.Concurrent;
using Dramenex.CodeAgent.Providers;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Middleware;
using Dramenex.Extensions.Abstractions.Registry;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

internal sealed class AcceptanceProviderDispatchBudgetExceededException(int maximumAttempts)
    : InvalidOperationException($"Acceptance provider dispatch budget of {maximumAttempts} attempts was exhausted before the next request.");

/// <summary>
/// Resolves language-model adapter identities from the registry to concrete
/// providers and clients. Registered contributions take precedence; otherwise
/// session-scoped and then shared chat adapters are consulted.
/// </summary>
public sealed class AdapterRegistry
{
    public const string LlmChatContractV1 = "dramenex.adapter.llm.v1";

    private readonly IContributionRegistry<IDramenexLlmProvider> _llm;
    private readonly ILlmProviderResolver _resolver;
    private readonly IMessageMiddlewarePipelineFactory? _messageMiddlewarePipelineFactory;
    /// <summary>
    /// Shared adapters keyed case-insensitively; consulted only after contributions and the session
    /// scope have both missed.
    /// </summary>
    private readonly ConcurrentDictionary<string, ChatClientAdapterFactory> _legacyChatAdapters =
        new(StringComparer.OrdinalIgnoreCase);

    public AdapterRegistry(IContributionRegistry<IDramenexLlmProvider> llmProviders,
        IMessageMiddlewarePipelineFactory? messageMiddlewarePipelineFactory = null)
    {
        _llm = llmProviders ?? throw new ArgumentNullException(nameof(llmProviders));
        // A registry that already implements ILlmProviderResolver is used directly; otherwise
        // resolution goes through the nested ContributionLlmProviderResolver wrapper.
        _resolver = llmProviders as ILlmProviderResolver
            ?? new ContributionLlmProviderResolver(llmProviders);
        _messageMiddlewarePipelineFactory = messageMiddlewarePipelineFactory;
    }

    public IContributionRegistry<IDramenexLlmProvider> LlmProviders => _llm;

    /// <summary>
    /// Registers a shared chat adapter. Built-in identities are reserved and
    /// cannot be registered here.
    /// </summary>
    public void RegisterChatAdapter(string implementationId, ChatClientAdapterFactory factory)
    {
        ArgumentException.ThrowIfNullOrEmpty(implementationId);
        ArgumentNullException.ThrowIfNull(factory);
        // Registering a reserved id or any host-origin contribution id throws, so a shared adapter
        // can never shadow a built-in provider.
        if (IsBuiltInAdapter(implementationId))
        {
            throw new ReservedImplementationIdException(implementationId);
        }

        // Indexer assignment, so re-registering an id replaces the earlier factory instead of
        // failing.
        _legacyChatAdapters[implementationId] = factory;
    }

    /// <summary>
    /// Whether the identity names a built-in SDK: a reserved platform id or a
    /// contribution the host published itself.
    /// </summary>
    public bool IsBuiltInAdapter(string? implementationId)
    {
        // Host-origin contributions are matched case-insensitively against a fresh registry
        // snapshot on every call, so contributions added later are seen.
        return !string.IsNullOrEmpty(implementationId)
            && (ReservedImplementationIds.LlmBuiltIns.Contains(implementationId)
                || _llm.Snapshot().Any(entry => entry.Origin == ContributionOrigin.Host
                    && string.Equals(entry.ImplementationId, implementationId, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Rebuilt from a snapshot on each access and lists only host-origin contribution ids,
    /// deduplicated ignoring case; the reserved ids that IsBuiltInAdapter also accepts are not
    /// included.
    /// </summary>
    public IReadOnlyCollection<string> BuiltInAdapterIds =>
        _llm.Snapshot()
            .Where(entry => entry.Origin == ContributionOrigin.Host)
            .Select(entry => entry.ImplementationId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public SessionAdapterScope CreateSessionScope() => new(this);

    public IChatClient CreateChatClient(ChatClientFactory.Profile profile, IHttpClientFactory httpFactory, ILogger? logger = null) =>
        CreateChatClient(profile, httpFactory, scope: null, logger, hostContext: null);

    public IChatClient CreateChatClient(
        ChatClientFactory.Profile profile,
        IHttpClientFactory httpFactory,
        ExtensionExecutionContext? hostContext,
        ILogger? logger = null) =>
        CreateChatClient(profile, httpFactory, scope: null, logger, hostContext);

    public IChatClient CreateChatClient(
        ChatClientFactory.Profile profile,
        IHttpClientFactory httpFactory,
        SessionAdapterScope? scope,
        ILogger? logger = null) =>
        CreateChatClient(profile, httpFactory, scope, logger, hostContext: null);

    public IChatClient CreateChatClient(
        ChatClientFactory.Profile profile,
        IHttpClientFactory httpFactory,
        SessionAdapterScope? scope,
        ExtensionExecutionContext? hostContext,
        ILogger? logger = null) =>
        CreateChatClient(profile, httpFactory, scope, logger, hostContext);

    public IChatClient CreateChatClient(
        ChatClientFactory.Profile profile,
        IHttpClientFactory httpFactory,
        SessionAdapterScope? scope,
        ILogger? logger,
        ExtensionExecutionContext? hostContext)
    {
        // Contributions win: if one resolves, the session and shared adapters are never consulted
        // for this profile. TryResolveProvider validates all required profile fields first, so
        // those fields must be non-empty on every path.
        var resolved = TryResolveProvider(profile, httpFactory, hostContext, logger);
        if (resolved is not null)
        {
            // The pipeline stays null when no middleware factory was supplied; it is built for the
            // bound execution context, not the caller's raw context.
            var pipeline = _messageMiddlewarePipelineFactory?.Create(resolved.Execution);
            return ChatClientFactory.Adapt(resolved.Provider, profile.DefaultModel,
                success =>
                {
                    // Each completed call feeds the contribution's health record under its
                    // contribution id, letting the registry track success and failure per entry.
                    if (success)
                    {
                        _llm.ReportSuccess(resolved.Entry.ContributionId);
                        return;
                    }

                    _llm.ReportFailure(resolved.Entry.ContributionId);
                }, pipeline);
        }

        // Session registrations are checked before shared ones, so a session adapter with the same
        // id shadows the shared one for that session only.
        if (scope is not null && scope.TryGet(profile.Adapter, out var sessionFactory))
        {
            return sessionFactory(profile, httpFactory, logger);
        }

        if (_legacyChatAdapters.TryGetValue(profile.Adapter, out var factory))
        {
            return factory(profile, httpFactory, logger);
        }

        // Reached only when no contribution, session adapter or shared adapter matches the
        // profile's Adapter id.
        throw new ArgumentException(
            $"Unknown chat provider adapter '{profile.Adapter}' for provider '{profile.Provider}'.", nameof(profile));
    }

    public IDramenexLlmProvider ResolveProvider(
        ChatClientFactory.Profile profile,
        IHttpClientFactory httpFactory,
        ExtensionExecutionContext hostContext,
        ILogger? logger = null)
    {
        // hostContext is non-nullable here, so a matched contribution resolves; the
        // ArgumentException covers only the case where no contribution is found.
        return TryResolveProvider(profile, httpFactory, hostContext, logger)?.Provider
            ?? throw new ArgumentException("The provider has no registered contribution.", nameof(profile));
    }

    /// <summary>
    /// Returns null when no contribution matches, so CreateChatClient can fall back to the adapter
    /// tables.
    /// </summary>
    private ResolvedProvider? TryResolveProvider(
        ChatClientFactory.Profile profile,
        IHttpClientFactory httpFactory,
        ExtensionExecutionContext? hostContext,
        ILogger? logger)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(httpFactory);
        ArgumentException.ThrowIfNullOrEmpty(profile.Provider);
        ArgumentException.ThrowIfNullOrEmpty(profile.Adapter);
        ArgumentException.ThrowIfNullOrEmpty(profile.DefaultModel);
        ArgumentException.ThrowIfNullOrEmpty(profile.SecretScope);

        // An explicit ContributionId takes priority over Provider as the lookup key.
        var contributionId = profile.ContributionId ?? profile.Provider;
        var entry = TryFindContribution(contributionId);
        // Alias fallback for built-in provider names. It applies only when the lookup key is the
        // provider itself, the host context carries no extension, digest or contribution identity,
        // and Adapter names the alias target. Example: Provider "ollama", Adapter
        // "openai-compatible", no contribution named "ollama" leads to a lookup of
        // "openai-compatible".
        if (entry is null
            && string.Equals(profile.ContributionId ?? profile.Provider, profile.Provider, StringComparison.OrdinalIgnoreCase)
            && hostContext is { ExtensionId: null, PackageDigest: null, ContributionId: null }
            && TryGetBuiltInProviderAliasImplementation(profile.Provider, out var publicImplementationId)
            && string.Equals(profile.Adapter, publicImplementationId, StringComparison.OrdinalIgnoreCase))
        {
            var publicEntry = TryFindContribution(publicImplementationId);
            // The aliased entry is accepted only if the host published it and its implementation
            // id matches, so an installed contribution cannot answer for the alias.
            if (publicEntry?.Origin == ContributionOrigin.Host
                && string.Equals(publicEntry.ImplementationId, publicImplementationId, StringComparison.OrdinalIgnoreCase))
            {
                entry = publicEntry;
            }
        }
        if (entry is not null)
        {
            // Contributions cannot be resolved without a host context, so the CreateChatClient
            // overloads that pass none succeed only through the adapter tables.
            if (hostContext is null)
            {
                throw new InvalidOperationException("A host-issued ExtensionExecutionContext is required to resolve a contribution.");
            }

            // The profile's claimed account, application and principal values are bound onto the
            // host-issued context; the result is what the provider and middleware see.
            var execution = ExtensionExecutionContext.BindHostIssued(hostContext,
                profile.ClaimedAccountId, profile.ClaimedApplicationId,
                profile.ClaimedPrincipalKind, profile.ClaimedPrincipalId);
            // Only installed contributions get the descriptor check and the registry-identity
            // binding; host-origin entries keep the bound context as is.
            if (entry.Origin == ContributionOrigin.Installed)
            {
                ValidateInstalledContributionBinding(profile, entry);
                execution = BindInstalledContributionIdentity(execution, entry);
            }
            // Trusted host operations resolve without an account id, so the provider identity is
            // not scoped to any account.
            var providerAccountId = execution.IsTrustedHostOperation ? null : execution.AccountId;
            var identity = ProviderIdentity.Create(
                profile.Provider, entry.ImplementationId, providerAccountId,
                profile.DefaultModel, entry.ContributionId) with
            {
                IntegrationAccountId = execution.ProviderAccountId ?? profile.IntegrationAccountId
            };
            var lease = ChatClientFactory.ToLease(profile);
            return new ResolvedProvider(
                _resolver.Resolve(identity, lease, httpFactory, execution, logger),
                entry,
                execution);
        }

        return null;
    }

    /// <summary>
    /// Creates the shared registry of built-in contributions.
    /// </summary>
    public static AdapterRegistry CreateWithBuiltIns()
    {
        return new AdapterRegistry(BuiltInLlmContributionRegistry.CreateDefault());
    }

    public delegate IChatClient ChatClientAdapterFactory(
        ChatClientFactory.Profile profile,
        IHttpClientFactory httpFactory,
        ILogger? logger);

    /// <summary>
    /// Case-insensitive match on a fresh snapshot; if ids collide ignoring case, the first entry in
    /// snapshot order wins.
    /// </summary>
    private RegistryEntry<IDramenexLlmProvider>? TryFindContribution(string contributionId) =>
        _llm.Snapshot().FirstOrDefault(entry => string.Equals(
            entry.ContributionId, contributionId, StringComparison.OrdinalIgnoreCase));

    private static bool TryGetBuiltInProviderAliasImplementation(string providerId, out string implementationId)
    {
        // Every alias maps to the single "openai-compatible" implementation; any other provider id
        // yields false and an empty id.
        if (string.Equals(providerId, "ollama", StringComparison.OrdinalIgnoreCase)
            || ExternalCliProxyConnection.IsProvider(providerId)
            || string.Equals(providerId, "cliproxy-oauth", StringComparison.OrdinalIgnoreCase)
            || string.Equals(providerId, "cliproxy-gemini-oauth", StringComparison.OrdinalIgnoreCase)
            || string.Equals(providerId, "cliproxy-anthropic-oauth", StringComparison.OrdinalIgnoreCase)
            || string.Equals(providerId, "cliproxy-openai-oauth", StringComparison.OrdinalIgnoreCase))
        {
            implementationId = "openai-compatible";
            return true;
        }

        implementationId = string.Empty;
        return false;
    }

    /// <summary>
    /// Overrides a session-scoped host context with the authoritative identity
    /// recorded by its canonical contribution registry entry.  A descriptor may
    /// corroborate the identity, but may never supply or replace it.
    /// </summary>
    private static ExtensionExecutionContext BindInstalledContributionIdentity(
        ExtensionExecutionContext hostContext,
        RegistryEntry<IDramenexLlmProvider> entry)
    {
        if (string.IsNullOrWhiteSpace(entry.PackageId)
            || string.IsNullOrWhiteSpace(entry.Digest)
            || string.IsNullOrWhiteSpace(entry.ContributionId))
        {
            throw new InvalidOperationException("installed_contribution_identity_incomplete");
        }

        // Each identity field the host context already holds must equal the registry value
        // exactly; null or blank fields are simply filled in. Example: ExtensionId "pkg.a" against
        // PackageId "pkg.b" throws the mismatch error.
        if (HasConflictingIdentity(hostContext.ExtensionId, entry.PackageId)
            || HasConflictingIdentity(hostContext.PackageDigest, entry.Digest)
            || HasConflictingIdentity(hostContext.ContributionId, entry.ContributionId))
        {
            throw new InvalidOperationException("installed_contribution_identity_mismatch");
        }

        // The record copy replaces all three identity fields with the registry values, so the
        // returned context always carries the entry's identity.
        return hostContext with
        {
            ExtensionId = entry.PackageId,
            PackageDigest = entry.Digest,
            ContributionId = entry.ContributionId,
        };
    }

    private static void ValidateInstalledContributionBinding(
        ChatClientFactory.Profile profile,
        RegistryEntry<IDramenexLlmProvider> entry)
    {
        // An installed contribution must carry the complete package metadata
        // before it is bound.
        if (string.IsNullOrWhiteSpace(entry.PackageId)
            || string.IsNullOrWhiteSpace(entry.Digest)
            || string.IsNullOrWhiteSpace(entry.ContributionId)
            || string.IsNullOrWhiteSpace(entry.ImplementationId)
            || string.IsNullOrWhiteSpace(entry.ContractVersion))
        {
            throw new InvalidOperationException("installed_contribution_identity_incomplete");
        }

        // The caller-supplied profile and secret scope must corroborate the
        // registry identity, never replace it.
        var expectedSecretScope = $"{entry.PackageId}/{entry.ContributionId}";
        // Ordinal comparison, so the case-insensitive lookup must be followed by an exact-case
        // match. Example: PackageId "pkg.a" and ContributionId "chat" require Provider "chat",
        // Adapter equal to the entry's ImplementationId, and SecretScope "pkg.a/chat".
        if (!string.Equals(profile.Provider, entry.ContributionId, StringComparison.Ordinal)
            || !string.Equals(profile.Adapter, entry.ImplementationId, StringComparison.Ordinal)
            || !string.Equals(profile.SecretScope, expectedSecretScope, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("installed_contribution_descriptor_mismatch");
        }
    }

    /// <summary>
    /// A null or whitespace value counts as absent, not conflicting; only a differing non-blank
    /// value conflicts.
    /// </summary>
    private static bool HasConflictingIdentity(string? supplied, string canonical)
        => !string.IsNullOrWhiteSpace(supplied)
            && !string.Equals(supplied, canonical, StringComparison.Ordinal);

    private sealed record ResolvedProvider(
        IDramenexLlmProvider Provider,
        RegistryEntry<IDramenexLlmProvider> Entry,
        ExtensionExecutionContext Execution);

    /// <summary>
    /// Fallback resolver: resolves by the identity's contribution id and then binds host services
    /// according to the provider's type.
    /// </summary>
    private sealed class ContributionLlmProviderResolver(IContributionRegistry<IDramenexLlmProvider> registry)
        : ILlmProviderResolver
    {
        public IDramenexLlmProvider Resolve(
            ProviderIdentity identity,
            LlmSecretLease lease,
            IHttpClientFactory http,
            ExtensionExecutionContext hostContext,
            ILogger? logger = null)
        {
            var provider = registry.Resolve(identity.RequireContributionId(), hostContext);
            // The native check comes first and receives the lease, HTTP factory, logger and
            // identity; other host-bound providers receive only the lease, and any remaining
            // provider is returned unbound.
            if (provider is NativeChatClientLlmProvider nativeProvider)
            {
                nativeProvider.BindHost(lease, http, logger, identity);
            }
            else if (provider is IHostBoundLlmProvider hostBoundProvider)
            {
                hostBoundProvider.BindHost(lease);
            }

            return provider;
        }
    }

    /// <summary>
    /// A session's own adapter registrations. Lives exactly as long as the
    /// session: concurrent sessions may register the same identifier without
    /// collision, and the entries leave with the session instead of lingering
    /// in the shared registry for the process lifetime. Built-in identifiers
    /// are refused exactly as on the shared registry.
    /// </summary>
    public sealed class SessionAdapterScope : IDisposable
    {
        private readonly AdapterRegistry _owner;
        /// <summary>
        /// Plain dictionary keyed case-insensitively; its entries are dropped on Dispose.
        /// </summary>
        private readonly Dictionary<string, ChatClientAdapterFactory> _adapters =
            new(StringComparer.OrdinalIgnoreCase);
        private bool _disposed;

        internal SessionAdapterScope(AdapterRegistry owner)
        {
            _owner = owner;
        }

        public bool TryRegisterChatAdapter(string implementationId, ChatClientAdapterFactory factory)
        {
            ArgumentException.ThrowIfNullOrEmpty(implementationId);
            ArgumentNullException.ThrowIfNull(factory);
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Unlike the shared RegisterChatAdapter, a built-in id is refused by returning false
            // rather than throwing.
            if (_owner.IsBuiltInAdapter(implementationId))
            {
                return false;
            }

            _adapters[implementationId] = factory;
            return true;
        }

        internal bool TryGet(string implementationId, out ChatClientAdapterFactory factory)
        {
            // After Dispose, lookups always miss, so CreateChatClient falls through to the shared
            // adapters.
            if (_disposed)
            {
                factory = default!;
                return false;
            }

            return _adapters.TryGetValue(implementationId, out factory);
        }

        public int Count => _adapters.Count;

        /// <summary>
        /// Registering after this throws ObjectDisposedException; Count reads 0 because the table
        /// is cleared.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _adapters.Clear();
        }
    }
}
