using System.Text.Json;
using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Lists the modules installed under a modules root from their install-state files, one
/// descriptor per module and version; a state file that can't be read is skipped.
/// </summary>
public sealed class ModuleInstallInventoryReader
{
    private const string InstallStateFileName = "module-install-state.json";
    private readonly string _modulesRoot;

    public ModuleInstallInventoryReader(string modulesRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modulesRoot);
        _modulesRoot = modulesRoot;
    }

    /// <summary>
    /// A missing modules root yields an empty list. Every state file at any depth counts, so each
    /// installed version is listed separately.
    /// </summary>
    public async Task<IReadOnlyList<ServiceModuleDescriptor>> ReadInstalledModulesAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(_modulesRoot))
        {
            return [];
        }
        var modules = new List<ServiceModuleDescriptor>();
        foreach (var statePath in Directory.EnumerateFiles(_modulesRoot, InstallStateFileName, SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            ModuleInstallState? state;
            try
            {
                await using var stream = ModuleInstallStateFile.OpenRead(statePath);
                state = await JsonSerializer.DeserializeAsync<ModuleInstallState>(stream, ControlPlaneJson.Options, ct).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                // Only read and parse failures skip a file; other exceptions propagate.
                continue;
            }
            // Status comparisons ignore case. A null state or an uninstalled one is not listed.
            if (state is null || string.Equals(state.Status, ModuleInstallStatuses.Uninstalled, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var disabled = string.Equals(state.Status, ModuleInstallStatuses.Disabled, StringComparison.OrdinalIgnoreCase);
            // Either the quarantine flag or a quarantined status marks the module quarantined.
            var quarantined = state.Quarantine.Quarantined
                || string.Equals(state.Status, ModuleInstallStatuses.Quarantined, StringComparison.OrdinalIgnoreCase);
            // The module is enabled only when it is neither disabled nor quarantined. For the
            // lifecycle, disabled takes precedence over quarantined.
            modules.Add(new ServiceModuleDescriptor(
                state.ModuleId,
                state.Name,
                state.Description,
                state.Version,
                state.SourceKind,
                ModuleTrustLevel.External,
                state.Capabilities,
                new ModuleHealth(
                    quarantined ? ModuleHealthStatus.Unhealthy : ModuleHealthStatus.Unknown,
                    quarantined ? "The installation is quarantined." : state.Status,
                    null),
                state.ModuleId,
                !disabled && !quarantined,
                disabled ? ModuleLifecycle.Disabled : quarantined ? ModuleLifecycle.NeedsAttention : ModuleLifecycle.Installed));
        }
        return modules;
    }
}
