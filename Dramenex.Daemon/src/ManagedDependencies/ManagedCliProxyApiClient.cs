/*
 * Immutable records carry a proxy connection, a runtime status and a detection result, while the
 * exception pairs a message with an error code and an optional upstream status.
 */
namespace Dramenex.Daemon.ManagedDependencies;

public sealed record ManagedCliProxyConnection(
    string RuntimeId,
    string Provider,
    string BaseUrl,
    string ApiKey,
    string AccountHandle,
    string Version);

public sealed record ManagedCliProxyRuntimeStatus(
    string RuntimeId,
    string Provider,
    string Status,
    string Version,
    string Detail);

public sealed record CliProxyAvailability(
    bool ManagedDetected,
    bool ExternalDetected,
    string BaseUrl);

/// <summary>
/// Deriving from InvalidOperationException means handlers catching that base type also catch this
/// exception.
/// </summary>
internal sealed class ManagedCliProxyServiceException : InvalidOperationException
{
    public ManagedCliProxyServiceException(
        ManagedCliProxyServiceErrorCode code,
        string message,
        int? upstreamStatus = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
        UpstreamStatus = upstreamStatus;
    }

    public ManagedCliProxyServiceErrorCode Code { get; }

    /// <summary>
    /// Stays null unless the caller passes a status.
    /// </summary>
    public int? UpstreamStatus { get; }
}
