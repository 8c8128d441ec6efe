/*
 * Holds the LLM provider registry: it registers one built-in entry per transport factory and
 * forwards every other registry operation to an inner ContributionRegistry. The constructor uses
 * the given transport map, or the default catalog, and registers each transport under its own
 * implementation id. The identity-based Resolve runs resolution under a host-issued context tied
 * to the identity's account. It then hands the secret lease, HTTP factory, logger and identity to
 * the returned provider if that provider accepts host binding. Built-ins use invocation scope, so
 * each resolve of one yields a fresh provider instance.
 */
using System.Security.Cryptography;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Registry;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Providers;

public sealed class BuiltInLlmContributionRegistry
    : IContributionRegistry<IDramenexLlmProvider>,
      ILlmProviderResolver
{
    /// <summary>
    /// Inner registry, built with the reserved LLM built-in id set; it owns every entry, and
    /// Dispose and DisposeAsync forward to it.
    /// </summary>
    private readonly ContributionRegistry<IDramenexLlmProvider> _inner;
    /// <summary>
    /// Transport factories keyed by implementation id; this class reads them only in the
    /// constructor.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ILlmTransportFactory> _transports;

    public BuiltInLlmContributionRegistry(
        IReadOnlyDictionary<string, ILlmTransportFactory>? transports = null)
    {
        // A null map means the default catalog, which is built with no local LiteRT runtime and so
        // has no local LiteRT transport.
        _transports = transports ?? BuiltInLlmTransportCatalog.Create();
        _inner = new ContributionRegistry<IDramenexLlmProvider>(ReservedImplementationIds.LlmBuiltIns);
        // Only the values are used: each entry's ids come from the factory's ImplementationId, not
        // from the dictionary key.
        foreach (var transport in _transports.Values)
        {
            RegisterBuiltIn(transport);
        }
    }

    /// <summary>
    /// Same as constructing with no arguments, so it gets the default catalog.
    /// </summary>
    public static BuiltInLlmContributionRegistry CreateDefault() => new();

    public IReadOnlyList<RegistryEntry<IDramenexLlmProvider>> Snapshot() => _inner.Snapshot();
    public RegistryEntry<IDramenexLlmProvider> Register(RegistryEntry<IDramenexLlmProvider> entry) => _inner.Register(entry);
    public RegistrationHandle RegisterWithHandle(RegistryEntry<IDramenexLlmProvider> entry) => _inner.RegisterWithHandle(entry);
    public RegistrationHandle Replace(RegistryEntry<IDramenexLlmProvider> entry) => _inner.Replace(entry);
    public bool TryRemove(RegistrationHandle handle) => _inner.TryRemove(handle);
    public IDramenexLlmProvider Resolve(string contributionId, ExtensionExecutionContext context)
        => _inner.Resolve(contributionId, context);
    public void ReportSuccess(string contributionId) => _inner.ReportSuccess(contributionId);
    public void ReportFailure(string contributionId) => _inner.ReportFailure(contributionId);
    public IContributionRegistry<IDramenexLlmProvider> CreateSessionOverlay() => _inner.CreateSessionOverlay();
    public void EvictAccount(string accountId) => _inner.EvictAccount(accountId);
    public void EvictSession(string sessionId) => _inner.EvictSession(sessionId);

    /// <summary>
    /// Resolves a provider for a stored identity and attaches the per-call host resources the
    /// provider needs to build its chat client.
    /// </summary>
    public IDramenexLlmProvider Resolve(
        ProviderIdentity identity,
        LlmSecretLease lease,
        System.Net.Http.IHttpClientFactory http,
        ExtensionExecutionContext hostContext,
        Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(hostContext);

        // Resolution uses a host-issued context that carries the identity's account id as caller,
        // not the raw host context.
        var resolutionContext = ExtensionExecutionContext.BindHostIssued(
            hostContext,
            callerAccountId: identity.AccountId);
        // The lookup key is the identity's contribution id; for built-ins that equals the
        // transport's implementation id.
        var provider = _inner.Resolve(identity.RequireContributionId(), resolutionContext);
        // Native providers get the lease, HTTP factory, logger and identity, and other host-bound
        // providers get only the lease. Any other provider is returned without binding.
        if (provider is NativeChatClientLlmProvider native)
        {
            native.BindHost(lease, http, logger, identity);
        }
        else if (provider is IHostBoundLlmProvider hostBound)
        {
            hostBound.BindHost(lease);
        }

        return provider;
    }

    public void Dispose() => _inner.Dispose();
    public ValueTask DisposeAsync() => _inner.DisposeAsync();

    private void RegisterBuiltIn(ILlmTransportFactory transport)
    {
        // Descriptor built from the transport's id, display name and model list, with the fixed
        // version "1.0.0".
        var descriptor = new ProviderDescriptor(
            transport.ImplementationId,
            transport.DisplayName,
            "1.0.0",
            transport.Models);

        // Contribution id equals implementation id, so built-ins resolve by the transport's id.
        // Invocation scope builds a provider per resolve: a native provider is bound to one host
        // invocation (BindHost is one-shot), so a reused instance would refuse the next session.
        _inner.Register(new RegistryEntry<IDramenexLlmProvider>(
            ContributionId: transport.ImplementationId,
            ImplementationId: transport.ImplementationId,
            PackageId: null,
            PackageVersion: "1.0.0",
            Digest: null,
            ProductVersion: "1.0.0",
            Origin: ContributionOrigin.NativeBuiltIn,
            TrustSubject: $"builtin:{transport.ImplementationId}",
            ContractVersion: "dramenex.adapter.llm.v1",
            Scope: FactoryScope.Invocation,
            Health: HealthStatus.Unknown,
            Factory: context => new NativeChatClientLlmProvider(
                descriptor,
                transport.RequiredConfigKeys,
                transport,
                context.RegistrationToken)));
    }
}
