namespace Dramenex.Code.Server;

/// <summary>
/// What this process should also do alongside its primary role. The cell
/// declares it; <see cref="Program"/> acts on it, so role behavior lives in
/// one declaration instead of being scattered across Program.cs.
/// </summary>
public sealed class CellHostOptions
{
    /// <summary>
    /// Also run the background services in this process. On for the cell, off for the code server,
    /// which runs no in-process daemon.
    /// </summary>
    public bool WithDaemon { get; init; }

    /// <summary>
    /// Also serve the packaged web UI here. On for the cell (one process
    /// serves the Web UI and the API); off for the code server, which has no
    /// UI of its own.
    /// </summary>
    public bool ServeWebUi { get; init; }

    /// <summary>The code server: code tools, no in-process daemon, no UI.</summary>
    public static CellHostOptions CodeServer { get; } = new();

    /// <summary>The cell: everything the code server is, plus the services and the web UI.</summary>
    public static CellHostOptions Cell { get; } = new() { WithDaemon = true, ServeWebUi = true };
}
