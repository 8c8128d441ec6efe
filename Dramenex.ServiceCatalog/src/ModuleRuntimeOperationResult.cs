/*
 * Immutable record reporting a module runtime operation's outcome; ProcessId is nullable.
 */
using System.Collections.Generic;

namespace Dramenex.ServiceCatalog;

public sealed record ModuleRuntimeOperationResult(
    string ModuleId,
    string Version,
    string RuntimeStatus,
    string Message,
    int? ProcessId,
    string LogPath,
    string StatePath,
    string InstallDirectory,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// An empty Errors list means success, whatever RuntimeStatus says.
    /// </summary>
    public bool Succeeded => Errors.Count == 0;
}
