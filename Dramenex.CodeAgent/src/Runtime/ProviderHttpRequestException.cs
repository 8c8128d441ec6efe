using System.Net;
using Dramenex.Wire;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// A provider's non-success HTTP answer, with the usage-limit status read from its headers so
/// failover and usage reporting can see it.
/// </summary>
public sealed class ProviderHttpRequestException : HttpRequestException
{
    public ProviderHttpRequestException(string message, HttpStatusCode statusCode, ProviderUsageLimitStatus? providerStatus = null)
        : base(message, null, statusCode)
    {
        ProviderStatus = providerStatus;
    }

    public ProviderUsageLimitStatus? ProviderStatus { get; }
}
