/*
 * Wires the device authentication stack into a dependency injection container. Options come from
 * the caller's configure delegate, and every service is added as a singleton, so one instance per
 * container is shared across all requests. Interface-typed registrations let consumers ask for the
 * abstraction while the container supplies the concrete class.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Dramenex.Auth;

public static class DeviceAuthServiceCollectionExtensions
{
  public static IServiceCollection AddDramenexDeviceAuth(
    this IServiceCollection services,
    Action<DeviceAuthOptions> configure)
  {
    // Binds the delegate to DeviceAuthOptions. DeviceSignatureVerifier reads these options through
    // IOptions, for example its SignatureClockSkew.
    services.Configure(configure);
    services.AddSingleton<DeviceAuthDatabase>();
    services.AddSingleton<DeviceSignatureVerifier>();
    services.AddSingleton<JwtAccessTokenService>();
    services.AddSingleton<DpopProofService>();
    services.AddSingleton<AccountAuthorizationPolicy>();
    services.AddSingleton<IAuthorizationAuditSink, DeviceAuthAuthorizationAuditSink>();
    services.AddSingleton<ApplicationAuthorizationService>();
    // Registered through a factory, so the container hands out the existing static Instance
    // instead of constructing a new object.
    services.AddSingleton<IInstalledPackageDigestLookup>(_ => AlwaysMissingPackageDigestLookup.Instance);
    services.AddSingleton<IInstalledApplicationRegistry, InstalledApplicationRegistry>();
    services.AddSingleton<IAppEntitlementStore, AppEntitlementStore>();
    services.AddSingleton<IProviderApplicationGrantStore, ProviderApplicationGrantStore>();
    services.AddSingleton<IApplicationActivationEvaluator, ApplicationActivationEvaluator>();
    services.AddSingleton<ContributionInvokeAuthorizer>();
    services.AddSingleton<ProductInstallAuthority>();
    services.AddSingleton<SuiteResourceReferenceService>();
    services.AddSingleton<SuiteNotificationStore>();
    services.AddSingleton<SuiteSetupStore>();
    services.AddSingleton<SuiteSlotRegistry>();
    services.AddSingleton<SuiteLaunchService>();
    services.AddSingleton<SignalingTicketService>();
    services.AddSingleton<SignalingInvitationService>();
    services.AddSingleton<BrowserSessionService>();
    services.AddSingleton<DeviceAuthService>();
    services.AddSingleton<DevicePairingService>();
    services.AddSingleton<MachinePairingService>();
    services.AddSingleton<ExecutionGrantService>();
    // Returning the collection lets further registrations be chained after this call.
    return services;
  }
}
