/*
 * Manages process bindings for installed native services. It ensures a binding for an admitted
 * dependency and releases a binding by process reference. It retires bindings per consumer
 * package, or per application graph identified by generation and activation revision.
 */
namespace Dramenex.Code.Server.NativeServices;

internal interface IInstalledNativeServiceProcessBindingActivator
{
    ValueTask<InstalledNativeServiceProcessBinding> EnsureAsync(
        InstalledNativeServiceAdmission admission,
        InstalledNativeServiceDependencyAdmission dependency,
        CancellationToken cancellationToken);

    ValueTask RetireConsumerAsync(string consumerPackageId, CancellationToken cancellationToken);

    ValueTask ReleaseAsync(string processRef);

    ValueTask RetireGraphAsync(
        string accountId,
        string applicationId,
        string generationId,
        int activationRevision);
}
