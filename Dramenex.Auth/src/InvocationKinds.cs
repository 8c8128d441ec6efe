/*
 * Names three invocation kinds: contribution invoke, event handling and broker call.
 */
namespace Dramenex.Auth;

public static class InvocationKinds
{
    public const string ContributionInvoke = "contribution-invoke";
    public const string EventHandle = "event-handle";
    public const string BrokerCall = "broker-call";
}
