/*
 * Immutable record carrying the outcome of a module lifecycle operation; the four trailing fields,
 * such as the export details, default to null.
 */
using System.Collections.Generic;

namespace Dramenex.ServiceCatalog;

public sealed record ModuleLifecycleResult(
    string ModuleId,
    string Version,
    string Status,
    string Message,
    string StatePath,
    string InstallDirectory,
    IReadOnlyList<string> Errors,
    string? ScopedDataDisposition = null,
    string? ExportArchivePath = null,
    string? ExportChecksum = null,
    string? ExportId = null)
{
    /// <summary>
    /// Success depends only on Errors being empty, never on Status.
    /// </summary>
    public bool Succeeded => Errors.Count == 0;
}
