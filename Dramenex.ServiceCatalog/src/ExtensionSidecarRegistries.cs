/*
 * Keeps one process-wide sidecar registry per home directory, keyed by full path compared
 * case-insensitively. A disposed registry is replaced on the next ForHome call. The audit is used
 * only when a new registry is created. Forget drops the entry without disposing the registry.
 */
using System.Collections.Concurrent;
using Dramenex.ExtensionHost;

namespace Dramenex.ServiceCatalog;

public static class ExtensionSidecarRegistries
{
    private static readonly ConcurrentDictionary<string, ExtensionSidecarRegistry> Registries =
        new(StringComparer.OrdinalIgnoreCase);

    public static ExtensionSidecarRegistry ForHome(string homeDir, ISidecarLifecycleAudit? audit = null)
        => Registries.AddOrUpdate(
            Path.GetFullPath(homeDir),
            _ => new ExtensionSidecarRegistry(audit),
            (_, existing) => existing.IsDisposed ? new ExtensionSidecarRegistry(audit) : existing);

    public static bool Forget(string homeDir) => Registries.TryRemove(Path.GetFullPath(homeDir), out _);
}
