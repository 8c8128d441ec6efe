namespace Dramenex.ServiceCatalog;

/// <summary>The native-service IPC channel closed or failed below the frame layer.</summary>
public sealed class NativeDependencyLocalIpcException : IOException
{
    public NativeDependencyLocalIpcException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
