/*
 * Turns a module manifest into the list of components a host must place and launch. Themes, and
 * manifests whose runtime kind ModuleRuntimeKinds reports as runtime-free, yield no components. A
 * manifest with no declared components yields one implicit "default" server component built from
 * the manifest's own runtime, entry, requires and capabilities. Otherwise each declared component
 * is resolved on its own: blank or empty fields fall back to manifest values or to defaults keyed
 * on the normalized cell, launch mode comes from cell and entry command, and the component id
 * becomes an install subdirectory name that is valid as a file name.
 */
using System.IO;

namespace Dramenex.ServiceCatalog;

public static class ModuleComponentResolver
{
    public static IReadOnlyList<ResolvedModuleComponent> Resolve(ModuleManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // The "theme" match ignores case, so "Theme" also yields no components.
        if (string.Equals(manifest.Kind, "theme", StringComparison.OrdinalIgnoreCase) ||
            ModuleRuntimeKinds.IsRuntimeFree(manifest.Runtime.Kind))
            return Array.Empty<ResolvedModuleComponent>();

        // The implicit component gets an empty install subdirectory, so it installs at the module
        // root, and a required server placement that is enabled by default.
        if (manifest.Components.Count == 0)
        {
            return new[]
            {
                new ResolvedModuleComponent(
                    "default",
                    "server",
                    "server",
                    manifest.Runtime.Kind,
                    manifest.Runtime.Version,
                    manifest.Entry,
                    manifest.Requires,
                    manifest.Capabilities,
                    ResolveLaunchMode("server", manifest.Entry),
                    "",
                    new ModuleComponentPlacementDeclaration { Kind = "server", Required = true },
                    true)
            };
        }

        // Declared components keep their manifest order in the result.
        return manifest.Components.Select(component => ResolveComponent(manifest, component)).ToArray();
    }

    /// <summary>
    /// Only "local" counts; "declarative" and "target-machine" components are not started by a
    /// local process.
    /// </summary>
    public static bool IsLocallyLaunchable(string launchMode)
        => string.Equals(launchMode, "local", StringComparison.OrdinalIgnoreCase);

    private static ResolvedModuleComponent ResolveComponent(ModuleManifest manifest, ModuleComponentDeclaration component)
    {
        // The cell is normalized first because scope, launch mode, placement kind and default
        // enablement are all chosen from it.
        var cell = NormalizeCell(component.Cell);
        var runtimeKind = !string.IsNullOrWhiteSpace(component.Runtime)
            ? component.Runtime.Trim()
            : manifest.Runtime.Kind;
        // The entry is taken as a whole: if the component's command is blank, the manifest's full
        // entry is used, including its args and working directory.
        var entry = !string.IsNullOrWhiteSpace(component.Entry.Command)
            ? component.Entry
            : manifest.Entry;
        var scope = string.IsNullOrWhiteSpace(component.Scope)
            ? DefaultScopeForCell(cell)
            : component.Scope.Trim();
        // An empty list inherits the manifest's list, so a component cannot declare fewer
        // requirements or capabilities than the manifest by leaving them empty.
        var requires = component.Requires.Count > 0 ? component.Requires : manifest.Requires;
        var capabilities = component.Capabilities.Count > 0 ? component.Capabilities : manifest.Capabilities;
        var launchMode = ResolveLaunchMode(cell, entry);
        // A blank id gives an empty subdirectory, which places the component at the module root.
        var installSubdirectory = string.IsNullOrWhiteSpace(component.Id) ? "" : SafeSegment(component.Id);
        // A missing placement becomes an empty declaration, so its kind falls back to the cell
        // default.
        var placement = NormalizePlacement(cell, component.Placement ?? new ModuleComponentPlacementDeclaration());
        var defaultEnabled = ResolveDefaultEnabled(cell, placement, component.DefaultEnabled);

        return new ResolvedModuleComponent(
            component.Id,
            cell,
            scope,
            runtimeKind,
            manifest.Runtime.Version,
            entry,
            requires,
            capabilities,
            launchMode,
            installSubdirectory,
            placement,
            defaultEnabled);
    }

    /// <summary>
    /// Matching happens after trimming and lowercasing, so " Client " becomes "client", while any
    /// unknown value becomes "server".
    /// </summary>
    private static string NormalizeCell(string cell)
        => cell.Trim().ToLowerInvariant() switch
        {
            "server" => "server",
            "client" => "client",
            "target" => "target",
            _ => "server"
        };

    private static string DefaultScopeForCell(string cell)
        => cell switch
        {
            "client" => "user",
            "target" => "machine",
            _ => "server"
        };

    /// <summary>
    /// A target cell takes precedence over the command. Otherwise a command of "echo", trimmed and
    /// in any case, marks a declarative component with nothing to run.
    /// </summary>
    private static string ResolveLaunchMode(string cell, ModuleEntry entry)
    {
        if (string.Equals(cell, "target", StringComparison.OrdinalIgnoreCase))
            return "target-machine";
        if (string.Equals(entry.Command.Trim(), "echo", StringComparison.OrdinalIgnoreCase))
            return "declarative";
        return "local";
    }

    private static ModuleComponentPlacementDeclaration NormalizePlacement(string cell, ModuleComponentPlacementDeclaration placement)
    {
        // A blank kind takes the cell default; any other kind is only trimmed.
        var kind = string.IsNullOrWhiteSpace(placement.Kind)
            ? DefaultPlacementKindForCell(cell)
            : NormalizePlacementKind(placement.Kind);
        // The with-expression replaces only Kind and keeps Required, DefaultEnabled and any other
        // placement fields.
        return placement with { Kind = kind };
    }

    /// <summary>
    /// Matching is case-sensitive, and unknown values are returned as they are, so the only change
    /// made is trimming; "currentmachine" stays lowercase.
    /// </summary>
    public static string NormalizePlacementKind(string kind)
    {
        var normalized = string.IsNullOrWhiteSpace(kind) ? "" : kind.Trim();
        return normalized switch
        {
            "server" => "server",
            "user" => "user",
            "workspace" => "workspace",
            "session" => "session",
            "currentMachine" => "currentMachine",
            "selectedMachines" => "selectedMachines",
            "allMachines" => "allMachines",
            _ => normalized
        };
    }

    private static string DefaultPlacementKindForCell(string cell)
        => cell switch
        {
            "client" => "user",
            "target" => "selectedMachines",
            _ => "server"
        };

    /// <summary>
    /// Precedence runs from the component flag to the placement flag to the cell. Non-target cells
    /// default to enabled. Target cells default to enabled only for allMachines or currentMachine,
    /// so a selectedMachines target defaults to false.
    /// </summary>
    private static bool ResolveDefaultEnabled(string cell, ModuleComponentPlacementDeclaration placement, bool? componentDefault)
    {
        if (componentDefault.HasValue)
            return componentDefault.Value;
        if (placement.DefaultEnabled.HasValue)
            return placement.DefaultEnabled.Value;
        if (!string.Equals(cell, "target", StringComparison.OrdinalIgnoreCase))
            return true;
        return placement.Kind is "allMachines" or "currentMachine";
    }

    private static string SafeSegment(string value)
    {
        // Each character that is invalid in a file name becomes '-', and the result is then
        // trimmed; for example "api/v2" becomes "api-v2".
        var safe = new string(value.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch).ToArray()).Trim();
        // A blank result, or one made only of dots such as "." or "..", becomes "component", so
        // the segment never names the current or parent directory.
        return string.IsNullOrWhiteSpace(safe) || safe.All(ch => ch == '.') ? "component" : safe;
    }
}
