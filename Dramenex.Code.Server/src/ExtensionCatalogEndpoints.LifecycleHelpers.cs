/*
 * Supports the extension catalog endpoints. It finds which catalog source owns a catalog root, and
 * turns stored module install state into installed-item, component and install-plan records. It
 * also reads contributions and account-grant data from the verified manifest of record. It builds
 * lifecycle, supervisor, preview and recovery objects, all rooted under the home directory's
 * "modules" and "catalog/staging" folders. For deployment it resolves a target machine as either
 * the local daemon, found from files in the home directory, or a remote machine reached through
 * the daemon control router after account checks. Posted manifests are validated here as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Extensions.Broker;
using Dramenex.ExtensionHost;
using Dramenex.Roaming;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>Derive the catalog source kind that owns the given catalog root by checking
    /// whether the root matches the source's resolved path.</summary>
    private static string ResolveSourceKindForRoot(
        IReadOnlyList<CatalogSource> sources,
        string homeDir,
        string catalogRoot)
    {
        // The root is made absolute once so that each candidate path below is compared with the
        // same fully resolved form.
        var normalizedRoot = Path.GetFullPath(catalogRoot);
        // Sources are checked in list order and the first match wins. Each source is tried first
        // as a literal local path and then as its git cache checkout.
        foreach (var source in sources)
        {
            // Local source: resolve the literal filesystem path.
            if (TryResolveCatalogLocalPath(source.Url, out var localPath) &&
                TryApplySourceSubfolder(localPath, source.Subfolder, out var localResolved) &&
                PathsEqual(localResolved, normalizedRoot))
            {
                return source.Kind;
            }

            // Git source: resolve the cached checkout path.
            var cachePath = Path.Combine(
                GitCacheRoot(homeDir),
                source.Id);

            // The git candidate is GitCacheRoot(homeDir) joined with the source id, with the
            // optional subfolder applied. For example, the id "core" with the subfolder "pkgs"
            // yields <cache root>/core/pkgs.
            if (TryApplySourceSubfolder(cachePath, source.Subfolder, out var resolved) &&
                PathsEqual(resolved, normalizedRoot))
            {
                return source.Kind;
            }
        }

        // No registered source owns this root; the kind is unknown.
        return "";
    }

    /// <summary>
    /// Both sides are made absolute, trailing '/' and '\' are stripped, and the results are
    /// compared ordinally ignoring case. So "/x/Cat/" and "/x/cat" count as equal.
    /// </summary>
    private static bool PathsEqual(string a, string b) =>
        string.Equals(
            Path.GetFullPath(a).TrimEnd('/', '\\'),
            Path.GetFullPath(b).TrimEnd('/', '\\'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This overload is used where no contributes block has been read, so the item carries a null
    /// contributes value.
    /// </summary>
    private static ExtensionInstalledItem ToInstalledExtension(ModuleInstallDetails details) =>
        ToInstalledExtension(details, contributes: null);

    private static ExtensionInstalledItem ToInstalledExtension(
        ModuleInstallDetails details,
        JsonElement? contributes)
    {
        var state = details.State;
        // The result is null whenever the package fails the activation and digest checks below, so
        // installed items can omit grant data without failing.
        var accountGrantAuthority = BuildAccountGrantAuthority(state, details.InstallDirectory);
        // The record is positional, so argument order must match its declaration. The flag after
        // SourceKind is true only when the source name is not a built-in provider source.
        return new(
            state.ModuleId,
            state.Name,
            state.Description,
            state.Version,
            state.Status,
            state.Runtime,
            state.RuntimeState.Status,
            state.RuntimeState.ProcessId,
            state.RuntimeState.Message,
            state.RuntimeState.HealthStatus,
            state.RuntimeState.LastHealthCheckAt,
            state.RuntimeState.LogPath,
            details.StatePath,
            details.InstallDirectory,
            state.Capabilities,
            state.Permissions,
            state.RuntimePolicy,
            state.ConfigSchema,
            state.Config,
            state.Components.Select(ToInstalledComponent).ToArray(),
            ToInstallPlan(state),
            state.InstalledAt,
            state.Artifact.TrustStatus,
            state.SourceKind,
            !BuiltInProviderPolicy.IsBuiltInSource(state.SourceName),
            contributes,
            InstalledManifestOfRecord.Inspect(state, details.InstallDirectory),
            accountGrantAuthority);
    }

    /// <summary>
    /// Reads the digest-verified manifest of record and summarizes its identifiers and permissions.
    /// The returned summary contains no paths or manifest bytes.
    /// </summary>
    private static ExtensionAccountGrantAuthority? BuildAccountGrantAuthority(
        ModuleInstallState state,
        string installDirectory)
    {
        // A summary is produced only when the install is activatable, the recorded package digest
        // equals the active digest exactly, and that digest parses.
        if (!InstalledPackageAuthority.IsActivatable(state) ||
            !string.Equals(state.PackageDigest, state.ActiveDigest, StringComparison.Ordinal) ||
            !PackageDigest.TryParse(state.PackageDigest, out var packageDigest))
            return null;
        // Verification and bundle building can fail on missing files, access errors or malformed
        // JSON. Those listed failures return null instead of breaking the caller's listing.
        try
        {
            var authority = InstalledPackageAuthority.Verify(state, installDirectory);
            var bundles = InstalledPackageBundles.Build(authority);
            // An ordinal set removes duplicate ids that appear under more than one contribution
            // category.
            var componentIds = new HashSet<string>(StringComparer.Ordinal);
            // Contributions are expected to be an object that maps category names to arrays of
            // objects. Any other shape, a non-array category, or an entry without a non-empty
            // string "id" is skipped.
            if (authority.Record.Contributions.ValueKind == JsonValueKind.Object)
            {
                foreach (var category in authority.Record.Contributions.EnumerateObject())
                {
                    if (category.Value.ValueKind != JsonValueKind.Array)
                        continue;
                    foreach (var contribution in category.Value.EnumerateArray())
                    {
                        if (contribution.ValueKind == JsonValueKind.Object &&
                            contribution.TryGetProperty("id", out var id) &&
                            id.ValueKind == JsonValueKind.String &&
                            id.GetString() is { Length: > 0 } identifier)
                        {
                            componentIds.Add(identifier);
                        }
                    }
                }
            }
            // Component ids are sorted ordinally so the output order does not depend on manifest
            // order. Each permission is marked accepted when its id is in the bundle's
            // InstallAccepted set.
            return new ExtensionAccountGrantAuthority(
                packageDigest.Value,
                componentIds.OrderBy(id => id, StringComparer.Ordinal).ToArray(),
                bundles.Permissions.Select(permission => new ExtensionAccountGrantPermission(
                    permission.Id,
                    permission.Scope,
                    permission.Reason,
                    bundles.InstallAccepted.Contains(permission.Id))).ToArray());
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or
                System.IO.FileNotFoundException or
                System.IO.IOException or
                UnauthorizedAccessException or
                JsonException)
        {
            return null;
        }
    }

    /// <summary>Read the contributes block from the active version's manifest on disk.
    /// Returns null when the manifest is missing or has no contributes block.</summary>
    internal static async Task<JsonElement?> ReadInstalledContributesAsync(
        ModuleInstallDetails details, CancellationToken ct)
    {
        // When a manifest of record is required, contributions come only from the verified record.
        // A verification failure returns null and does not fall back to the manifest file path.
        if (InstalledManifestOfRecord.IsRequired(details.State))
        {
            try
            {
                // Clone gives an element that stays usable after the document that backs the
                // verified record is gone.
                var clone = InstalledPackageAuthority
                    .Verify(details.State, details.InstallDirectory).Record.Contributions.Clone();
                return clone;
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or
                    System.IO.FileNotFoundException or
                    System.IO.IOException or
                    UnauthorizedAccessException or
                    System.Text.Json.JsonException)
            {
                return null;
            }
        }

        try
        {
            // Otherwise the manifest is read from the path stored in the install state.
            var manifest = await ModuleManifestReader.ReadFileAsync(
                details.State.ManifestPath, ct).ConfigureAwait(false);
            // Only an object-valued "contributes" entry is returned. Listed read and parse errors
            // are swallowed, and the method then returns null.
            if (manifest.Extensions?.TryGetValue("contributes", out var contrib) == true
                && contrib.ValueKind == JsonValueKind.Object)
                return contrib.Clone();
        }
        catch (Exception exception) when (
            exception is System.IO.IOException or
                System.IO.FileNotFoundException or
                UnauthorizedAccessException or
                System.Text.Json.JsonException)
        {
        }
        return null;
    }

    /// <summary>
    /// Flattens one component's install state and runtime state into the API component record,
    /// keeping the field order the record constructor expects.
    /// </summary>
    private static ExtensionInstalledComponent ToInstalledComponent(ModuleComponentInstallState component)
    {
        return new(
            component.ComponentId,
            component.Cell,
            component.Scope,
            component.Runtime,
            component.LaunchMode,
            component.Command,
            component.Args,
            component.Requires,
            component.Capabilities,
            component.Placement,
            component.DefaultEnabled,
            component.Enabled,
            component.TargetMachines,
            component.RuntimeState.Status,
            component.RuntimeState.ProcessId,
            component.RuntimeState.Message,
            component.RuntimeState.LogPath);
    }

    /// <summary>
    /// The plan is enabled unless the module status is "disabled", compared ignoring case. A
    /// component placement is active only when the component is enabled and its runtime status is
    /// not "failed".
    /// </summary>
    private static ExtensionInstallPlan ToInstallPlan(ModuleInstallState state)
    {
        return new(
            state.ModuleId,
            !string.Equals(state.Status, "disabled", StringComparison.OrdinalIgnoreCase),
            state.Components
                .Select(component => new ExtensionInstalledComponentPlacement(
                    component.ComponentId,
                    component.Cell,
                    component.Scope,
                    component.Enabled && !string.Equals(
                        component.RuntimeState.Status,
                        "failed",
                        StringComparison.OrdinalIgnoreCase),
                    TargetMachineIds(component),
                    state.InstalledAt,
                    state.Version,
                    component.Placement,
                    component.TargetMachines))
                .ToArray());
    }

    /// <summary>
    /// Explicit targets are enabled entries with non-blank machine ids, deduplicated ignoring case.
    /// For example, A enabled, a enabled and B disabled give ["A"]. With no explicit targets, an
    /// enabled "target" cell placed on "allMachines" yields ["*"]; anything else yields an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<string> TargetMachineIds(ModuleComponentInstallState component) =>
        component.TargetMachines
            .Where(target => target.Enabled)
            .Select(target => target.MachineId)
            .Where(machineId => !string.IsNullOrWhiteSpace(machineId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray() is { Length: > 0 } explicitTargets
                ? explicitTargets
                : string.Equals(component.Cell, "target", StringComparison.OrdinalIgnoreCase) &&
                    component.Enabled &&
                    string.Equals(
                        component.Placement.Kind,
                        "allMachines",
                        StringComparison.OrdinalIgnoreCase)
                        ? ["*"]
                        : [];

    /// <summary>
    /// The staging path here is the same folder that InstallStagingRoot returns.
    /// </summary>
    private static PackageInstallPreviewPlanner CreatePreviewPlanner(string homeDir)
    {
        return new(
            ModulesRoot(homeDir),
            stagingRoot: Path.Combine(homeDir, "catalog", "staging"));
    }

    /// <summary>
    /// When a request context is given, the broker, contribution coordinator and account data come
    /// from its services. The broker falls back to the home-based broker, while the other two stay
    /// null if they are not available.
    /// </summary>
    private static ModuleLifecycleManager CreateLifecycle(string homeDir, HttpContext? http = null)
    {
        var modulesRoot = ModulesRoot(homeDir);
        var broker = http?.RequestServices.GetService(typeof(IExtensionCapabilityBroker)) as IExtensionCapabilityBroker
            ?? ExtensionCapabilityBrokers.ForHome(homeDir);
        var contributions = http?.RequestServices.GetService(
            typeof(IInstalledWasmContributionCoordinator)) as IInstalledWasmContributionCoordinator;
        var accountData = http?.RequestServices.GetService(
            typeof(IInstalledPackageAccountData)) as IInstalledPackageAccountData;
        return new ModuleLifecycleManager(
            modulesRoot,
            broker: broker,
            contributionCoordinator: contributions,
            accountData: accountData);
    }

    /// <summary>
    /// The supervisor gets its own lifecycle manager and resolves the broker the same way. The wasm
    /// component host is wrapped lazily, so it is constructed only when first needed.
    /// </summary>
    private static ModuleRuntimeSupervisor CreateSupervisor(string homeDir, HttpContext? http = null)
    {
        var modulesRoot = ModulesRoot(homeDir);
        var lifecycleManager = CreateLifecycle(homeDir, http);
        var broker = http?.RequestServices.GetService(typeof(IExtensionCapabilityBroker)) as IExtensionCapabilityBroker
            ?? ExtensionCapabilityBrokers.ForHome(homeDir);
        return new ModuleRuntimeSupervisor(
            modulesRoot,
            lifecycleManager,
            capabilityBroker: broker,
            wasmComponentHost: new LazyWasmComponentHost(() => new ExtensionHostWasmComponentHost(
                null,
                ExtensionSidecarRegistries.ForHome(homeDir))));
    }

    private static string ModulesRoot(string homeDir) => Path.Combine(homeDir, "modules");

    private static string InstallStagingRoot(string homeDir) => Path.Combine(homeDir, "catalog", "staging");

    /// <summary>
    /// Recovers interrupted install transactions, using the same modules and staging roots as
    /// installation.
    /// </summary>
    private static Task<IReadOnlyList<ModuleInstallRecoveryResult>> RecoverInstallTransactionsAsync(
        string homeDir,
        CancellationToken ct)
    {
        return new ModuleInstallRunner().RecoverAsync(
            ModulesRoot(homeDir),
            InstallStagingRoot(homeDir),
            ct);
    }

    private static string TargetDeploymentsRoot(string homeDir) =>
        Path.Combine(homeDir, "target-deployments");

    private static async Task<ExtensionTargetDeploymentResolution> ResolveTargetMachineDeploymentAsync(
        string homeDir,
        HttpContext http,
        string machineId,
        CancellationToken ct)
    {
        // The trimmed id is used both for the local comparison and in every target or transport
        // built below.
        var requestedMachineId = machineId.Trim();
        var localMachineId = await ReadLocalMachineIdAsync(homeDir, ct).ConfigureAwait(false);
        // A case-insensitive match with the local machine id deploys into this home directory
        // directly. No transport is needed, and the daemon ports and reachability come from the
        // local state file.
        if (string.Equals(localMachineId, requestedMachineId, StringComparison.OrdinalIgnoreCase))
        {
            var (controlPort, daemonLoopbackApiPort, daemonLoopbackApiBearerToken, daemonReachable) =
                await ReadLocalDaemonTargetStateAsync(homeDir, ct).ConfigureAwait(false);
            return new ExtensionTargetDeploymentResolution(
                Target: new ModuleTargetMachineDeploymentTarget(
                    requestedMachineId,
                    homeDir,
                    null,
                    controlPort,
                    daemonReachable,
                    daemonLoopbackApiPort,
                    string.IsNullOrWhiteSpace(daemonLoopbackApiBearerToken)
                        ? null
                        : new ModuleTargetDaemonLoopbackCredential(daemonLoopbackApiBearerToken),
                    false),
                Transport: null,
                Error: null,
                ErrorCode: null);
        }

        // If DeviceAuthService cannot be resolved, the caller gets a 401 "authentication_required"
        // instead of an exception.
        DeviceAuthService deviceAuth;
        try
        {
            deviceAuth = http.RequestServices.GetRequiredService<DeviceAuthService>();
        }
        catch (InvalidOperationException)
        {
            return TargetResolutionError(
                "authentication_required",
                "A signed-in account is required to deploy an extension to a remote machine.",
                StatusCodes.Status401Unauthorized);
        }
        // An authorization error from ResolveTaskAccount is returned as is. A blank account id
        // with no error becomes a plain unauthorized result.
        var (accountId, authorizationError) = ResolveTaskAccount(http, deviceAuth);
        if (authorizationError is not null || string.IsNullOrWhiteSpace(accountId))
            return new ExtensionTargetDeploymentResolution(
                null,
                null,
                authorizationError ?? Results.Unauthorized(),
                "authentication_required");
        try
        {
            // The machine must be registered to the signed-in account; otherwise the result is a
            // 404 "machine_not_found".
            var belongs = await deviceAuth.MachineBelongsToAuthorizedAccountAsync(
                accountId,
                requestedMachineId,
                ct).ConfigureAwait(false);
            if (!belongs)
                return TargetResolutionError(
                    "machine_not_found",
                    "The selected machine is not registered to this account.",
                    StatusCodes.Status404NotFound);
        }
        catch (DeviceAuthException exception)
        {
            // Device auth failures keep their own code and message but are always reported as 401.
            return TargetResolutionError(
                exception.Code,
                exception.Message,
                StatusCodes.Status401Unauthorized);
        }

        // The remote daemon must currently be reachable through the control router for this
        // account and machine; otherwise the result is a 503 "daemon_unreachable".
        var control = http.RequestServices.GetRequiredService<DaemonControlRouter>();
        if (!control.IsReachable(
            homeDir: homeDir,
            accountId: accountId,
            machineId: requestedMachineId))
        {
            return TargetResolutionError(
                "daemon_unreachable",
                "The selected machine daemon is not connected.",
                StatusCodes.Status503ServiceUnavailable);
        }

        // A remote target has no home directory or ports and is marked reachable. Deployment calls
        // go through the brokered transport bound to this account and machine.
        return new ExtensionTargetDeploymentResolution(
            Target: new ModuleTargetMachineDeploymentTarget(
                requestedMachineId,
                null,
                null,
                null,
                true,
                null,
                null,
                true),
            Transport: new BrokeredModuleTargetDeploymentTransport(
                control,
                homeDir,
                accountId,
                requestedMachineId),
            Error: null,
            ErrorCode: null);
    }

    /// <summary>
    /// The error body is JSON {code, message} with the given status, and ErrorCode repeats the code
    /// so callers can branch without reading the body.
    /// </summary>
    private static ExtensionTargetDeploymentResolution TargetResolutionError(
        string code,
        string message,
        int statusCode) =>
        new(
            Target: null,
            Transport: null,
            Error: Results.Json(
                new { code, message },
                JsonOptions,
                statusCode: statusCode),
            ErrorCode: code);

    /// <summary>
    /// Reads settings.json and prefers a non-blank string "machineId", then the capitalized
    /// "MachineId". Values that are not strings or are blank are ignored.
    /// </summary>
    private static async Task<string?> ReadLocalMachineIdAsync(string homeDir, CancellationToken ct)
    {
        var settingsPath = Path.Combine(homeDir, "settings.json");
        try
        {
            if (File.Exists(settingsPath))
            {
                using var document = JsonDocument.Parse(
                    await File.ReadAllTextAsync(settingsPath, ct).ConfigureAwait(false));
                if (document.RootElement.TryGetProperty("machineId", out var machineId) &&
                    machineId.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(machineId.GetString()))
                {
                    return machineId.GetString();
                }
                if (document.RootElement.TryGetProperty("MachineId", out var legacyMachineId) &&
                    legacyMachineId.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(legacyMachineId.GetString()))
                {
                    return legacyMachineId.GetString();
                }
            }
        }
        catch (JsonException)
        {
            // Malformed settings JSON returns null directly and skips the "local" fallback below.
            return null;
        }
        // When no id was found, the presence of daemon.state.json alone makes the local machine id
        // "local".
        return File.Exists(Path.Combine(homeDir, "daemon.state.json")) ? "local" : null;
    }

    private static async Task<(int? ControlPort, int? DaemonLoopbackApiPort, string? DaemonLoopbackApiBearerToken, bool? DaemonReachable)>
        ReadLocalDaemonTargetStateAsync(
            string homeDir,
            CancellationToken ct)
    {
        var statePath = Path.Combine(homeDir, "daemon.state.json");
        // With no state file there is nothing to ping, so every value is null and the daemon
        // counts as unreachable.
        if (!File.Exists(statePath))
            return (null, null, null, false);

        // Each field is optional. A missing key, or a port that is not a 32-bit integer, leaves
        // that value null.
        int? controlPort = null;
        int? daemonLoopbackApiPort = null;
        string? daemonLoopbackApiBearerToken = null;
        string? controlServerBearerToken = null;
        try
        {
            using var document = JsonDocument.Parse(
                await ModuleInstallStateFile.ReadAllTextAsync(statePath, ct).ConfigureAwait(false));
            if (document.RootElement.TryGetProperty("httpPort", out var port) &&
                port.TryGetInt32(out var parsedPort))
            {
                controlPort = parsedPort;
            }
            if (document.RootElement.TryGetProperty("daemonLoopbackApiPort", out var daemonLoopbackApiPortElement) &&
                daemonLoopbackApiPortElement.TryGetInt32(out var parsedDaemonLoopbackApiPort))
            {
                daemonLoopbackApiPort = parsedDaemonLoopbackApiPort;
            }
            if (document.RootElement.TryGetProperty("daemonLoopbackApiBearerToken", out var daemonLoopbackApiBearerTokenElement) &&
                daemonLoopbackApiBearerTokenElement.ValueKind == JsonValueKind.String)
            {
                daemonLoopbackApiBearerToken = daemonLoopbackApiBearerTokenElement.GetString();
            }
            if (document.RootElement.TryGetProperty("controlServerBearerToken", out var controlServerBearerTokenElement) &&
                controlServerBearerTokenElement.ValueKind == JsonValueKind.String)
            {
                controlServerBearerToken = controlServerBearerTokenElement.GetString();
            }
        }
        catch (JsonException)
        {
            // Malformed state JSON discards everything read and reports the daemon as unreachable.
            return (null, null, null, false);
        }

        // Without a positive control port no ping is attempted, but any loopback API values that
        // were read are still returned.
        if (controlPort is not > 0)
            return (controlPort, daemonLoopbackApiPort, daemonLoopbackApiBearerToken, false);

        try
        {
            // The ping is capped at two seconds and still honors the caller's cancellation.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"http://127.0.0.1:{controlPort}/ping");
            // The Authorization header is added only when the state file held a non-blank control
            // server token.
            if (!string.IsNullOrWhiteSpace(controlServerBearerToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer",
                    controlServerBearerToken);
            }
            // Reachable means the POST to /ping returned a success status. Timeouts, connection
            // failures and the other listed exceptions report unreachable while keeping the parsed
            // values.
            using var response =
                await DaemonPingHttpClient.SendAsync(request, timeout.Token).ConfigureAwait(false);
            return (
                controlPort,
                daemonLoopbackApiPort,
                daemonLoopbackApiBearerToken,
                response.IsSuccessStatusCode);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return (controlPort, daemonLoopbackApiPort, daemonLoopbackApiBearerToken, false);
        }
    }

    /// <summary>
    /// A manifest that parses returns 200 with the validity flag, the normalized item and each
    /// validation error as a path and message. A JSON parse failure returns 400 with the path
    /// "json", and IO or invalid-operation failures return 400 with the path "manifest".
    /// </summary>
    private static IResult ValidateManifest(JsonElement body)
    {
        try
        {
            var manifest = ModuleManifestReader.ReadJson(body.GetRawText());
            var validation = new ModuleManifestValidator().Validate(manifest);
            // The raw request body is passed alongside the parsed manifest, with both remaining
            // context arguments null.
            var item = NormalizeManifest(manifest, null, null, body);
            return Results.Json(
                new
                {
                    valid = validation.IsValid,
                    item,
                    errors = validation.Errors.Select(e => new { path = e.Path, message = e.Message }).ToArray(),
                },
                JsonOptions);
        }
        catch (JsonException exception)
        {
            return Results.Json(
                new
                {
                    valid = false,
                    errors = new[] { new { path = "json", message = exception.Message } },
                },
                JsonOptions,
                statusCode: StatusCodes.Status400BadRequest);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            return Results.Json(
                new
                {
                    valid = false,
                    errors = new[] { new { path = "manifest", message = exception.Message } },
                },
                JsonOptions,
                statusCode: StatusCodes.Status400BadRequest);
        }
    }
}
