/*
 * Enumerations naming upstream providers, the two proxy service operations, and the error codes a
 * service call can report.
 */
using System.Text.Json;

namespace Dramenex.Daemon.ManagedDependencies;

public enum ManagedCliProxyProvider
{
    Gemini,
    Anthropic,
    OpenAi
}

internal enum ManagedCliProxyServiceOperation
{
    ModelsList,
    ChatCompletions
}

/// <summary>
/// Size limits and the deadline are separate codes from an upstream rejection.
/// </summary>
internal enum ManagedCliProxyServiceErrorCode
{
    InvalidBinding,
    InvalidRequest,
    RequestTooLarge,
    ResponseTooLarge,
    DeadlineExceeded,
    RuntimeUnavailable,
    UpstreamRejected
}
