/*
 * Two peer kind strings for signaling: client and machine.
 */
namespace Dramenex.Auth;

public static class SignalingPeerKinds
{
    public const string Client = "client";
    public const string Machine = "machine";
}
