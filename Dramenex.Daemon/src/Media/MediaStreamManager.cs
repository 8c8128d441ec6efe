namespace Dramenex.Daemon.Media;

/// <summary>
/// Holder of the media streams the daemon's desktop routes hand to the loopback API. No member
/// of it is called yet.
/// </summary>
public sealed class MediaStreamManager
{
}
