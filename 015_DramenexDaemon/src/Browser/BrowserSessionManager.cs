namespace Dramenex.Daemon.Browser;

/// <summary>
/// Owner of the daemon's browser sessions, handed to the loopback API's browser routes. The
/// built routes call no member of it yet.
/// </summary>
public sealed class BrowserSessionManager
{
}
