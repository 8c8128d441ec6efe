/*
 * Carries a numeric code and a text description for a closed signaling connection.
 */
namespace Dramenex.Daemon.Tunnel;

public sealed record SignalingClosed(int Code, string Description);
