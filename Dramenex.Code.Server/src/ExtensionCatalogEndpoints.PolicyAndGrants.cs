/*
 * Serves the HTTP handlers that accept an installed extension's runtime policy, save its
 * configuration and manage per-account capability grants, with helpers for choosing and updating
 * target components and for writing module install state to disk. Policy acceptance verifies the
 * installed manifest and the requested grants, then stops the runtime and disables target
 * deployments before the lifecycle records the policy. Every grant handler first calls
 * ResolveGrantActor and returns its failure result unchanged; all but the session revoke then load
 * extension details. Grants are keyed by account, module id and active digest. Install state is
 * written to a unique temporary file that then replaces the destination, retrying while another
 * process holds it.
 */
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Auth;
using Dramenex.Daemon;
using Dramenex.Extensions.Abstractions;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// With a component id, the id is trimmed and matched case-insensitively, and the match must
    /// also sit in the "target" cell, so a same-named component in another cell gives null. Without
    /// an id, a component is returned only when exactly one target exists. With zero or two or
    /// more, the result is null and the caller must name one.
    /// </summary>
    private static ModuleComponentInstallState? SelectTargetComponent(
        IReadOnlyList<ModuleComponentInstallState> components, string componentId)
    {
        if (!string.IsNullOrWhiteSpace(componentId))
            return components.FirstOrDefault(component =>
                string.Equals(component.ComponentId, componentId.Trim(), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(component.Cell, "target", StringComparison.OrdinalIgnoreCase));

        var targetComponents = components.Where(component => string.Equals(component.Cell, "target", StringComparison.OrdinalIgnoreCase)).ToArray();
        return targetComponents.Length == 1 ? targetComponents[0] : null;
    }

    private static ModuleComponentInstallState UpdateTargetComponent(
        ModuleComponentInstallState component,
        ModuleComponentTargetMachineState targetState)
    {
        // Dropping any entry for the same machine id (case-insensitive) and then appending
        // targetState makes this an upsert, so the machine appears once in the result.
        var targets = component.TargetMachines
            .Where(target => !string.Equals(target.MachineId, targetState.MachineId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        targets.Add(targetState);
        var enabled = targets.Any(target => target.Enabled);
        // Because && binds tighter than ||, Enabled is true when any machine is enabled, or when
        // placement is allMachines or currentMachine and DefaultEnabled is set. Example: every
        // target disabled, placement "allMachines", DefaultEnabled true gives Enabled true;
        // placement "selected" gives false.
        var implicitTargetPolicy = component.Placement.Kind is "allMachines" or "currentMachine";

        return component with
        {
            Enabled = enabled || implicitTargetPolicy && component.DefaultEnabled,
            TargetMachines = targets
                .OrderBy(target => target.MachineId, StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };
    }

    private static async Task WriteInstallStateAsync(
        string statePath,
        ModuleInstallState state,
        CancellationToken ct)
    {
        // GetDirectoryName returns null for a root path, so the current directory is used instead.
        Directory.CreateDirectory(Path.GetDirectoryName(statePath) ?? ".");

        // The random suffix together with FileMode.CreateNew keeps concurrent writers from opening
        // the same temporary file; CreateNew throws rather than reuse an existing one.
        var temporaryPath = statePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // WriteThrough and the explicit flush push the JSON to disk, and the using block
            // closes the handle before the move, because an open handle on the source would make
            // the replace fail.
            await using (var stream = new FileStream(
                temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, state, Dramenex.ControlPlane.ControlPlaneJson.Options, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
            }

            await ReplaceFileWithSharingRetryAsync(temporaryPath, statePath, ct).ConfigureAwait(false);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. This cleanup only acts
            // when serialization, the move or cancellation failed, so no stray .tmp file is left.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    internal static async Task ReplaceFileWithSharingRetryAsync(
        string temporaryPath,
        string destinationPath,
        CancellationToken ct)
    {
        // Up to 40 attempts. The delay after each failure is 25 ms times the attempt number,
        // capped at 500 ms: 25, 50, … 475, then 500 from attempt 20 on. That is about 15.25 s of
        // waiting in all, and the delay also runs after the last attempt before the throw.
        const int maxAttempts = 40;
        Exception? lastSharingFailure = null;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                File.Move(temporaryPath, destinationPath, overwrite: true);
                return;
            }
            catch (IOException failure) when (Dramenex.Analytics.Db.LocalFileAccessRetry.IsSharingFailure(failure))
            {
                lastSharingFailure = failure;
            }
            catch (UnauthorizedAccessException failure)
            {
                lastSharingFailure = failure;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(500, 25 * attempt)), ct).ConfigureAwait(false);
        }
        // The last retried failure becomes the inner exception, so the cause stays visible to
        // callers.
        throw new IOException("Module state could not be replaced because another local process continued holding it.", lastSharingFailure);
    }

    /// <summary>
    /// Passes the request values to the lifecycle unchanged and maps its outcome to an HTTP result.
    /// </summary>
    private static async Task<IResult> ConfigureInstalledExtensionAsync(
        string homeDir, string extensionId, ExtensionConfigurationRequest request, CancellationToken ct)
    {
        var result = await CreateLifecycle(homeDir).SaveConfigurationAsync(
            extensionId, request.Values, ct: ct).ConfigureAwait(false);
        return LifecycleResult(result);
    }

    private static async Task<IResult> AcceptInstalledExtensionPolicyAsync(
        string homeDir,
        HttpContext http,
        string extensionId,
        AcceptPolicyRequest request,
        CancellationToken ct)
    {
        var lifecycle = CreateLifecycle(homeDir, http);
        var existing = await lifecycle.GetDetailsAsync(extensionId, ct: ct).ConfigureAwait(false);
        // Checks and quiescing apply only to an installed extension. When details are missing, the
        // request goes straight to AcceptRuntimePolicyAsync.
        if (existing is not null)
        {
            IReadOnlyList<string>? declaredPermissions;
            try
            {
                // The manifest-of-record check runs only when the install state requires one. A
                // blocking verdict returns 409 with the authority code.
                if (InstalledManifestOfRecord.IsRequired(existing.State))
                {
                    var authority = InstalledManifestOfRecord.Inspect(existing.State, existing.InstallDirectory);
                    if (authority.Blocks)
                        return Results.Json(new { error = "manifest_authority_refused", code = authority.Code }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
                }

                // Null means the manifest is not a shipped v2 manifest with schemaVersion 2, and
                // then requested grants are not checked against declarations.
                declaredPermissions = ReadVerifiedInstalledV2Permissions(existing.State, existing.InstallDirectory);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or JsonException)
            {
                return Results.Json(new { error = "manifest_authority_refused", message = "The installed permission declaration could not be verified." }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
            }

            if (declaredPermissions is not null)
            {
                // A null request or null grant list counts as no grants, so nothing can be
                // undeclared.
                var unknown = FindUndeclaredV2GrantIds(declaredPermissions, request?.CapabilityGrants);
                if (unknown.Count > 0)
                    return Results.Json(new { error = "permission_not_declared", ids = unknown }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
            }

            // The runtime is stopped and target deployments are disabled before the policy is
            // accepted. If either step fails, the handler returns without reaching
            // AcceptRuntimePolicyAsync.
            var runtimeStop = await CreateSupervisor(homeDir, http).StopAsync(extensionId, ct: ct).ConfigureAwait(false);
            if (!runtimeStop.Succeeded)
                return LocalRuntimeQuiescenceFailure("runtime_policy_quiescence_failed");
            var disableFailure = await DisableTargetDeploymentsAsync(
                homeDir, http, existing, ct).ConfigureAwait(false);
            if (disableFailure is not null) return disableFailure;
        }

        var result = await lifecycle.AcceptRuntimePolicyAsync(
            extensionId, request?.CapabilityGrants, ct: ct).ConfigureAwait(false);
        return LifecycleResult(result);
    }

    /// <summary>
    /// Lists requested capability identifiers that are not among the declared permissions.
    /// </summary>
    internal static IReadOnlyList<string> FindUndeclaredV2GrantIds(
        IEnumerable<string> declaredPermissions,
        IEnumerable<CapabilityGrant>? grants)
    {
        // Matching is ordinal and case-sensitive, and duplicates collapse. Example: declared
        // {"fs.read"} with grants fs.read, net, net gives ["net"].
        var declared = new HashSet<string>(declaredPermissions, StringComparer.Ordinal);
        return (grants ?? Array.Empty<CapabilityGrant>())
            .Select(grant => grant.Capability)
            .Where(capability => !declared.Contains(capability))
        .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    private static IReadOnlyList<string>? ReadVerifiedInstalledV2Permissions(
        ModuleInstallState state, string installDirectory)
    {
        // Null tells the caller to skip the declaration check: the origin is not "shipped-v2", or
        // the verified manifest's schemaVersion is missing, non-numeric or not 2.
        if (!string.Equals(state.ManifestOrigin, "shipped-v2", StringComparison.OrdinalIgnoreCase))
            return null;
        // A shipped v2 origin without a bound digest throws, and the policy handler turns that
        // into a 409.
        if (string.IsNullOrWhiteSpace(state.ManifestDigest))
            throw new InvalidOperationException("manifest-of-record-unbound");

        var record = InstalledManifestOfRecord.ReadVerified(state, installDirectory);
        using var document = JsonDocument.Parse(record.Json);
        var root = document.RootElement;
        if (!root.TryGetProperty("schemaVersion", out var schemaVersion) ||
            schemaVersion.ValueKind != JsonValueKind.Number ||
            schemaVersion.GetInt32() != 2)
            return null;
        // A missing permissions section, a non-object section or one without "requested" means
        // nothing is declared. The empty list then makes every requested grant undeclared.
        if (!root.TryGetProperty("permissions", out var permissions))
            return Array.Empty<string>();
        if (permissions.ValueKind != JsonValueKind.Object ||
            !permissions.TryGetProperty("requested", out var requested))
        {
            return Array.Empty<string>();
        }

        // Each requested entry supplies its id string. A non-array "requested" makes
        // EnumerateArray throw InvalidOperationException, which the policy handler maps to 409.
        return requested.EnumerateArray()
            .Select(permission => permission.GetProperty("id").GetString())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    private static async Task<IResult> UpsertAccountGrantAsync(
        string homeDir, HttpContext http, string extensionId, AccountGrantRequest request, CancellationToken ct)
    {
        var actor = ResolveGrantActor(http);
        if (actor.Failure is not null) return actor.Failure;
        var details = await CreateLifecycle(homeDir).GetDetailsAsync(extensionId, ct: ct).ConfigureAwait(false);
        if (details is null) return Results.Json(new { error = "extension_not_found" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        // Grants are bound to the active digest, so a package with no package digest or no active
        // digest cannot receive one.
        if (string.IsNullOrWhiteSpace(details.State.PackageDigest) || string.IsNullOrWhiteSpace(details.State.ActiveDigest))
            return Results.Json(new { error = "package_not_active" }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
        var authority = InstalledManifestOfRecord.Inspect(details.State, details.InstallDirectory);
        if (authority.Blocks)
            return Results.Json(new { error = "manifest_authority_refused", code = authority.Code, message = authority.Message, repair = authority.Repair }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
        // A blank account id defaults to the caller. Any other value is refused with 403, so
        // callers can only grant for their own account.
        var accountId = string.IsNullOrWhiteSpace(request?.AccountId) ? actor.AccountId : request!.AccountId;
        if (!string.Equals(accountId, actor.AccountId, StringComparison.Ordinal))
            return Results.Json(new { error = "account_mismatch" }, JsonOptions, statusCode: StatusCodes.Status403Forbidden);
        // Without an explicit capability, the request is treated as an event subscription.
        var capability = request?.Capability ?? "events.subscribe";

        var entitlements = http.RequestServices.GetRequiredService<IAppEntitlementStore>();
        // For registered applications flagged for legacy scope compatibility, the entitlement is
        // upserted here. All other applications must already hold one, or they get 403.
        if (RegisteredApplications.TryGet(actor.ApplicationId, out var legacyApplication) &&
            legacyApplication.UsesLegacyScopeCompatibility)
        {
            await entitlements.UpsertAsync(
                accountId, legacyApplication.Id, details.State.ModuleId,
                capability, details.State.ActiveDigest, request?.ContributionId, true, cancellationToken: ct).ConfigureAwait(false);
        }
        else
        {
            var entitled = await entitlements.IsEntitledAsync(
                accountId, actor.ApplicationId, details.State.ModuleId,
                capability, details.State.ActiveDigest, request?.ContributionId, cancellationToken: ct).ConfigureAwait(false);
            if (!entitled)
                return Results.Json(new { error = "application_mismatch", message = "The calling application is not entitled to this package." }, JsonOptions, statusCode: StatusCodes.Status403Forbidden);
        }

        var declared = ModulePackageLifecycle.ReadDeclaredSubscriptions(details.State);
        if (string.Equals(capability, "events.subscribe", StringComparison.Ordinal) &&
            declared.Count == 0)
            return Results.Json(new { error = "undeclared_subscription" }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
        // With no requested event type, this picks the first declared subscription. Otherwise it
        // needs an exact ordinal match on event type.
        var declaredMatch = declared.FirstOrDefault(item => string.IsNullOrWhiteSpace(request?.EventType) ||
            string.Equals(item.EventType, request!.EventType, StringComparison.Ordinal));
        if (string.Equals(capability, "events.subscribe", StringComparison.Ordinal))
        {
            if (!string.IsNullOrWhiteSpace(request?.EventType) && declaredMatch is null)
                return Results.Json(new { error = "undeclared_subscription" }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
        }

        // For capabilities other than events.subscribe, declarations are optional, but an event
        // type must still come from the request or a declared match, or the request fails with
        // 400.
        var eventType = request?.EventType ?? declaredMatch?.EventType;
        if (string.IsNullOrWhiteSpace(eventType))
            return Results.Json(new { error = "event_type_required" }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
        // Requested schema versions must be a subset of the declared ones. A null or empty list
        // skips this check and inherits the declared versions in the write below.
        if (string.Equals(capability, "events.subscribe", StringComparison.Ordinal) &&
            declaredMatch is not null && request?.SchemaVersions is { Length: > 0 } &&
            !Dramenex.Extensions.Broker.SchemaVersionSet.IsSubset(request.SchemaVersions, declaredMatch.SchemaVersions))
        {
            return Results.Json(
                new { error = "subscription_widened" },
                JsonOptions,
                statusCode: StatusCodes.Status400BadRequest);
        }

        var grantStore = http.RequestServices.GetRequiredService<IExtensionAccountGrantStore>();
        CellExtensionAccountGrant grant;
        try
        {
            // Unset fields fall back first to the declared subscription, then to defaults. The
            // contribution id ends at the event type, and the component and export identity end at
            // "handler".
            grant = await grantStore.GrantAsync(new ExtensionAccountGrantWrite(
                    accountId,
                    details.State.ModuleId,
                    details.State.ActiveDigest,
                    eventType,
                    request?.ContributionId ?? declaredMatch?.ContributionId ?? eventType,
                    request?.ComponentId ?? declaredMatch?.ComponentId ?? "handler",
                    request?.ExportIdentity ?? declaredMatch?.ExportIdentity ?? "handler",
                    request?.SchemaVersions ?? declaredMatch?.SchemaVersions,
                    capability,
                    request?.Temporary ?? false,
                    request?.ExpiresAt,
                    ApplicationId: actor.ApplicationId), ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException error) when (error.Message is "undeclared_subscription" or "subscription_widened")
        {
            return Results.Json(new { error = error.Message }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
        }
        return Results.Json(new
        {
            ok = true,
            grant.Id,
            grant.AccountId,
            grant.EventType,
            grant.SchemaVersions
        }, JsonOptions);
    }

    private static async Task<IResult> ReadAccountStatusAsync(
        string homeDir, HttpContext http, string extensionId, CancellationToken ct)
    {
        var actor = ResolveGrantActor(http);
        if (actor.Failure is not null) return actor.Failure;
        var details = await CreateLifecycle(homeDir).GetDetailsAsync(extensionId, ct: ct).ConfigureAwait(false);
        if (details is null) return Results.Json(new { error = "extension_not_found" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        // The capability broker is resolved optionally and may be null, while the database context
        // factory is required.
        var service = new ExtensionAccountStatusService(
            http.RequestServices.GetRequiredService<IDbContextFactory<CellDbContext>>(),
            http.RequestServices.GetService<Dramenex.Extensions.Broker.IExtensionCapabilityBroker>());
        var status = await service.ReadAsync(actor.AccountId, details, ct).ConfigureAwait(false);
        return Results.Json(status, JsonOptions);
    }

    private static async Task<IResult> RevokeAccountGrantAsync(
        string homeDir, HttpContext http, string extensionId, CancellationToken ct)
    {
        var actor = ResolveGrantActor(http);
        if (actor.Failure is not null) return actor.Failure;
        var details = await CreateLifecycle(homeDir).GetDetailsAsync(extensionId, ct: ct).ConfigureAwait(false);
        if (details is null) return Results.Json(new { error = "extension_not_found" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        var grants = http.RequestServices.GetRequiredService<IExtensionAccountGrantStore>();
        // Revokes only the grants matching the caller's account, this module, its active digest
        // and the calling application.
        var revoked = await grants.RevokeAsync(actor.AccountId, details.State.ModuleId, details.State.ActiveDigest, cancellationToken: ct, applicationId: actor.ApplicationId).ConfigureAwait(false);
        return Results.Json(new { ok = true, revoked }, JsonOptions);
    }

    private static async Task<IResult> RevokeAccountSessionGrantsAsync(HttpContext http, CancellationToken ct)
    {
        var actor = ResolveGrantActor(http);
        if (actor.Failure is not null) return actor.Failure;
        var grants = http.RequestServices.GetRequiredService<IExtensionAccountGrantStore>();
        // Passes only the account id, with no extension lookup and no application id.
        var revoked = await grants.RevokeAccountAsync(actor.AccountId, ct).ConfigureAwait(false);
        return Results.Json(new { ok = true, revoked }, JsonOptions);
    }

    /// <summary>
    /// A context placed in HttpContext.Items by earlier auth is used first; otherwise the bearer
    /// header is validated and authorized. Both paths demand integrations.manage. On failure,
    /// AccountId is null, so callers must check Failure before reading it.
    /// </summary>
    private static (string AccountId, string ApplicationId, IResult? Failure) ResolveGrantActor(HttpContext http)
    {
        var account = http.Items["dramenex.auth-v3.authorized-context"] as AuthorizedAccountContext;
        string authorization;
        // A context with a blank account id is ignored, and the header path handles the request.
        if (account is not null && !string.IsNullOrWhiteSpace(account.AccountId))
        {
            try
            {
                account.Demand("integrations.manage");
                return (account.AccountId, account.ApplicationId, null);
            }
            catch (AccountAuthorizationException error)
            {
                return (null!, "", Results.Json(new { error = error.Code, message = error.Message }, JsonOptions, statusCode: StatusCodes.Status403Forbidden));
            }
        }

        authorization = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(authorization))
            return (null!, "", Results.Json(new { error = "missing_authorization", message = "Account-scoped grants require an authorized account." }, JsonOptions, statusCode: StatusCodes.Status401Unauthorized));
        try
        {
            var auth = http.RequestServices.GetRequiredService<DeviceAuthService>();
            var claims = auth.ValidateBearer(authorization);
            if (string.IsNullOrWhiteSpace(claims.AccountId))
                return (null!, "", Results.Json(new { error = "missing_authorization", message = "Account-scoped grants require an authorized account." }, JsonOptions, statusCode: StatusCodes.Status401Unauthorized));
            var authorizationService = http.RequestServices.GetRequiredService<ApplicationAuthorizationService>();
            // Authorization targets the account named in the token, so the resolved account always
            // comes from the bearer's own claims.
            var context = authorizationService.Authorize(claims, "integrations.manage", AuthorizationResource.ForAccount(claims.AccountId));
            return (context.AccountId, context.ApplicationId, null);
        }
        catch (AccountAuthorizationException error)
        {
            return (null!, "", Results.Json(new { error = error.Code, message = error.Message }, JsonOptions, statusCode: StatusCodes.Status403Forbidden));
        }
        catch (DeviceAuthException error)
        {
            return (null!, "", Results.Json(new { error = error.Code, message = error.Message }, JsonOptions, statusCode: StatusCodes.Status401Unauthorized));
        }
    }

}
