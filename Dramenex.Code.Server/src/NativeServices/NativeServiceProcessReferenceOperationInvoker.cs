using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server.NativeServices;

/// <summary>
/// Invokes operations on one live dependency process through its registry reference; a retired
/// reference fails every call with the supervisor's binding_unavailable.
/// </summary>
internal sealed class NativeServiceProcessReferenceOperationInvoker(
    NativeDependencyProcessBindingRegistry.NativeDependencyProcessReference reference)
{
    public Task<byte[]> InvokeAsync(string operation, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken) =>
        reference.InvokeAsync(operation, payload, cancellationToken);

    public Task<Stream> InvokeStreamingAsync(string operation, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken) =>
        reference.InvokeStreamingAsync(operation, payload, cancellationToken);
}
