namespace Dramenex.Daemon.Browser;

/// <summary>
/// What is doing the driving at this instant: the agent (through the MCP
/// tools) or the user (through the remote-control panel).
/// </summary>
public enum BrowserControlOwner
{
    Agent,
    User
}

public enum BrowserSessionKind
{
    Dramenex,
    ManagedChrome
}

/// <summary>
/// Crashed is kept apart from Closed, so an unexpected end stays distinguishable.
/// </summary>
public enum BrowserSessionState
{
    Starting,
    Ready,
    Crashed,
    Closed
}
