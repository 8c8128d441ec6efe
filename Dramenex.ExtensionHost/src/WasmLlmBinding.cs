/*
 * Describes one Wasm LLM component and turns it into a registry entry for the LLM provider
 * contract. Callers set the required properties, then call Register to add the entry or Replace to
 * supersede the earlier one; both build the entry through Entry. The entry's factory hands this
 * binding itself, together with the given context, to each new WasmLlmProvider.
 */
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Registry;
using Dramenex.Extensions.Broker;

namespace Dramenex.ExtensionHost;

/// <summary>Registers a broker-admitted, manifest-digest-bound Wasm LLM component.</summary>
public sealed class WasmLlmBinding
{
    public required ExtensionHostSupervisor Supervisor { get; init; }
    public required string ContributionId { get; init; }
    public required string ImplementationId { get; init; }
    public required string PackageId { get; init; }
    public required string PackageVersion { get; init; }
    public required string Digest { get; init; }
    public required string ComponentPath { get; init; }
    public string SecretHandle { get; init; } = "apiKey";
    public string? AccountStatusInterfaceVersion { get; init; }
    public IReadOnlyList<string> AccountStatusRequiredCapabilities { get; init; } = [];
    public IReadOnlyList<string> AccountStatusCredentialBindings { get; init; } = [];

    public CapabilityBundle Bundle { get; init; }
    public IProviderInvocationContextIssuer ProviderInvocationContextIssuer { get; init; }
    public IInvocationCapabilityResolver Capabilities { get; init; }

    /// <summary>
    /// Entitlement and native service handle issuance default to deny-all implementations unless a
    /// caller supplies others.
    /// </summary>
    public IInvocationEntitlement Entitlement { get; init; } = DenyAllInvocationEntitlement.Instance;
    public INativeServiceHandleIssuer NativeServiceHandleIssuer { get; init; } = DenyAllNativeServiceHandleIssuer.Instance;
    /// <summary>
    /// By default the set is empty and compares names case-insensitively.
    /// </summary>
    public IReadOnlySet<string> InstallAccepted { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public RegistrationHandle Register(IContributionRegistry<IDramenexLlmProvider> registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        return registry.RegisterWithHandle(Entry());
    }

    /// <summary>Replaces the prior registration with this binding.</summary>
    public RegistrationHandle Replace(IContributionRegistry<IDramenexLlmProvider> registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        return registry.Replace(Entry());
    }

    /// <summary>
    /// The entry's traits are fixed: third-party origin, the dramenex.adapter.llm.v1 contract,
    /// extension-lifetime factory scope, and Ready health at registration. The factory lambda
    /// captures this binding and returns a new provider on each call.
    /// </summary>
    private RegistryEntry<IDramenexLlmProvider> Entry() => new(
        ContributionId,
        ImplementationId,
        PackageId,
        PackageVersion,
        Digest,
        PackageVersion,
        ContributionOrigin.ThirdParty,
        PackageId,
        "dramenex.adapter.llm.v1",
        FactoryScope.ExtensionLifetime,
        HealthStatus.Ready,
        context => new WasmLlmProvider(this, context));
}
