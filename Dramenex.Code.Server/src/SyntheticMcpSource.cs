/*
 * Builds an McpServerProposal for an installed package from its install state under the home
 * directory's modules folder and the single MCP server its manifest contributes. TryPropose scans
 * the install-state files, keeps those recorded for the requested package with source kind
 * mcp-registry, and picks the newest. It then parses that state's manifest. A blank package id, a
 * missing modules folder, no matching state, a missing manifest, or a manifest that does not
 * declare exactly one server yields null.
 */
using System.Text.Json;
using Dramenex.ControlPlane;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal static class SyntheticMcpSource
{
    public static McpServerProposal? TryPropose(string homeDir, string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId))
        {
            return null;
        }

        var modulesDirectory = Path.Combine(homeDir, "modules");
        if (!Directory.Exists(modulesDirectory))
        {
            return null;
        }

        ModuleInstallState? selectedState = null;
        // The search is recursive, so state files in nested module folders are all considered.
        foreach (var statePath in Directory.EnumerateFiles(modulesDirectory, "module-install-state.json", SearchOption.AllDirectories))
        {
            ModuleInstallState? state;
            try
            {
                using var stream = ModuleInstallStateFile.OpenRead(statePath);
                state = JsonSerializer.Deserialize<ModuleInstallState>(stream, ControlPlaneJson.Options);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                // A state file that cannot be opened or deserialized is skipped, so one broken
                // module does not stop the scan.
                continue;
            }

            // Both the module id and the source kind are compared ordinally, so a difference in
            // case does not match.
            if (state is null || !string.Equals(state.ModuleId, packageId, StringComparison.Ordinal) ||
                !string.Equals(state.SourceKind, "mcp-registry", StringComparison.Ordinal))
            {
                continue;
            }

            // For the same package, the most recently installed state wins.
            if (selectedState is null || state.InstalledAt > selectedState.InstalledAt)
            {
                // When InstalledAt values are equal, the state found first is kept, because the
                // comparison is strict.
                selectedState = state;
            }
        }

        // Only the selected state is checked. If its manifest path is blank or the file is gone,
        // no proposal results, even when an older matching state has a valid manifest.
        if (selectedState is null || string.IsNullOrWhiteSpace(selectedState.ManifestPath) ||
            !File.Exists(selectedState.ManifestPath))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(selectedState.ManifestPath));
            var root = document.RootElement;
            // Exactly one contributed server is required; zero servers, several servers or a
            // non-array value yields null.
            if (!root.TryGetProperty("contributes", out var contributes) ||
                !contributes.TryGetProperty("mcpServers", out var servers) ||
                servers.ValueKind != JsonValueKind.Array ||
                servers.GetArrayLength() != 1)
            {
                return null;
            }

            var server = servers[0];
            var args = server.TryGetProperty("args", out var argsElement) && argsElement.ValueKind == JsonValueKind.Array
                ? argsElement.EnumerateArray().Select(item => item.GetString() ?? "").ToArray()
                : [];
            // The source identity comes from the install state rather than the manifest, and a
            // missing transport defaults to "stdio".
            return new McpServerProposal(
                "synthetic-package",
                selectedState.ModuleId,
                selectedState.Version,
                selectedState.PackageDigest,
                ReadString(server, "transport") ?? "stdio",
                ReadString(server, "command"),
                args,
                ReadString(server, "url"),
                ReadNames(server, "env"),
                ReadNames(server, "headers"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static string? ReadString(JsonElement value, string name)
    {
        return value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    /// <summary>
    /// Only the property names of the env or headers object are kept and their values are
    /// discarded, so {"TOKEN": "x"} gives ["TOKEN"].
    /// </summary>
    private static string[] ReadNames(JsonElement value, string name)
    {
        return value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Object
            ? property.EnumerateObject().Select(property => property.Name).ToArray()
            : [];
    }
}
