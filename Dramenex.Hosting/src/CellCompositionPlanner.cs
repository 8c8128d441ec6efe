/*
 * Turns either a module manifest or a stored install state into a CellCompositionPlan with one
 * component plan for each resolved or stored component. BuildFromManifest takes components from
 * ModuleComponentResolver and derives runtime text, working directory and log path itself.
 * BuildFromInstallState copies those from each stored component and only generates a log path when
 * none was recorded. Both paths share the helpers for the database request, the sorted environment
 * variable names, the health endpoint and the materialization hint, so the same requirements list
 * gives the same names and endpoints either way. Everything is static and keeps no state.
 */
using System.IO;
using Dramenex.ServiceCatalog;

namespace Dramenex.Hosting;

public static class CellCompositionPlanner
{
    /// <summary>
    /// Every component plan starts from these three names, whatever its config or requirements.
    /// </summary>
    private static readonly string[] BaseEnvVarNames =
        ["DRAMENEX_MODULE_ID", "DRAMENEX_MODULE_VERSION", "DRAMENEX_MODULE_LOG_PATH"];

    public static CellCompositionPlan BuildFromManifest(ModuleManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // multiComponent depends on the manifest's own Components list, not on how many components
        // the resolver returns, so an empty list gives no DRAMENEX_MODULE_COMPONENT_ID or
        // DRAMENEX_MODULE_CELL names.
        var components = ModuleComponentResolver.Resolve(manifest)
            .Select(component => MapResolvedComponent(
                manifest.Id,
                manifest.Health.Path,
                manifest.Config,
                component,
                multiComponent: manifest.Components.Count > 0))
            .ToArray();

        return new CellCompositionPlan(manifest.Id, manifest.Version, components);
    }

    public static CellCompositionPlan BuildFromInstallState(ModuleInstallState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // An install state with no stored components gives a plan with an empty component list.
        var components = state.Components.Count > 0
            ? state.Components.Select(component => MapInstallComponent(state, component)).ToArray()
            : [];

        return new CellCompositionPlan(state.ModuleId, state.Version, components);
    }

    private static CellComponentPlan MapResolvedComponent(
        string moduleId,
        string healthPath,
        ModuleConfigDeclaration configSchema,
        ResolvedModuleComponent component,
        bool multiComponent)
    {
        var runtime = FormatRuntime(component.RuntimeKind, component.RuntimeVersion);
        // The result is relative: the install subdirectory joined with the entry's working
        // directory.
        var workingDirectory = ResolveRelativeWorkingDirectory(component);
        var requires = component.Requires;
        ModulePrivateDatabaseRequest? database = BuildDatabaseRequest(requires);

        var envNames = CollectEnvVarNames(configSchema, requires, multiComponent);
        var endpoints = BuildEndpoints(healthPath, requires);
        var logPathHint = BuildLogPathHint(moduleId, component.ComponentId);

        return new CellComponentPlan(
            component.ComponentId,
            component.Cell,
            component.Scope,
            runtime,
            component.LaunchMode,
            ResolveMaterializationHint(component.Cell),
            component.Entry.Command,
            component.Entry.Args,
            workingDirectory,
            healthPath,
            envNames,
            endpoints,
            logPathHint,
            database);
    }

    private static CellComponentPlan MapInstallComponent(ModuleInstallState state, ModuleComponentInstallState component)
    {
        var requires = component.Requires;
        ModulePrivateDatabaseRequest? database = BuildDatabaseRequest(requires);
        // MapInstallComponent is only reached when state.Components.Count > 0, so multiComponent
        // is always true here and the component id and cell names are always added.
        var envNames = CollectEnvVarNames(state.ConfigSchema, requires, multiComponent: state.Components.Count > 0);
        var endpoints = BuildEndpoints(component.HealthPath, requires);
        // A log path already recorded in the runtime state wins over the generated hint.
        var logPathHint = !string.IsNullOrWhiteSpace(component.RuntimeState.LogPath)
            ? component.RuntimeState.LogPath
            : BuildLogPathHint(state.ModuleId, component.ComponentId);

        return new CellComponentPlan(
            component.ComponentId,
            component.Cell,
            component.Scope,
            component.Runtime,
            component.LaunchMode,
            ResolveMaterializationHint(component.Cell),
            component.Command,
            component.Args,
            component.WorkingDirectory,
            component.HealthPath,
            envNames,
            endpoints,
            logPathHint,
            database);
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "Target" or an empty cell falls through to Server.
    /// </summary>
    private static string ResolveMaterializationHint(string cell) =>
        cell switch
        {
            "target" => AspireMaterializationHints.TargetWorker,
            "client" => AspireMaterializationHints.LocalClient,
            _ => AspireMaterializationHints.Server,
        };

    /// <summary>
    /// For example, kind "node" with version "20" gives "node 20", and a blank or null version
    /// returns the kind alone.
    /// </summary>
    private static string FormatRuntime(string runtimeKind, string? runtimeVersion)
    {
        if (string.IsNullOrWhiteSpace(runtimeVersion))
        {
            return runtimeKind;
        }

        return $"{runtimeKind} {runtimeVersion}";
    }

    /// <summary>
    /// For example, subdirectory "app" and entry directory " bin " give "app/bin" with the platform
    /// separator. Only the entry directory is trimmed, and a rooted entry directory makes
    /// Path.Combine drop the subdirectory. When both are blank, the result is "".
    /// </summary>
    private static string ResolveRelativeWorkingDirectory(ResolvedModuleComponent component)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(component.InstallSubdirectory))
        {
            parts.Add(component.InstallSubdirectory!);
        }

        if (!string.IsNullOrWhiteSpace(component.Entry.WorkingDirectory))
        {
            parts.Add(component.Entry.WorkingDirectory!.Trim());
        }

        return parts.Count == 0 ? "" : Path.Combine(parts.ToArray());
    }

    /// <summary>
    /// Both spellings match case-insensitively. This must agree with the check in
    /// CollectEnvVarNames, so the database request and DRAMENEX_MODULE_DATABASE always appear
    /// together.
    /// </summary>
    private static ModulePrivateDatabaseRequest? BuildDatabaseRequest(IReadOnlyList<string> requires)
    {
        var needsDatabase = requires.Any(requirement =>
            string.Equals(requirement, "relationalDb.module", StringComparison.OrdinalIgnoreCase)
            || string.Equals(requirement, "relationalDb", StringComparison.OrdinalIgnoreCase));

        return needsDatabase ? new ModulePrivateDatabaseRequest(Requested: true, Scope: "module") : null;
    }

    private static IReadOnlyList<string> CollectEnvVarNames(
        ModuleConfigDeclaration configSchema,
        IReadOnlyList<string> requires,
        bool multiComponent)
    {
        // Ordinal set semantics drop duplicates: config keys "api-key" and "API_KEY" both map to
        // DRAMENEX_MODULE_CONFIG_API_KEY, and that name is kept once.
        var names = new HashSet<string>(BaseEnvVarNames, StringComparer.Ordinal);
        if (multiComponent)
        {
            names.Add("DRAMENEX_MODULE_COMPONENT_ID");
            names.Add("DRAMENEX_MODULE_CELL");
        }

        foreach (var field in configSchema.Fields)
        {
            // Blank keys are skipped, so no bare DRAMENEX_MODULE_CONFIG_ name is produced.
            if (!string.IsNullOrWhiteSpace(field.Key))
            {
                names.Add(ConfigEnvVarName(field.Key));
            }
        }

        foreach (var requirement in requires)
        {
            // The prefix match ignores case, so "Secrets.Store" also counts.
            if (requirement.StartsWith("secrets.", StringComparison.OrdinalIgnoreCase))
            {
                // "secrets.store" gives DRAMENEX_MODULE_SECRET_STORE. A bare "secrets." has a
                // blank scope and adds nothing.
                var scope = requirement["secrets.".Length..];
                if (!string.IsNullOrWhiteSpace(scope))
                {
                    names.Add(SecretEnvVarName(scope));
                }
            }

            if (string.Equals(requirement, "relationalDb.module", StringComparison.OrdinalIgnoreCase)
                || string.Equals(requirement, "relationalDb", StringComparison.OrdinalIgnoreCase))
            {
                names.Add("DRAMENEX_MODULE_DATABASE");
            }
        }

        // Ordinal sorting keeps the output order independent of the order of the config fields and
        // requirements.
        return names.OrderBy(static name => name, StringComparer.Ordinal).ToArray();
    }

    private static IReadOnlyList<CellComponentEndpointPlan> BuildEndpoints(
        string? healthPath,
        IReadOnlyList<string> requires)
    {
        // A component gets no endpoint unless it has a non-blank health path or a "health"
        // requirement, matched without regard to case.
        if (string.IsNullOrWhiteSpace(healthPath)
            && !requires.Any(requirement => string.Equals(requirement, "health", StringComparison.OrdinalIgnoreCase)))
        {
            return [];
        }

        // A "health" requirement without a path defaults to "/health"; a path that is given is
        // trimmed.
        var path = string.IsNullOrWhiteSpace(healthPath) ? "/health" : healthPath.Trim();
        return
        [
            new CellComponentEndpointPlan("health", path, "http"),
        ];
    }

    private static string BuildLogPathHint(string moduleId, string componentId)
    {
        var moduleSegment = SanitizeFileSegment(moduleId);
        var componentSegment = SanitizeFileSegment(componentId);
        // For example, module "shop" with component "default" gives "logs/shop.log", and component
        // "api" gives "logs/shop-api.log". The comparison with "default" is case-sensitive.
        return componentSegment == "default"
            ? $"logs/{moduleSegment}.log"
            : $"logs/{moduleSegment}-{componentSegment}.log";
    }

    private static string ConfigEnvVarName(string key)
    {
        // "api-key" becomes DRAMENEX_MODULE_CONFIG_API_KEY. char.IsLetterOrDigit also accepts
        // non-ASCII letters, so they pass through unchanged.
        var sanitized = new string(key.Trim().ToUpperInvariant().Select(static ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        return $"DRAMENEX_MODULE_CONFIG_{sanitized}";
    }

    private static string SecretEnvVarName(string scope)
    {
        // Uses the same mapping as config keys: scope "db.main" gives
        // DRAMENEX_MODULE_SECRET_DB_MAIN.
        var sanitized = new string(scope.Trim().ToUpperInvariant().Select(static ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        return $"DRAMENEX_MODULE_SECRET_{sanitized}";
    }

    private static string SanitizeFileSegment(string value)
    {
        // Characters that are invalid in file names, such as '/', become '-' before trimming, so
        // "a/b" gives "a-b".
        var sanitized = new string(value.Select(static ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch).ToArray()).Trim();
        // A blank segment falls back to "module". A component id of "   " with module "shop"
        // therefore gives "logs/shop-module.log", because "module" is not "default".
        return string.IsNullOrWhiteSpace(sanitized) ? "module" : sanitized;
    }
}
