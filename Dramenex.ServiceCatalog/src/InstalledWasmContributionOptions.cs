/*
 * Settings object, filled once through object initializers, that gathers a modules root plus the
 * collaborators used for installed wasm contributions; all properties are init-only.
 */
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Broker;
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.ServiceCatalog;

public sealed class InstalledWasmContributionOptions
{
    /// <summary>
    /// Marked required, so every object initializer must set it or the code will not compile.
    /// </summary>
    public required string ModulesRoot { get; init; }
    /// <summary>
    /// These nullable collaborators stay null when unset, so consumers must handle their absence.
    /// </summary>
    public string? HostExecutable { get; init; }
    public IHostedExtensionAuthorityClient? HostedAuthorityClient { get; init; }
    public NativeServiceHandleStore? NativeServiceHandles { get; init; }
    public INativeDependencyConsumerLifecycleCoordinator? NativeDependencyLifecycle { get; init; }
    public IInvocationCapabilityResolver? Capabilities { get; init; }
    public IProviderInvocationContextIssuer? ProviderInvocationContextIssuer { get; init; }
    /// <summary>
    /// Unless supplied, each options instance gets its own new broker.
    /// </summary>
    public IExtensionCapabilityBroker Broker { get; init; } = new ExtensionCapabilityBroker();
    /// <summary>
    /// Defaults to a shared static Instance rather than a per-options object, as do the issuer and
    /// entitlement defaults below.
    /// </summary>
    public INativeServiceBrokerDispatcher NativeServiceDispatcher { get; init; } = DenyAllNativeServiceBrokerDispatcher.Instance;
    public INativeServiceHandleIssuer NativeServiceHandleIssuer { get; init; } = DenyAllNativeServiceHandleIssuer.Instance;
    /// <summary>
    /// Unless supplied, each options instance gets its own new registry.
    /// </summary>
    public ExtensionSidecarRegistry Sidecars { get; init; } = new();
    public IInvocationEntitlement Entitlement { get; init; } = DenyAllInvocationEntitlement.Instance;
}
