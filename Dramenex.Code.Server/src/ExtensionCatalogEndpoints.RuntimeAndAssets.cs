/*
 * Serves the runtime and asset side of extension management: resolving the acting account,
 * starting, stopping and restarting installed extensions, serving package files and tracking
 * mutations as background tasks. Authorization first checks for an authorized account context in
 * HttpContext.Items and only then validates the bearer header. Mutations that go through
 * TrackExtensionOperationAsync are written as a "running" task, run one at a time per home
 * directory and extension id through a gate map shared across requests, and then written again
 * with a final status. Asset requests resolve a package root, either the install directory or the
 * catalog manifest's directory, and serve a file only if its normalized path stays under that
 * root. Catalog lookups rebuild the source list and scan every catalog extension for the first
 * usable match.
 */
using Dramenex.Auth;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Http.HttpResults;
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using Microsoft;

namespace Dramenex.Code.Server;

/// <summary>Catalog, package, and source registry endpoints.</summary>
internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// Returns either an account id or an error result, never both. The action argument only
    /// changes the wording of the error message. A header token must validate, carry an account id
    /// and hold the "sessions:write" scope.
    /// </summary>
    private static (string? AccountId, IResult? Error) ResolveUninstallActor(HttpContext http, string action = "uninstall")
    {
        // The "as" cast yields null when the item is absent or of another type, so the code falls
        // through to header validation.
        var authorized = http.Items["dramenex.auth-v3.authorized-context"] as AuthorizedAccountContext;
        if (authorized is not null && !string.IsNullOrWhiteSpace(authorized.AccountId))
        {
            return ((string?)authorized.AccountId, (IResult?)null);
        }
        // An absent header becomes an empty string here, so the blank check catches both a missing
        // and an empty header.
        var header = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header))
        {
            return (null, Results.Json(new { error = "missing_authorization", message = $"Host-wide extension {action} requires an authorized account." }, JsonOptions, statusCode: StatusCodes.Status401Unauthorized));
        }
        try
        {
            var auth = http.RequestServices.GetRequiredService<DeviceAuthService>();
            var claims = auth.ValidateBearer(header);
            // A token that validates but has no account id is treated as unauthenticated (401),
            // not as forbidden.
            if (string.IsNullOrWhiteSpace(claims.AccountId))
            {
                return (null, Results.Json(new { error = "missing_authorization", message = $"Host-wide extension {action} requires an authorized account." }, JsonOptions, statusCode: StatusCodes.Status401Unauthorized));
            }
            // The scope match is ordinal, so "Sessions:Write" would not count.
            if (!claims.Scopes.Contains("sessions:write", StringComparer.Ordinal))
            {
                return (null, Results.Json(new { error = "insufficient_scope", message = $"Host-wide extension {action} requires an authorized account." }, JsonOptions, statusCode: StatusCodes.Status403Forbidden));
            }
            return (claims.AccountId, (IResult?)null);
        }
        catch (DeviceAuthException exception)
        {
            // Validation failures keep the exception's own code and message and are always
            // reported as 401.
            return (null, Results.Json(new { error = exception.Code, message = exception.Message }, JsonOptions, statusCode: StatusCodes.Status401Unauthorized));
        }
    }
    /// <summary>
    /// A shared 409 body for when a running extension process could not be stopped before a
    /// destructive change.
    /// </summary>
    private static IResult LocalRuntimeQuiescenceFailure(string error) => Results.Json(new
    {
        error,
        message = "The local extension process could not be safely stopped; no destructive state change was applied.",
    }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
    /// <summary>
    /// Disables every enabled deployment on a target-cell component, one machine at a time, and
    /// writes the install state after each attempt. It returns null when all succeed or none exist,
    /// and otherwise returns the first error, leaving the machines processed before it as already
    /// recorded.
    /// </summary>
    private static async Task<IResult?> DisableTargetDeploymentsAsync(
        string homeDir,
        HttpContext http,
        ModuleInstallDetails details,
        CancellationToken ct)
    {
        var state = details.State;
        // The list is taken once up front, so replacing state inside the loop does not change what
        // is visited. A target component with two enabled machines yields two entries.
        var deployments = state.Components
            .Where((component) => string.Equals(component.Cell, "target", StringComparison.OrdinalIgnoreCase))
            .SelectMany((component) => component.TargetMachines
                .Where((target) => target.Enabled && !string.IsNullOrWhiteSpace(target.MachineId))
                .Select((target) => (ComponentId: component.ComponentId, MachineId: target.MachineId)))
            .ToArray();
        foreach (var deployment in deployments)
        {
            // Details are rebuilt from the latest state so each materializer call sees the changes
            // written by earlier iterations.
            var currentDetails = details with { State = state };
            // The component is looked up again in the current state, so a component with several
            // machines carries its earlier updates forward.
            var component = state.Components.First((candidate) => string.Equals(candidate.ComponentId, deployment.ComponentId, StringComparison.OrdinalIgnoreCase));
            var resolution = await ResolveTargetMachineDeploymentAsync(homeDir, http, deployment.MachineId, ct).ConfigureAwait(false);
            if (resolution.Error is not null)
            {
                // A machine that cannot be resolved stops the loop, and no state is written for
                // it.
                return resolution.Error;
            }
            var materializer = new ModuleTargetDeploymentMaterializer(TargetDeploymentsRoot(homeDir), transport: resolution.Transport);
            var disabled = await materializer.SetTargetAsync(currentDetails, component, resolution.Target!, false, ct).ConfigureAwait(false);
            var updated = UpdateTargetComponent(component, disabled);
            state = state with
            {
                Components = state.Components.Select((candidate) => string.Equals(candidate.ComponentId, deployment.ComponentId, StringComparison.OrdinalIgnoreCase)
                    ? updated
                    : candidate).ToArray(),
            };
            // The state is written before the status check, so a failed attempt is still recorded
            // on disk.
            await WriteInstallStateAsync(details.StatePath, state, ct).ConfigureAwait(false);
            // Any status other than "disabled" (case-insensitive) counts as failure and ends the
            // loop with a 409.
            if (!string.Equals(disabled.Status, "disabled", StringComparison.OrdinalIgnoreCase))
            {
                return Results.Json(new
                {
                    error = "target_uninstall_failed",
                    message = disabled.Message,
                    machine_id = deployment.MachineId,
                }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
            }
        }
        return null;
    }
    /// <summary>
    /// Only Start is checked against install state, in this order: not installed (404),
    /// quarantined, disabled, missing consent (all 409), then activation. Stop and Restart go
    /// straight to the supervisor.
    /// </summary>
    private static async Task<IResult> RunInstalledExtensionAsync(string homeDir, string extensionId, ExtensionRuntimeAction action, CancellationToken ct)
    {
        var supervisor = CreateSupervisor(homeDir);
        if (action is ExtensionRuntimeAction.Start)
        {
            var details = await CreateLifecycle(homeDir).GetDetailsAsync(extensionId, ct: ct).ConfigureAwait(false);
            if (details is null)
            {
                return Results.Json(new { error = "extension_not_installed" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
            }
            // Either the status string or the quarantine flag alone is enough to block a start.
            if (string.Equals(details.State.Status, "quarantined", StringComparison.OrdinalIgnoreCase) || details.State.Quarantine.Quarantined)
            {
                return Results.Json(new { error = "extension_quarantined", message = "This extension is quarantined and cannot be started." }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
            }
            if (string.Equals(details.State.Status, "disabled", StringComparison.OrdinalIgnoreCase))
            {
                return Results.Json(new { error = "extension_disabled", message = "This extension is disabled and cannot be started." }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
            }
            // Both the accepted runtime policy and consent for the declared permissions are
            // required. Failing either one returns the same consent_required error.
            if (!details.State.RuntimePolicy.Accepted || !ModulePackageLifecycle.HasConsentForActivation(details.State, details.State.Permissions))
            {
                return Results.Json(new { error = "consent_required", message = "Accept required grants before the package can become active. Missing or denied grants stay installed-disabled." }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
            }
            // With consent in place the start is the consented activation: the package digest
            // becomes the active subject its contributions are invoked under.
            var activation = await CreateLifecycle(homeDir).ActivateAsync(extensionId, ct: ct).ConfigureAwait(false);
            // A failed activation returns its lifecycle result as 409, and the supervisor is never
            // asked to start.
            if (!activation.Succeeded) return LifecycleResult(activation);
        }
        // Any enum value outside the three handled ones throws instead of returning a result.
        var result = action switch
        {
            ExtensionRuntimeAction.Start => await supervisor.StartAsync(extensionId, ct: ct).ConfigureAwait(false),
            ExtensionRuntimeAction.Stop => await supervisor.StopAsync(extensionId, ct: ct).ConfigureAwait(false),
            ExtensionRuntimeAction.Restart => await supervisor.RestartAsync(extensionId, ct: ct).ConfigureAwait(false),
            _ => throw new InvalidOperationException($"Unsupported extension runtime action '{action}'."),
        };
        return RuntimeResult(result);
    }
    /// <summary>
    /// Reads logs from the supervisor and maps success to 200 and failure to 409, like the other
    /// runtime actions.
    /// </summary>
    private static async Task<IResult> GetInstalledExtensionLogsAsync(string homeDir, string extensionId, CancellationToken ct)
    {
        var result = await CreateSupervisor(homeDir).GetLogsAsync(extensionId, ct: ct).ConfigureAwait(false);
        return RuntimeResult(result);
    }
    /// <summary>
    /// Serves a file from the installed package directory. Traversal is blocked by normalizing the
    /// combined path and requiring it to start with the root plus a separator. With root /h/ext/a,
    /// "../b/x.js" becomes /h/ext/b/x.js and fails. The separator also stops a sibling such as
    /// /h/ext/ab from matching.
    /// </summary>
    private static async Task<IResult> ServeInstalledExtensionAssetAsync(string homeDir, HttpContext http, string extensionId, string assetPath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(assetPath))
        {
            return Results.BadRequest(new { error = "asset_path_required" });
        }
        var lifecycle = CreateLifecycle(homeDir);
        var details = await lifecycle.GetDetailsAsync(extensionId, ct: ct).ConfigureAwait(false);
        if (details is null)
        {
            return Results.Json(new { error = "extension_not_installed" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        }
        var packageRoot = Path.GetFullPath(details.InstallDirectory);
        // Only forward slashes are converted here, while the catalog variant below also converts
        // backslashes.
        var relative = assetPath.Replace('/', Path.DirectorySeparatorChar);
        var candidate = Path.GetFullPath(Path.Combine(packageRoot, relative));
        var rootWithSeparator = packageRoot.EndsWith(Path.DirectorySeparatorChar) ? packageRoot : packageRoot + Path.DirectorySeparatorChar;
        // The prefix test ignores case. A path equal to the root itself has no trailing separator
        // and is rejected, as are directories, since File.Exists is false for them.
        if (!candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) || !File.Exists(candidate))
        {
            return Results.NotFound();
        }

        // OnStarting sets the header just before the response headers are sent, so it applies to
        // the file result returned below. "cross-origin" lets pages on other origins embed these
        // assets.
        http.Response.OnStarting(() =>
        {
            http.Response.Headers["Cross-Origin-Resource-Policy"] = "cross-origin";
            return Task.CompletedTask;
        });
        // Range processing lets clients fetch partial content, for example when seeking in large
        // files.
        return Results.File(candidate, GetExtensionAssetContentType(candidate), enableRangeProcessing: true);
    }
    /// <summary>
    /// Wraps an extension mutation in a background task record for the caller's account. A
    /// "running" snapshot with revision 1 is stored first. The work then runs under the
    /// per-extension gate, and a revision 2 snapshot is written with the final status. Exceptions
    /// are recorded as failed and then rethrown.
    /// </summary>
    private static async Task<IResult> TrackExtensionOperationAsync(
        string homeDir,
        HttpContext http,
        Dramenex.Auth.DeviceAuthService auth,
        BackgroundTaskStore tasks,
        string extensionId,
        string operation,
        Func<CancellationToken, Task<IResult>> execute,
        CancellationToken ct)
    {
        // Authorization happens before any task record exists, so rejected callers leave no trace
        // in the task store.
        var authorization = ResolveTaskAccount(http, auth);
        if (authorization.Error is not null)
        {
            return authorization.Error;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The "N" format gives 32 hex digits without hyphens, for example
        // "task_extension_install_<32 hex>".
        var taskId = $"task_extension_{operation}_{Guid.NewGuid():N}";
        await tasks.UpsertAsync(
            authorization.AccountId!,
            new BackgroundTaskSnapshot(
                taskId,
                "extension." + operation,
                extensionId,
                null,
                null,
                null,
                null,
                null,
                "running",
                $"{Capitalize(operation)} extension: {extensionId}",
                $"Extension {operation} is running.",
                null,
                null,
                null,
                null,
                false,
                null,
                null,
                now,
                now,
                now,
                null,
                1,
                null,
                null,
                CanRetry: false),
            "server",
            cancellationToken: ct).ConfigureAwait(false);
        try
        {
            var result = await RunExtensionMutationSerializedAsync(homeDir, extensionId, execute, ct).ConfigureAwait(false);
            // A result that exposes no status code counts as 200, and anything below 400 is
            // success. For operation "install", a 409 records "failed" with code
            // "extension_install_failed".
            var statusCode = (result as IStatusCodeHttpResult)?.StatusCode ?? StatusCodes.Status200OK;
            var success = statusCode < StatusCodes.Status400BadRequest;
            var completed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await tasks.UpsertAsync(
                authorization.AccountId!,
                new BackgroundTaskSnapshot(
                    taskId,
                    "extension." + operation,
                    extensionId,
                    null,
                    null,
                    null,
                    null,
                    null,
                    success ? "succeeded" : "failed",
                    $"{Capitalize(operation)} extension: {extensionId}",
                    success ? $"Extension {operation} completed." : $"Extension {operation} failed.",
                    null,
                    null,
                    null,
                    null,
                    false,
                    null,
                    success ? null : "extension_" + operation + "_failed",
                    now,
                    now,
                    completed,
                    completed,
                    2,
                    null,
                    null,
                    CanRetry: false),
                "server",
                cancellationToken: CancellationToken.None).ConfigureAwait(false);
            return result;
        }
        catch
        {
            var completed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await tasks.UpsertAsync(
                authorization.AccountId!,
                new BackgroundTaskSnapshot(
                    taskId,
                    "extension." + operation,
                    extensionId,
                    null,
                    null,
                    null,
                    null,
                    null,
                    "failed",
                    $"{Capitalize(operation)} extension: {extensionId}",
                    $"Extension {operation} failed.",
                    null,
                    null,
                    null,
                    null,
                    false,
                    null,
                    "extension_" + operation + "_failed",
                    now,
                    now,
                    completed,
                    completed,
                    2,
                    null,
                    null,
                    CanRetry: false),
                "server",
                cancellationToken: CancellationToken.None).ConfigureAwait(false);
            // The original exception is rethrown after recording, so callers still see the
            // failure.
            throw;
        }
    }
    /// <summary>
    /// Authorizes task tracking. An account context already in Items wins. Otherwise the bearer
    /// must validate and either hold "sessions:write" or be allowed "integrations.manage" on its
    /// own account. Authorization errors map to 403 and token errors to 401.
    /// </summary>
    private static (string? AccountId, IResult? Error) ResolveTaskAccount(HttpContext http, Dramenex.Auth.DeviceAuthService auth)
    {
        if (http.Items["dramenex.auth-v3.authorized-context"] is Dramenex.Auth.AuthorizedAccountContext authorized
            && !string.IsNullOrWhiteSpace(authorized.AccountId))
        {
            return (authorized.AccountId, null);
        }
        try
        {
            var claims = auth.ValidateBearer(http.Request.Headers.Authorization.ToString());
            // The authorization check runs even when the scope alone would be enough, so its
            // exceptions can reject the request first.
            var authorization = http.RequestServices.GetRequiredService<Dramenex.Auth.ApplicationAuthorizationService>()
                .Authorize(claims, "integrations.manage", Dramenex.Auth.AuthorizationResource.ForAccount(claims.AccountId));
            if (!claims.Scopes.Contains("sessions:write", StringComparer.Ordinal)
                && !authorization.Allows("integrations.manage"))
            {
                return (null, Results.Json(new { error = "insufficient_scope" }, statusCode: StatusCodes.Status403Forbidden));
            }
            // The returned id comes from the authorization result rather than directly from the
            // token claims.
            return (authorization.AccountId, null);
        }
        catch (Dramenex.Auth.AccountAuthorizationException exception)
        {
            return (null, Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: StatusCodes.Status403Forbidden));
        }
        catch (Dramenex.Auth.DeviceAuthException exception)
        {
            return (null, Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: StatusCodes.Status401Unauthorized));
        }
    }
    /// <summary>
    /// Upper-cases only the first character, so "install" becomes "Install". An empty string is
    /// returned unchanged.
    /// </summary>
    private static string Capitalize(string value) => value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];
    /// <summary>
    /// Runs an operation with at most one concurrent caller per key. The key joins the full home
    /// path and the trimmed extension id with a newline, so different homes or extensions proceed
    /// in parallel. Gates are created on first use and stay in the shared map.
    /// </summary>
    private static async Task<T> RunExtensionMutationSerializedAsync<T>(
        string homeDir,
        string extensionId,
        Func<CancellationToken, Task<T>> operation,
        CancellationToken ct)
    {
        var key = Path.GetFullPath(homeDir) + "\n" + extensionId.Trim();
        var gate = ExtensionMutationGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        // The wait sits outside try, so a cancelled wait throws without releasing a slot it never
        // acquired.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await operation(ct).ConfigureAwait(false);
        }
        finally
        {
            // Release in finally frees the gate even when the operation throws, so later mutations
            // of the same extension are not blocked.
            gate.Release();
        }
    }
    /// <summary>
    /// Serves a file from a catalog package whose root is the manifest's directory. Sources are not
    /// refreshed, and the same containment test as installed assets applies.
    /// </summary>
    private static async Task<IResult> ServeCatalogExtensionAssetAsync(string homeDir, HttpContext http, string extensionId, string assetPath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(assetPath))
        {
            return Results.BadRequest(new { error = "asset_path_required" });
        }
        var resolution = await ResolveCatalogItemAsync(homeDir, extensionId, ct, refreshSources: false).ConfigureAwait(false);
        if (resolution is null)
        {
            return Results.Json(new { error = "extension_not_found" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        }
        var packageRoot = Path.GetDirectoryName(resolution.Value.ManifestPath);
        // GetDirectoryName can return null or empty for a path with no directory part, and that is
        // treated as not found.
        if (string.IsNullOrWhiteSpace(packageRoot))
        {
            return Results.NotFound();
        }
        var packageRootFull = Path.GetFullPath(packageRoot);
        var relative = assetPath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        var candidate = Path.GetFullPath(Path.Combine(packageRootFull, relative));
        var rootWithSeparator = packageRootFull.EndsWith(Path.DirectorySeparatorChar) ? packageRootFull : packageRootFull + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) || !File.Exists(candidate))
        {
            return Results.NotFound();
        }

        http.Response.OnStarting(() =>
        {
            http.Response.Headers["Cross-Origin-Resource-Policy"] = "cross-origin";
            return Task.CompletedTask;
        });
        return Results.File(candidate, GetExtensionAssetContentType(candidate), enableRangeProcessing: true);
    }

    /// <summary>
    /// Chooses the content type from the lower-cased extension, so "App.MJS" gives
    /// "text/javascript". Unknown extensions fall back to "application/octet-stream".
    /// </summary>
    private static string GetExtensionAssetContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".js" or ".mjs" => "text/javascript",
        ".css" => "text/css",
        ".json" => "application/json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".wasm" => "application/wasm",
        _ => "application/octet-stream",
    };
    /// <summary>
    /// Maps lifecycle success to 200 and any failure to 409, with the whole result as the body.
    /// </summary>
    private static IResult LifecycleResult(ModuleLifecycleResult result)
        => Results.Json(result, JsonOptions, statusCode: result.Succeeded ? StatusCodes.Status200OK : StatusCodes.Status409Conflict);
    private static IResult RuntimeResult(ModuleRuntimeOperationResult result)
        => Results.Json(result, JsonOptions, statusCode: result.Succeeded ? StatusCodes.Status200OK : StatusCodes.Status409Conflict);
    /// <summary>
    /// Rebuilds the source list, optionally refreshing it, merges registry sources with default
    /// ones and returns the first extension whose id matches case-insensitively, that has a
    /// manifest path and a source, and whose manifest exists on disk. Returns null if none qualify.
    /// </summary>
    private static async Task<CatalogItemResolution?> ResolveCatalogItemAsync(string homeDir, string itemId, CancellationToken ct, bool refreshSources = true, bool requireInstallable = false)
    {
        await BuildSourceListAsync(homeDir, refreshSources, ct).ConfigureAwait(false);
        var registrySources = await SourceRegistry(homeDir).ReadAsync(ct).ConfigureAwait(false);
        var sources = MergeSources(registrySources, FindDefaultSources());
        foreach (var extension in await ReadAllCatalogExtensionsAsync(homeDir, sources, ct).ConfigureAwait(false))
        {
            // With requireInstallable set, entries not marked installable are skipped and a later
            // duplicate id can still match.
            if (!string.Equals(extension.Id, itemId, StringComparison.OrdinalIgnoreCase) || extension.ManifestPath is null || extension.Source is null
                || (requireInstallable && !extension.Install.Installable))
            {
                continue;
            }
            // Relative manifest paths are resolved against the source's local root.
            var manifestPath = Path.IsPathFullyQualified(extension.ManifestPath)
                ? extension.ManifestPath
                : Path.GetFullPath(Path.Combine(extension.Source.LocalRoot, extension.ManifestPath));
            if (!File.Exists(manifestPath))
            {
                // A missing manifest file skips only this entry, so the scan continues to later
                // entries with the same id.
                continue;
            }
            // The source id match is ordinal. When no merged source matches, the name falls back
            // to the id and the kind is derived from the local root.
            var source = sources.FirstOrDefault((candidate) => candidate.Id == extension.Source.Id);
            return new CatalogItemResolution(
                extension,
                manifestPath,
                source?.Name ?? extension.Source.Id,
                extension.Source.LocalRoot,
                source?.Kind ?? ResolveSourceKindForRoot(sources, homeDir, extension.Source.LocalRoot));
        }
        return null;
    }

    /// <summary>
    /// Returns a 409 only when the installed package's source URL resolves to a local path and some
    /// registry source marked Unavailable yields a non-blank kind for that path. Otherwise it
    /// returns null so the caller proceeds.
    /// </summary>
    private static async Task<IResult?> InstalledCatalogSourceUnavailableAsync(string homeDir, string? installedSourceUrl, CancellationToken ct)
    {
        if (!TryResolveCatalogLocalPath(installedSourceUrl, out var installedSourcePath))
        {
            return null;
        }
        var registrySources = await SourceRegistry(homeDir).ReadAsync(ct).ConfigureAwait(false);
        // Each source is tested alone, so the kind lookup answers whether that one source covers
        // the installed path. The first match is reported.
        var unavailable = registrySources.FirstOrDefault((source) =>
            source.Status == CatalogSourceStatus.Unavailable
            && !string.IsNullOrWhiteSpace(ResolveSourceKindForRoot(new[] { source }, homeDir, installedSourcePath)));
        return unavailable is null
            ? null
            : Results.Json(new
        {
            error = "catalog_source_unavailable",
            source_id = unavailable.Id,
            source_name = unavailable.Name,
            source_status = unavailable.Status.ToString(),
            message = unavailable.StatusMessage ?? "The installed package's catalog source is unavailable.",
        }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
    }
}
