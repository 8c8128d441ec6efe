/*
 * Exposes consumer retirement through the dependency lifecycle coordinator interface by passing
 * each call straight to the process binding activator.
 */
using Dramenex.ServiceCatalog;
using Microsoft.Extensions.Logging;
namespace Dramenex.Code.Server.NativeServices;
internal sealed class InstalledNativeServiceConsumerLifecycleCoordinator(
    IInstalledNativeServiceProcessBindingActivator activator)
    : INativeDependencyConsumerLifecycleCoordinator
{
    /// <summary>
    /// Passes the id and token on unchanged, with no checks here.
    /// </summary>
    public ValueTask RetireConsumerAsync(
        string consumerPackageId,
        CancellationToken cancellationToken = default) =>
        activator.RetireConsumerAsync(consumerPackageId, cancellationToken);
}
