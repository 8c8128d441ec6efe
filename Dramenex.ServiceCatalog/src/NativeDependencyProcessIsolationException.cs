namespace Dramenex.ServiceCatalog;

/// <summary>The contained native-service process could not be isolated as its grant requires.</summary>
public sealed class NativeDependencyProcessIsolationException : Exception
{
    public NativeDependencyProcessIsolationException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
