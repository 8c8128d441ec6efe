namespace Dramenex.Daemon.Import;

/// <summary>
/// Where an importable session came from.
/// </summary>
public enum ImportSourceTool
{
    /// <summary>
    /// IImportSourceParser implementations report which of these they read through their Tool
    /// property.
    /// </summary>
    Claude,
    Codex,
    Cursor
}
