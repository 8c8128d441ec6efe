/*
 * Builds a start plan for each component of an installed module: an ordered list of checked steps
 * with warnings and errors that a supervisor can act on. Components come from the install state
 * when it records any; otherwise they come from resolving the manifest through
 * ModuleComponentResolver and turning each result into install state with a computed working
 * directory. Target-machine components get a handoff step and skip all local checks. Other
 * components are checked for module status, runtime policy, configuration, runtime, working
 * directory and command, and dramenex-server-module commands are rewritten to a resolved host
 * command. The final launch step is Ready only when no errors were collected.
 */
using System.IO;

namespace Dramenex.ServiceCatalog;

internal static class ModuleComponentStartPlanner
{
    public static async Task<IReadOnlyList<ModuleComponentStartPlan>> BuildComponentStartPlansAsync(
        ModuleInstallState state,
        ModuleManifest? manifest,
        string installDirectory,
        ModuleConfigDeclaration configSchema,
        ModuleConfigState config,
        DateTimeOffset generatedAt,
        CancellationToken ct)
    {
        // Recorded components take precedence and the manifest is used only when none exist; with
        // no recorded components and a null manifest, there are no plans.
        var components = state.Components.Count > 0
            ? state.Components
            : manifest is null
                ? Array.Empty<ModuleComponentInstallState>()
                : ModuleComponentResolver.Resolve(manifest)
                    .Select(component => ToInstallState(component, installDirectory, manifest.Health.Path))
                    .ToArray();

        if (components.Count == 0)
            return Array.Empty<ModuleComponentStartPlan>();

        var plans = new List<ModuleComponentStartPlan>();
        foreach (var component in components)
        {
            // Nothing is awaited, so this check between components is the only point where the
            // work can be cancelled.
            ct.ThrowIfCancellationRequested();
            // The manifest path comes from the install state and is needed to resolve
            // dramenex-server-module commands.
            plans.Add(BuildComponentStartPlan(state, component, configSchema, config, generatedAt, state.ManifestPath));
        }

        return plans;
    }

    private static ModuleComponentInstallState ToInstallState(
        ResolvedModuleComponent component,
        string installDirectory,
        string healthPath)
    {
        // Kind and version are packed with a single space, and ParseRuntimeKind later splits on
        // the first space; for example "node" and "20" become "node 20", which parses back to
        // "node".
        var runtime = string.IsNullOrWhiteSpace(component.RuntimeVersion)
            ? component.RuntimeKind
            : component.RuntimeKind + " " + component.RuntimeVersion;
        // Enabled starts equal to DefaultEnabled, and every component shares the manifest-level
        // health path.
        return new ModuleComponentInstallState
        {
            ComponentId = component.ComponentId,
            Cell = component.Cell,
            Scope = component.Scope,
            Runtime = runtime,
            LaunchMode = component.LaunchMode,
            InstallSubdirectory = component.InstallSubdirectory,
            Command = component.Entry.Command,
            Args = component.Entry.Args,
            WorkingDirectory = ResolveWorkingDirectory(installDirectory, component.Entry.WorkingDirectory, component.InstallSubdirectory),
            HealthPath = healthPath,
            Requires = component.Requires,
            Capabilities = component.Capabilities,
            Placement = component.Placement,
            DefaultEnabled = component.DefaultEnabled,
            Enabled = component.DefaultEnabled
        };
    }

    private static ModuleComponentStartPlan BuildComponentStartPlan(
        ModuleInstallState state,
        ModuleComponentInstallState component,
        ModuleConfigDeclaration configSchema,
        ModuleConfigState config,
        DateTimeOffset generatedAt,
        string manifestPath)
    {
        // These lists are filled in place by the ModuleLifecycleManager helpers and by the
        // server-module resolution below.
        var errors = new List<string>();
        var warnings = new List<string>();
        var steps = new List<ModuleStartPlanStep>();
        // Local copies are kept because the server-module resolution can replace them through ref,
        // and the returned plan reports the replaced values.
        var command = component.Command;
        var args = component.Args;
        var workingDirectory = component.WorkingDirectory;

        if (string.Equals(component.LaunchMode, "target-machine", StringComparison.OrdinalIgnoreCase))
            steps.Add(new ModuleStartPlanStep(
                "Target machine handoff",
                $"Component '{component.ComponentId}' is bound to the {component.Cell} component slot and will be materialized on a target machine.",
                ModuleStartPlanStepStatus.Ready));

        // Target-machine plans return here with only the handoff step: no status, policy, config
        // or command checks run, so these plans carry no errors and no launch step.
        if (string.Equals(component.LaunchMode, "target-machine", StringComparison.OrdinalIgnoreCase))
        {
            return new ModuleComponentStartPlan(
                component.ComponentId,
                component.Cell,
                component.Scope,
                component.Runtime,
                component.LaunchMode,
                component.Command,
                component.Args,
                component.WorkingDirectory,
                component.HealthPath,
                component.Requires,
                steps,
                warnings,
                errors,
                generatedAt);
        }

        // Failed checks do not stop the method; every later check still runs, so a plan lists all
        // its problems at once.
        if (string.Equals(state.Status, "quarantined", StringComparison.OrdinalIgnoreCase) || state.Quarantine.Quarantined)
            errors.Add("Module is quarantined.");
        if (string.Equals(state.Status, "disabled", StringComparison.OrdinalIgnoreCase))
            errors.Add("Module is disabled.");
        if (!state.RuntimePolicy.Accepted)
            errors.Add("Runtime policy has not been accepted.");

        ModuleLifecycleManager.AddConfigurationStep(configSchema, config, errors, steps);

        var runtimeKind = ParseRuntimeKind(component.Runtime);
        ModuleLifecycleManager.AddRuntimeStep(runtimeKind, component.Runtime, errors, steps);
        // A wasm component has no process command; its digest stands in for the command, and a
        // blank digest both blocks the step and adds an error.
        if (ModuleRuntimeKinds.IsWasmComponent(runtimeKind))
        {
            steps.Add(new ModuleStartPlanStep("Resolve working directory", workingDirectory, ModuleStartPlanStepStatus.Ready));
            steps.Add(new ModuleStartPlanStep(
                "Resolve command",
                string.IsNullOrWhiteSpace(component.Digest)
                    ? "wasm-component requires a component digest."
                    : "ExtensionHostSupervisor digest " + component.Digest,
                string.IsNullOrWhiteSpace(component.Digest) ? ModuleStartPlanStepStatus.Blocked : ModuleStartPlanStepStatus.Pending));
            if (string.IsNullOrWhiteSpace(component.Digest))
                errors.Add("Component '" + component.ComponentId + "' is missing a digest.");
        }
        else
        {
            // The parent of the working directory is passed first; for a root path
            // GetDirectoryName returns null, and the directory itself is used instead.
            ModuleLifecycleManager.AddWorkingDirectoryStep(Path.GetDirectoryName(workingDirectory) ?? workingDirectory, workingDirectory, errors, steps);
            // Resolution runs before the command step so that the step checks the rewritten
            // command and working directory.
            ApplyDramenexServerModuleResolution(manifestPath, ref command, ref args, ref workingDirectory, component.Cell, errors, steps);
            ModuleLifecycleManager.AddCommandStep(command, workingDirectory, errors, warnings, steps);
        }
        // The launch status counts every error collected so far, including status, policy and
        // configuration errors.
        steps.Add(new ModuleStartPlanStep(
            ModuleRuntimeKinds.IsWasmComponent(runtimeKind) ? "Launch wasm component" : "Launch component process",
            errors.Count == 0 ? "Ready for local supervisor launch." : "Blocked until component checks pass.",
            errors.Count == 0 ? ModuleStartPlanStepStatus.Ready : ModuleStartPlanStepStatus.Blocked));

        return new ModuleComponentStartPlan(
            component.ComponentId,
            component.Cell,
            component.Scope,
            component.Runtime,
            component.LaunchMode,
            command,
            args,
            workingDirectory,
            component.HealthPath,
            component.Requires,
            steps,
            warnings,
            errors,
            generatedAt);
    }

    /// <summary>
    /// For example, install "/opt/m", subdirectory "api" and working directory "bin" give
    /// "/opt/m/api/bin". A fully qualified working directory ignores the base, and a blank one uses
    /// the base itself.
    /// </summary>
    private static string ResolveWorkingDirectory(string installDirectory, string configuredWorkingDirectory, string installSubdirectory)
    {
        var baseDirectory = string.IsNullOrWhiteSpace(installSubdirectory)
            ? installDirectory
            : Path.Combine(installDirectory, installSubdirectory);
        if (string.IsNullOrWhiteSpace(configuredWorkingDirectory))
            return Path.GetFullPath(baseDirectory);
        return Path.IsPathFullyQualified(configuredWorkingDirectory)
            ? Path.GetFullPath(configuredWorkingDirectory)
            : Path.GetFullPath(Path.Combine(baseDirectory, configuredWorkingDirectory));
    }

    /// <summary>
    /// Returns the text before the first space, the whole string if there is none, or "" when the
    /// input is blank.
    /// </summary>
    private static string ParseRuntimeKind(string runtime)
    {
        if (string.IsNullOrWhiteSpace(runtime))
            return "";
        var space = runtime.IndexOf(' ', StringComparison.Ordinal);
        return space < 0 ? runtime : runtime.Substring(0, space);
    }

    /// <summary>
    /// The ref values are replaced only after a successful resolution; on failure they keep their
    /// original values, and an error plus a Blocked step are added.
    /// </summary>
    internal static void ApplyDramenexServerModuleResolution(
        string manifestPath,
        ref string command,
        ref IReadOnlyList<string> args,
        ref string workingDirectory,
        string cell,
        ICollection<string> errors,
        ICollection<ModuleStartPlanStep> steps)
    {
        // Commands that are not dramenex-server-module pass through unchanged.
        if (!ModuleServerModuleCommandResolver.IsDramenexServerModuleCommand(command))
            return;

        if (string.IsNullOrWhiteSpace(manifestPath))
        {
            errors.Add("Module manifest path is missing; dramenex-server-module cannot be resolved.");
            steps.Add(new ModuleStartPlanStep("Resolve dramenex-server-module host", "Manifest path is missing.", ModuleStartPlanStepStatus.Blocked));
            return;
        }

        // A null result means the host script could not be located.
        var resolution = ModuleServerModuleCommandResolver.TryResolve(manifestPath, args);
        if (resolution is null)
        {
            errors.Add("dramenex-server-module host was not found. Set DRAMENEX_SERVER_REPO or install dramenex-server next to the catalog repo.");
            steps.Add(new ModuleStartPlanStep(
                "Resolve dramenex-server-module host",
                "Could not locate packages/dramenex-server/sources/moduleHost/runServerModule.ts.",
                ModuleStartPlanStepStatus.Blocked));
            return;
        }

        command = resolution.Command;
        args = resolution.Args;
        workingDirectory = resolution.WorkingDirectory;
        // The hint depends only on the component's cell.
        var materializationHint = ModuleServerModuleCommandResolver.ResolveAspireMaterializationHint(cell);
        // The step text shows the tsx invocation with the full manifest path; the launch itself
        // uses the resolved command and args set above.
        steps.Add(new ModuleStartPlanStep(
            "Resolve dramenex-server-module host",
            "tsx " + resolution.RunServerModuleScriptPath + " --manifest " + Path.GetFullPath(manifestPath),
            ModuleStartPlanStepStatus.Ready));
        steps.Add(new ModuleStartPlanStep(
            "Aspire materialization hint",
            $"{materializationHint} (AspireMaterializationHints in Dramenex.Hosting)",
            ModuleStartPlanStepStatus.Ready));
    }
}
