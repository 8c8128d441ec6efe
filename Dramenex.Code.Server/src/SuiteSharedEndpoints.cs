/*
 * Registers the HTTP routes for suite notifications, setup, launch, discovery and slots, plus the
 * workflow creator admission and activation flow, as minimal-API handlers on the WebApplication.
 * Most handlers begin with Authorize, which validates the bearer header and checks a named action
 * for the token's account. They then turn the resulting context into a SuiteCallerContext through
 * Caller and hand the work to an injected store or service, mapping that service's exceptions to
 * JSON error bodies with per-route status codes. The workflow creator routes form a chain:
 * admissions reports whether consent is needed, consent writes the entitlement and an audit row
 * under a process-wide gate, activations stores three public keys and returns a one-time nonce,
 * and redeem, close and close-from-code act on that stored activation.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// Holds no instance state; the only shared state is the static serializer options and the
/// admission semaphore below, both shared by every request in the process.
/// </summary>
internal static class SuiteSharedEndpoints
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. Responses built
    /// without this argument, such as the error bodies from Authorize, fall back to the framework's
    /// configured JSON options instead.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One permit, so consent requests in this process run their read-then-insert of the
    /// entitlement row one at a time. Without it, two concurrent consents for the same account
    /// could both find no row and both insert one. As a static semaphore, it covers only this
    /// process.
    /// </summary>
    private static readonly SemaphoreSlim WorkflowCreatorAdmissionGate = new(1, 1);
    /// <summary>
    /// Package id that an entitlement must carry to count as a workflow creator admission; the
    /// admissions check and the consent write both compare against it ordinally.
    /// </summary>
    private const string WorkflowCreatorProductPackageId = "dramenex-workflow-designer";
    /// <summary>
    /// Call once while building the app: it registers the product install receipt routes first,
    /// then every route below, and each route resolves its dependencies per request.
    /// </summary>
    public static void MapRoutes(WebApplication app)
    {
        ProductInstallReceiptEndpoints.MapRoutes(app);
        // Lists the caller's stored notifications and, when a workflow store is registered,
        // replaces those that belong to human tasks with the workflow store's rendered view for
        // this principal.
        app.MapGet("/v1/suite/notifications", async (HttpContext http, DeviceAuthService auth, [FromServices] SuiteNotificationStore store, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            var caller = Caller(context!, http);
            var listed = await store.ListAsync(caller.AccountId, ApplicationFilter(http, caller), cancellationToken: cancellationToken);
            var humanPrincipal = new WorkflowVNextHumanPrincipal(caller.AccountId, caller.PrincipalId, AppId: caller.ApplicationId);
            // Optional service: without a workflow store, the stored list is returned unchanged
            // and no human-task filtering happens.
            var workflows = http.RequestServices.GetService<WorkflowVNextStore>();
            if (workflows is null)
                return Results.Json(listed, Json);
            var actionableHumanTasks = await workflows.ListHumanTaskNotificationsAsync(
                humanPrincipal,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ApplicationFilter(http, caller),
                cancellationToken);
            // Indexes the human tasks that are actionable for this principal right now by id,
            // using ordinal comparison to match the stored notification ids.
            var humanById = actionableHumanTasks.ToDictionary(static item => item.Id, StringComparer.Ordinal);
            // Ids of every notification tied to a human task for this account and filter, whether
            // or not it is currently actionable. This lets the filter below tell a stale
            // human-task notification apart from an ordinary one.
            var humanTaskIds = await workflows.ListHumanTaskNotificationIdsAsync(caller.AccountId, ApplicationFilter(http, caller), cancellationToken);
            // Example: stored A, B, C; humanTaskIds {B, C}; humanById {C}. A is kept as stored, B
            // is dropped as a human task not actionable now, and C is replaced by its rendered
            // human view. Order follows the stored list, and rendered tasks missing from that list
            // are not added.
            return Results.Json(
                listed
                    .Where(item => !humanTaskIds.Contains(item.Id) || humanById.ContainsKey(item.Id))
                    .Select(item => humanById.TryGetValue(item.Id, out var human) ? (object)human : item),
                Json);
        });
        // Reads one notification, trying the workflow store's human-task rendering first and
        // falling back to the plain notification store.
        app.MapGet("/v1/suite/notifications/{id}", async (HttpContext http, DeviceAuthService auth, [FromServices] SuiteNotificationStore store, string id, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            try
            {
                var caller = Caller(context!, http);
                var workflows = http.RequestServices.GetService<WorkflowVNextStore>();
                if (workflows is not null)
                {
                    // Rendering succeeds only when the id names a human-task notification visible
                    // to this principal at the current time.
                    try
                    {
                        var humanPrincipal = new WorkflowVNextHumanPrincipal(caller.AccountId, caller.PrincipalId, AppId: caller.ApplicationId);
                        var human = await workflows.RenderHumanTaskNotificationAsync(
                            id,
                            humanPrincipal,
                            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            cancellationToken);
                        return Results.Json(human, Json);
                    }
                    catch (WorkflowVNextNotificationActionException ex) when (ex.Code == "notification_not_found") { }
                    catch (WorkflowVNextNotificationActionException ex) when (ex.Code == "notification_forbidden")
                    {
                        return Results.Json(new { error = "notification_not_found", message = "Notification was not found." }, Json, statusCode: 404);
                    }
                }
                // The scope query decides whether the read is limited to the caller's application;
                // an authorization failure from the store is reported as 404.
                var read = await store.ReadAsync(caller, id, ApplicationFilter(http, caller), cancellationToken);
                return Results.Json(read, Json);
            }
            catch (AccountAuthorizationException ex) { return Error(ex, 404); }
        });
        // Creates or updates a notification from the raw JSON body; the store validates the
        // document, and its authorization failures come back as 400.
        app.MapPost("/v1/suite/notifications", async (HttpContext http, DeviceAuthService auth, [FromServices] SuiteNotificationStore store, JsonObject document, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "notifications.manage");
            if (error is not null) return error;
            try
            {
                var result = await store.PutAsync(document, Caller(context!, http), cancellationToken);
                return Results.Json(result, Json);
            }
            catch (AccountAuthorizationException ex) { return Error(ex, 400); }
        });
        // Acknowledges one notification for the caller; store authorization failures, such as an
        // unknown or foreign id, map to 404.
        app.MapPost("/v1/suite/notifications/{id}/ack", async (HttpContext http, DeviceAuthService auth, [FromServices] SuiteNotificationStore store, string id, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "notifications.manage");
            if (error is not null) return error;
            try
            {
                var result = await store.AckAsync(Caller(context!, http), id, cancellationToken);
                return Results.Json(result, Json);
            }
            catch (AccountAuthorizationException ex) { return Error(ex, 404); }
        });
        // Dismisses one notification for the caller, with the same 404 mapping as acknowledgement.
        app.MapPost("/v1/suite/notifications/{id}/dismiss", async (HttpContext http, DeviceAuthService auth, [FromServices] SuiteNotificationStore store, string id, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "notifications.manage");
            if (error is not null) return error;
            try
            {
                var result = await store.DismissAsync(Caller(context!, http), id, cancellationToken);
                return Results.Json(result, Json);
            }
            catch (AccountAuthorizationException ex) { return Error(ex, 404); }
        });
        // Answers a human-task notification action identified by a command token; this needs the
        // workflows.manage action and a registered workflow store, which is resolved as required
        // here.
        app.MapPost("/v1/suite/notifications/actions", async (HttpContext http, DeviceAuthService auth, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "workflows.manage");
            if (error is not null) return error;
            var workflows = http.RequestServices.GetRequiredService<WorkflowVNextStore>();
            // A missing or unparsable body becomes an empty object, so every field below takes its
            // default instead of failing.
            var body = await ReadObjectAsync(http, cancellationToken) ?? new JsonObject();
            var commandToken = body["commandToken"]?.GetValue<string>() ?? "";
            // A body field takes precedence over the Idempotency-Key header; with neither, the
            // header indexer yields an empty value and the key is an empty string.
            var idempotencyKey = body["idempotencyKey"]?.GetValue<string>() ?? http.Request.Headers["Idempotency-Key"].ToString();
            // Built straight from the authorized context rather than through Caller, because the
            // workflow store takes account, principal and app ids directly.
            var principal = new WorkflowVNextHumanPrincipal(
                context!.AccountId,
                context.PrincipalId,
                AppId: context.ApplicationId);
            try
            {
                // A body without expectedVersion is submitted as version 1, and an empty command
                // token is passed through for the store to reject.
                var result = await workflows.RespondNotificationActionAsync(
                    context.AccountId,
                    principal,
                    commandToken,
                    body["expectedVersion"]?.GetValue<int>() ?? 1,
                    idempotencyKey,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    cancellationToken);
                return Results.Json(result, Json);
            }
            catch (WorkflowVNextNotificationActionException ex)
            {
                // Missing tasks or notifications become 404; every other notification action code,
                // such as a version conflict, becomes 400.
                var status = ex.Code is "human_task_not_found" or "notification_not_found" ? 404 : 400;
                return Results.Json(new { error = ex.Code, message = ex.Message }, Json, statusCode: status);
            }
            catch (WorkflowVNextHumanTaskException ex)
            {
                // Human-task failures raised during the response always map to 400, with their own
                // code and message.
                return Results.Json(new { error = ex.Code, message = ex.Message }, Json, statusCode: 400);
            }
        });
        // Delivers a notification for a human task on behalf of the calling application. Missing
        // taskId and idempotencyKey are sent as empty strings, while deepLink and id stay null
        // when absent.
        app.MapPost("/v1/suite/notifications/human-task", async (HttpContext http, DeviceAuthService auth, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "workflows.manage");
            if (error is not null) return error;
            var workflows = http.RequestServices.GetRequiredService<WorkflowVNextStore>();
            var body = await ReadObjectAsync(http, cancellationToken) ?? new JsonObject();
            try
            {
                var result = await workflows.DeliverHumanTaskNotificationAsync(new WorkflowVNextNotificationDeliverWrite(
                    context!.AccountId,
                    body["taskId"]?.GetValue<string>() ?? "",
                    context.ApplicationId,
                    context.PrincipalId,
                    body["idempotencyKey"]?.GetValue<string>() ?? "",
                    body["deepLink"]?.GetValue<string>(),
                    body["id"]?.GetValue<string>()), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), cancellationToken);
                return Results.Json(result, Json);
            }
            catch (WorkflowVNextNotificationActionException ex)
            {
                // Uses the same not-found mapping as the actions route; no human-task exception is
                // caught here.
                var status = ex.Code is "human_task_not_found" or "notification_not_found" ? 404 : 400;
                return Results.Json(new { error = ex.Code, message = ex.Message }, Json, statusCode: status);
            }
        });

        // Lists setup rows for the caller's account under the home directory configured for the
        // cell database.
        app.MapGet("/v1/suite/setup", async (HttpContext http, DeviceAuthService auth, [FromServices] SuiteSetupStore store, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            var home = Home(http);
            var rows = await store.ListForAccountAsync(home, context!.AccountId, cancellationToken);
            return Results.Json(rows, Json);
        });
        // Writes a setup document. Callers need account.manage, except the workflow designer
        // application, which may use workflows.manage for its own canvas setup only.
        app.MapPost("/v1/suite/setup", async (HttpContext http, DeviceAuthService auth, [FromServices] SuiteSetupStore store, JsonObject document, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "account.manage");
            // Set only when entry came through the workflows.manage fallback below; it then widens
            // declare handling to the designer path.
            var trustedDesigner = false;
            if (error is not null)
            {
                // Second attempt: it is accepted only if workflows.manage succeeds and the
                // resulting context carries the designer application id. Otherwise the error from
                // the account.manage attempt is returned.
                var designer = Authorize(http, auth, "workflows.manage");
                if (designer.Error is null && designer.Context?.ApplicationId == "app.dramenex-workflow-designer")
                {
                    (error, context, trustedDesigner) = (designer.Error, designer.Context, true);
                }
                else return error;
            }
            try
            {
                var home = Home(http);
                var caller = Caller(context!, http);
                // Also true when a designer token passed the account.manage check, so the designer
                // restrictions below apply whichever way the caller got in.
                var designerCaller = caller.ApplicationId == "app.dramenex-workflow-designer";
                var contractKind = JsonText(document, "contractKind");
                // Designer callers get a narrowly whitelisted document shape, and any other shape
                // throws designer_setup_scope, which the catch turns into 400.
                if (trustedDesigner | designerCaller)
                {
                    // A declare document may hold only contractKind, scope and applicationId;
                    // scope must be application and the id must be the workflow creator's.
                    if (contractKind == "suite-setup-declare")
                    {
                        var allowed = new HashSet<string>(StringComparer.Ordinal) { "contractKind", "scope", "applicationId" };
                        // Any key outside the allowed set fails. A step document instead must
                        // canonicalize to the application-account scope and name the design.canvas
                        // step at version 2, where a missing or non-integer version reads as null
                        // and fails.
                        if (document.Any(item => !allowed.Contains(item.Key))
                            || JsonText(document, "scope") != "application"
                            || JsonText(document, "applicationId") != WorkflowCreatorDescriptor.ApplicationId)
                            throw new AccountAuthorizationException("designer_setup_scope", "Workflow Designer may only declare its own canvas setup step.");
                    }
                    else if (contractKind != "suite-setup-step"
                        || SuiteSetupManifests.Canonical(JsonText(document, "scope") ?? "") != "application-account"
                        || JsonText(document, "applicationId") != WorkflowCreatorDescriptor.ApplicationId
                        || JsonText(document, "stepId") != "design.canvas"
                        || JsonInt32(document, "version") != 2)
                        throw new AccountAuthorizationException("designer_setup_scope", "Workflow Designer may only update its own canvas v2 setup step.");
                }
                // Declare documents register the manifest steps for a scope, while every other
                // contractKind, including a missing one, goes to the generic put below.
                if (contractKind == "suite-setup-declare")
                {
                    var scope = JsonText(document, "scope") ?? "";
                    var applicationId = JsonText(document, "applicationId");
                    // For designer callers, core readiness is reconciled against the authenticated
                    // account before declaring, using the host id and the account's display name.
                    if (trustedDesigner || designerCaller)
                    {
                        var hostId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken);
                        var adminAccountName = await auth.GetAccountDisplayNameAsync(context!, cancellationToken);
                        // A second Caller with the host id filled in, since the reconcile step
                        // needs it and the plain caller above has an empty host id.
                        await store.ReconcileAuthenticatedCoreReadinessAsync(home, Caller(context!, http, hostId), adminAccountName, hostId, cancellationToken);
                    }
                    // Steps come from the server's manifests for the scope and application, not
                    // from the request body.
                    var steps = SuiteSetupManifests.ForScope(scope, applicationId);
                    var declared = await store.DeclareAsync(home, scope, steps, applicationId, caller.AccountId, cancellationToken);
                    return Results.Json(declared, Json);
                }
                // Covers non-designer step writes and the designer's validated canvas v2 step; the
                // store's authorization failures map to 400.
                var result = await store.PutAsync(home, document, caller, cancellationToken);
                return Results.Json(result, Json);
            }
            catch (AccountAuthorizationException ex) { return Error(ex, 400); }
        });
        // Asks the launch service whether the caller may open the intent's target on this host and
        // returns its decision as JSON.
        app.MapPost("/v1/suite/launch", async (HttpContext http, DeviceAuthService auth, [FromServices] SuiteLaunchService launch, [FromServices] IInstalledApplicationRegistry registry, [FromServices] SuiteSlotRegistry slots, [FromServices] IAppEntitlementStore entitlements, [FromServices] SuiteResourceReferenceService resources, [FromServices] IProviderApplicationGrantStore providerGrants, JsonObject intent, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            var home = Home(http);
            // The host identity is read from, or first created under, the home directory, and it
            // scopes both the registry lookups and the caller.
            var hostId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken);
            var decision = await launch.DecideAsync(intent, registry, hostId, slots, home, Caller(context!, http, hostId), entitlements, resources, providerGrants, cancellationToken);
            return Results.Json(decision, Json);
        });
        // Reports whether the caller still needs to consent before the workflow creator may read
        // workflows.
        app.MapGet("/v1/workflow-creator/admissions", async (
            HttpContext http,
            DeviceAuthService auth,
            [FromServices] IInstalledApplicationRegistry registry,
            [FromServices] IAppEntitlementStore entitlements,
            CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            // Only a client principal of the Code application may query or grant admission; every
            // other caller sees the same not-available 403.
            if (!IsWorkflowCreatorCodeCaller(context!)) return WorkflowCreatorUnavailable();
            var caller = Caller(context!, http);
            var home = Home(http);
            var hostId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken);
            var installed = await registry.GetAsync(
                hostId,
                WorkflowCreatorDescriptor.ApplicationId,
                cancellationToken);
            // The workflow creator must be installed on this host as a product without a package
            // digest; otherwise it is reported as unavailable.
            if (!IsTrustedWorkflowCreatorProduct(installed))
                return WorkflowCreatorUnavailable();
            var rows = await entitlements.ListAsync(
                caller.AccountId,
                WorkflowCreatorDescriptor.ApplicationId,
                cancellationToken);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Admitted means an enabled workflows.read entitlement for the product package with no
            // digest and no contribution, that has not expired. Expiry is inclusive: a row with
            // ExpiresAt equal to now still counts, and one a millisecond earlier does not.
            var admitted = rows.Any(row =>
                row.Enabled &&
                string.Equals(row.PackageId, WorkflowCreatorProductPackageId, StringComparison.Ordinal) &&
                row.PackageDigest is null &&
                row.ContributionId is null &&
                string.Equals(row.Capability, "workflows.read", StringComparison.Ordinal) &&
                (row.ExpiresAt is null || row.ExpiresAt >= now));
            // Only a consent flag is returned; the entitlement itself stays server-side.
            return Results.Json(new
            {
                applicationId = WorkflowCreatorDescriptor.ApplicationId,
                capability = "workflows.read",
                requiresConsent = !admitted
            }, Json);
        });
        // Grants workflow creator admission once the Code client sends the exact consent document,
        // creating or re-enabling the entitlement and auditing real changes.
        app.MapPost("/v1/workflow-creator/admissions/consent", async (
            HttpContext http,
            DeviceAuthService auth,
            [FromServices] IInstalledApplicationRegistry registry,
            JsonObject consent,
            CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "account.manage");
            if (error is not null) return error;
            if (!IsWorkflowCreatorCodeCaller(context!)) return WorkflowCreatorUnavailable();
            // The body must hold exactly two properties, both strings with these fixed values. For
            // example, adding a third field or sending a numeric consentVersion yields
            // invalid_workflow_creator_consent.
            if (consent.Count != 2
                || !TryJsonString(consent["contractKind"], out var contractKind)
                || contractKind != "workflow-creator-admission-consent"
                || !TryJsonString(consent["consentVersion"], out var consentVersion)
                || consentVersion != "workflow-creator-admission-v1")
                return Results.BadRequest(new { error = "invalid_workflow_creator_consent" });
            var caller = Caller(context!, http);
            var home = Home(http);
            var hostId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken);
            var installed = await registry.GetAsync(
                hostId,
                WorkflowCreatorDescriptor.ApplicationId,
                cancellationToken);
            // First check through the registry, before taking the gate; the same conditions are
            // checked again against the database row inside the gate.
            if (!IsTrustedWorkflowCreatorProduct(installed))
                return WorkflowCreatorUnavailable();
            // If cancellation fires while waiting, the wait throws before the try, so the finally
            // never releases a permit that was never taken.
            await WorkflowCreatorAdmissionGate.WaitAsync(cancellationToken);
            // Declared outside the try so it can be used after the gate is released.
            string entitlementId;
            try
            {
                var databaseOptions = CellDatabaseOptions.Resolve(home);
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // A context opened directly from the resolved options for this home, not taken
                // from dependency injection, and disposed when the handler ends.
                await using var db = new CellDbContext(CellDbContextFactory.CreateOptions(databaseOptions));
                var catalogRow = await db.InstalledApplications.SingleOrDefaultAsync(
                    row => row.HostInstanceId == hostId && row.ApplicationId == WorkflowCreatorDescriptor.ApplicationId,
                    cancellationToken);
                // Re-reads the catalog row under the gate with the same four conditions as
                // IsTrustedWorkflowCreatorProduct. Returning here still runs the finally, so the
                // permit is released.
                if (catalogRow is null || catalogRow.Lifecycle != "installed" || catalogRow.Origin != "product" || catalogRow.PackageDigest is not null)
                    return WorkflowCreatorUnavailable();
                // Matches the exact entitlement shape that the admissions check counts;
                // SingleOrDefaultAsync throws if more than one row matches.
                var entitlement = await db.AppEntitlements.SingleOrDefaultAsync(
                    row => row.AccountId == caller.AccountId
                        && row.ApplicationId == WorkflowCreatorDescriptor.ApplicationId
                        && row.PackageId == WorkflowCreatorProductPackageId
                        && row.PackageDigest == null
                        && row.Capability == "workflows.read"
                        && row.ContributionId == null,
                    cancellationToken);
                // Because && binds tighter than ||, expired means ExpiresAt is set and strictly
                // before now. An existing enabled row with no expiry writes no audit row, but its
                // UpdatedAt still moves.
                var needsAudit = entitlement is null || !entitlement.Enabled || entitlement.ExpiresAt is { } expiresAt && expiresAt < now;
                if (entitlement is null)
                {
                    // The id is "aet_" plus the first 16 hex characters of a fresh GUID; the new
                    // row has no expiry and no digest or contribution.
                    entitlement = new CellAppEntitlement
                    {
                        Id = "aet_" + Guid.NewGuid().ToString("N")[..16],
                        AccountId = caller.AccountId,
                        ApplicationId = WorkflowCreatorDescriptor.ApplicationId,
                        PackageId = WorkflowCreatorProductPackageId,
                        Capability = "workflows.read",
                        Enabled = true,
                        CreatedAt = now,
                        UpdatedAt = now
                    };
                    db.AppEntitlements.Add(entitlement);
                }
                else
                {
                    // An existing row is always re-enabled with its expiry cleared, so consenting
                    // again also lifts any time limit.
                    entitlement.Enabled = true;
                    entitlement.ExpiresAt = null;
                    entitlement.UpdatedAt = now;
                }
                if (needsAudit)
                {
                    // The audit row stores a lowercase hex SHA-256 of the application id instead
                    // of the id itself in its resource column.
                    var targetHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(WorkflowCreatorDescriptor.ApplicationId))).ToLowerInvariant();
                    // Audit timestamps are a DateTimeOffset, unlike the millisecond longs on the
                    // entitlement row.
                    db.SecurityAuditEvents.Add(new CellSecurityAuditEvent
                    {
                        Id = "aud_" + Guid.NewGuid().ToString("N")[..16],
                        AccountId = caller.AccountId,
                        ActorPrincipalId = caller.PrincipalId,
                        ActorKind = "client",
                        EventType = "workflow_creator.admission.granted",
                        Outcome = "success",
                        ResourceKind = "application",
                        ResourceIdHash = targetHash,
                        MetadataJson = new JsonObject
                        {
                            ["applicationId"] = WorkflowCreatorDescriptor.ApplicationId,
                            ["capability"] = "workflows.read",
                            ["consentVersion"] = consentVersion,
                            ["sourceApplicationId"] = RegisteredApplications.Code
                        }.ToJsonString(),
                        CreatedAt = DateTimeOffset.UtcNow
                    });
                }
                // One save commits the entitlement change and the audit row together.
                await db.SaveChangesAsync(cancellationToken);
                entitlementId = entitlement.Id;
            }
            finally
            {
                WorkflowCreatorAdmissionGate.Release();
            }
            // entitlementId holds the created or reused row's id; admitted is always true on this
            // path.
            return Results.Json(new
            {
                applicationId = WorkflowCreatorDescriptor.ApplicationId,
                capability = "workflows.read",
                entitlementId,
                admitted = true
            }, Json);
        });
        // Starts a workflow creator activation for the Code client. It checks the caller,
        // registers three distinct public keys, obtains a launch ticket and stores a pending
        // activation with a hashed one-time nonce.
        app.MapPost("/v1/workflow-creator/activations", async (HttpContext http, DeviceAuthService auth, [FromServices] SuiteLaunchService launch, [FromServices] IInstalledApplicationRegistry registry, [FromServices] SuiteSlotRegistry slots, [FromServices] IAppEntitlementStore entitlements, [FromServices] SuiteResourceReferenceService resources, [FromServices] IProviderApplicationGrantStore providerGrants, JsonObject request, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            var codeCaller = context!;
            var caller = Caller(codeCaller, http);
            DeviceAuthClaims callerClaims;
            // The header is validated again to get the raw claims with device ids, which the
            // authorized context does not carry; a failure here gives 401.
            try { callerClaims = auth.ValidateBearer(http.Request.Headers.Authorization.ToString()); }
            catch (DeviceAuthException ex) { return Results.Json(new { error = ex.Code }, statusCode: 401); }
            // Only the Code application may start an activation.
            if (!string.Equals(caller.ApplicationId, RegisteredApplications.Code, StringComparison.Ordinal))
                return Results.Json(new { error = "workflow_activation_code_caller_required" }, statusCode: 403);
            // The raw claims must name the same account and principal as the authorized context.
            if (!string.Equals(callerClaims.AccountId, codeCaller.AccountId, StringComparison.Ordinal) ||
                !string.Equals(callerClaims.PrincipalId, codeCaller.PrincipalId, StringComparison.Ordinal))
                return Results.Json(new { error = "workflow_activation_caller_mismatch" }, statusCode: 403);
            // A client device id is required, though the activation records DeviceId from the same
            // claims as its code device.
            if (string.IsNullOrWhiteSpace(callerClaims.ClientDeviceId))
                return Results.Json(new { error = "workflow_activation_code_device_required" }, statusCode: 403);
            // Exactly three properties are allowed. The signing and key-exchange keys must decode
            // to 32 bytes, the DPoP key must be an Ed25519 JWK, and all three raw keys must differ
            // from one another, so reusing one key for two roles is rejected.
            if (request.Count != 3
                || !TryPublicKey(request["signingPublicKey"], 32, out var signingPublicKey)
                || !TryPublicKey(request["keyExchangePublicKey"], 32, out var keyExchangePublicKey)
                || !TryEd25519Jwk(request["dpopPublicJwk"], out var dpopPublicJwk, out var rawDpop)
                || signingPublicKey.SequenceEqual(keyExchangePublicKey)
                || signingPublicKey.SequenceEqual(rawDpop)
                || keyExchangePublicKey.SequenceEqual(rawDpop))
                return Results.BadRequest(new { error = "invalid_workflow_activation_keys" });
            var home = Home(http);
            var hostId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken);
            // The with-expression copies the caller with the host id set, because the launch
            // decision is scoped to this host.
            caller = caller with { HostInstanceId = hostId };
            // A fixed intent that opens the workflow creator at its default route in a window; the
            // client cannot pick the target.
            var intent = new JsonObject
            {
                ["applicationId"] = WorkflowCreatorDescriptor.ApplicationId,
                ["route"] = WorkflowCreatorDescriptor.DefaultRoute,
                ["surface"] = "window"
            };
            var decision = await launch.DecideAsync(intent, registry, hostId, slots, home, caller, entitlements, resources, providerGrants, cancellationToken);
            // Without an authorized decision carrying a ticket id, no activation row is written.
            if (decision["authorized"]?.GetValue<bool>() != true || string.IsNullOrWhiteSpace(decision["ticketId"]?.GetValue<string>()))
                return Results.Json(new { error = "workflow_creator_not_available" }, statusCode: 403);
            // 32 random bytes encode to 44 base64 characters with one pad; trimming the pad leaves
            // 43, within the 64-character limit that redeem enforces.
            var nonce = EncodeBase64Url(RandomNumberGenerator.GetBytes(32));
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Only a standard base64 SHA-256 of the nonce text is stored. The activation lasts 2
            // hours (7,200,000 ms) and the nonce only 2 minutes (120,000 ms), both counted from
            // now in Unix milliseconds.
            var activation = new CellWorkflowCreatorActivation
            {
                Id = "wfa_" + Guid.NewGuid().ToString("N")[..16],
                AccountId = caller.AccountId,
                CodePrincipalId = caller.PrincipalId,
                CodeDeviceId = callerClaims.DeviceId,
                LaunchTicketId = decision["ticketId"]!.GetValue<string>(),
                ApplicationId = WorkflowCreatorDescriptor.ApplicationId,
                HostInstanceId = hostId,
                LifecycleGeneration = decision["lifecycleGeneration"]!.GetValue<long>(),
                WorkflowSigningPublicKey = EncodeBase64Url(signingPublicKey),
                WorkflowKeyExchangePublicKey = EncodeBase64Url(keyExchangePublicKey),
                WorkflowDpopPublicKey = dpopPublicJwk,
                NonceHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(nonce))),
                State = CellWorkflowCreatorActivationStates.Pending,
                ExpiresAt = now + (long)TimeSpan.FromHours(2).TotalMilliseconds,
                NonceExpiresAt = now + (long)TimeSpan.FromMinutes(2).TotalMilliseconds,
                CreatedAt = now
            };
            // Another directly created context; the activation is saved before the nonce is
            // revealed to the caller.
            var databaseOptions = CellDatabaseOptions.Resolve(home);
            await using var db = new CellDbContext(CellDbContextFactory.CreateOptions(databaseOptions));
            db.WorkflowCreatorActivations.Add(activation);
            await db.SaveChangesAsync(cancellationToken);
            // The plaintext nonce leaves the server only in this response.
            return Results.Json(new
            {
                activationId = activation.Id,
                nonce,
                accountId = activation.AccountId,
                applicationId = WorkflowCreatorDescriptor.ApplicationId,
                nonceExpiresAt = activation.NonceExpiresAt,
                activationExpiresAt = activation.ExpiresAt
            }, Json);
        });
        // Redeems an activation without a bearer token. The nonce, timestamp and signature in the
        // body are checked by the device auth database, and its failures come back as 403.
        app.MapPost("/v1/workflow-creator/activations/{activationId}/redeem", async (HttpContext http, [FromServices] DeviceAuthDatabase database, string activationId, CancellationToken cancellationToken) =>
        {
            var body = await ReadObjectAsync(http, cancellationToken);
            // A null or unparsable body fails the first check. The timestamp must be a JSON number
            // that fits a long, with limits of 200 characters for the id, 64 for the nonce and 128
            // for the signature.
            if (!TryJsonString(body?["nonce"], out var nonce)
                || body?["timestampMs"] is not JsonValue timestampValue
                || !timestampValue.TryGetValue<long>(out var timestampMs)
                || !TryJsonString(body?["signature"], out var signature)
                || string.IsNullOrWhiteSpace(activationId) || activationId.Length > 200
                || string.IsNullOrWhiteSpace(nonce) || nonce.Length > 64
                || string.IsNullOrWhiteSpace(signature) || signature.Length > 128)
                return Results.BadRequest(new { error = "workflow_activation_invalid" });
            try
            {
                var home = Home(http);
                var hostId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken);
                var options = http.RequestServices.GetRequiredService<IOptions<DeviceAuthOptions>>().Value;
                // Redemption is refused when this host's identity differs from the host id
                // configured for device auth.
                if (!string.Equals(hostId, options.HostInstanceId, StringComparison.Ordinal))
                    return Results.Json(new { error = "workflow_activation_host_mismatch" }, statusCode: 403);
                // Verification and any state change happen inside the database call; only the
                // account and code device of the resulting binding are echoed back.
                var binding = await database.RedeemWorkflowCreatorActivationAsync(
                    activationId, nonce, timestampMs, signature, cancellationToken);
                return Results.Json(new
                {
                    packageId = WorkflowCreatorProductPackageId,
                    applicationId = WorkflowCreatorDescriptor.ApplicationId,
                    accountId = binding.AccountId,
                    codeDeviceId = binding.CodeDeviceId
                }, Json);
            }
            catch (DeviceAuthException ex) { return Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: 403); }
        });
        // Lets the workflow creator principal close its own activation; any token from another
        // application gets 403, and token failures give 401.
        app.MapPost("/v1/workflow-creator/activations/{activationId}/close", async (HttpContext http, DeviceAuthService auth, DeviceAuthDatabase database, string activationId, CancellationToken cancellationToken) =>
        {
            try
            {
                var claims = auth.ValidateBearer(http.Request.Headers.Authorization.ToString());
                // The application is resolved from the token's product and application claims.
                var application = RegisteredApplications.Resolve(claims.Product, claims.ApplicationId);
                if (application.Id != WorkflowCreatorDescriptor.ApplicationId) return Results.Json(new { error = "workflow_principal_required" }, statusCode: 403);
                // Revocation is scoped to the token's account and principal; hub connections are
                // aborted only when a row was actually revoked.
                var revoked = await database.RevokeWorkflowCreatorActivationAsync(activationId, claims.AccountId, claims.PrincipalId, cancellationToken);
                if (revoked)
                    await AbortWorkflowHubConnectionsAsync(http, claims.AccountId, activationId, cancellationToken);
                // 204 after a revoke, 404 when nothing matched this account and principal.
                return revoked ? Results.NoContent() : Results.NotFound();
            }
            catch (DeviceAuthException ex) { return Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: 401); }
        });
        // Lets the Code client that owns an activation close it, with the same abort step and 204
        // or 404 result as the workflow-side close.
        app.MapPost("/v1/workflow-creator/activations/{activationId}/close-from-code", async (HttpContext http, DeviceAuthService auth, DeviceAuthDatabase database, string activationId, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            var caller = Caller(context!, http);
            if (!string.Equals(caller.ApplicationId, RegisteredApplications.Code, StringComparison.Ordinal))
                return Results.Json(new { error = "workflow_activation_code_caller_required" }, statusCode: 403);
            var revoked = await database.RevokeWorkflowCreatorActivationFromCodeAsync(
                activationId, caller.AccountId, caller.PrincipalId, cancellationToken);
            if (revoked)
                await AbortWorkflowHubConnectionsAsync(http, caller.AccountId, activationId, cancellationToken);
            return revoked ? Results.NoContent() : Results.NotFound();
        });
        // Redeems a launch ticket for the caller on this host; launch authorization failures map
        // to 400.
        app.MapPost("/v1/suite/launch/tickets/{ticketId}/redeem", async (HttpContext http, DeviceAuthService auth, [FromServices] SuiteLaunchService launch, [FromServices] IInstalledApplicationRegistry registry, string ticketId, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            try
            {
                var home = Home(http);
                var hostId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken);
                var result = await launch.RedeemAsync(home, ticketId, registry, hostId, Caller(context!, http, hostId), cancellationToken);
                return Results.Json(result, Json);
            }
            catch (AccountAuthorizationException ex) { return Error(ex, 400); }
        });
        // Claims a pending launch target for the caller, taking no request body at all.
        app.MapPost("/v1/suite/launch/target-claim", async (HttpContext http, DeviceAuthService auth, [FromServices] SuiteLaunchService launch, [FromServices] IInstalledApplicationRegistry registry, CancellationToken cancellationToken) =>
        {
            // Checked before authorization: any positive Content-Length or a Transfer-Encoding
            // header is rejected, while a missing length without that header passes.
            if (http.Request.ContentLength is > 0 || http.Request.Headers.ContainsKey("Transfer-Encoding"))
                return Results.BadRequest(new { error = "target_claim_body_not_allowed" });
            var (error, context) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            try
            {
                var home = Home(http);
                var hostId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken);
                var result = await launch.ClaimTargetAsync(home, registry, hostId, Caller(context!, http, hostId), cancellationToken);
                // A null result means there was nothing to claim and yields 204.
                return result is null ? Results.NoContent() : Results.Json(result, Json);
            }
            catch (AccountAuthorizationException ex) {
                // Contention maps to 409, an unavailable target to 503, and any other code to 403.
                var status = ex.Code switch
                {
                    "target_claim_contention" => 409,
                    "target_launch_unavailable" => 503,
                    _ => 403
                };
                return Error(ex, status);
            }
        });
        // Runs a discovery query through the launch service for this host and caller; failures map
        // to 400.
        app.MapPost("/v1/suite/discovery", async (HttpContext http, DeviceAuthService auth, [FromServices] SuiteLaunchService launch, [FromServices] IInstalledApplicationRegistry registry, JsonObject query, CancellationToken cancellationToken) =>
        {
            var (error, context) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            try
            {
                var home = Home(http);
                var hostId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken);
                var result = await launch.DiscoverAsync(query, registry, hostId, Caller(context!, http, hostId), cancellationToken);
                return Results.Json(result, Json);
            }
            catch (AccountAuthorizationException ex) { return Error(ex, 400); }
        });
        // Lists the suite slots under the home directory. The authorized context is discarded
        // because the listing does not depend on the caller.
        app.MapGet("/v1/suite/slots", async (HttpContext http, DeviceAuthService auth, [FromServices] SuiteSlotRegistry slots, CancellationToken cancellationToken) =>
        {
            var (error, _) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            var rows = await slots.ListAsync(Home(http), cancellationToken);
            return Results.Json(rows, Json);
        });
    }

    /// <summary>
    /// A scope query value of "all", in any letter case, removes the application filter by
    /// returning null; any other value, or none, limits results to the caller's application.
    /// </summary>
    private static string? ApplicationFilter(HttpContext http, SuiteCallerContext caller)
        => http.Request.Query["scope"].ToString() is var scope && string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase) ? null : caller.ApplicationId;
    /// <summary>
    /// The host id is an empty string unless the route passes one, so only routes that resolve the
    /// host identity get a scoped caller.
    /// </summary>
    private static SuiteCallerContext Caller(AuthorizedAccountContext context, HttpContext http, string? hostId = null)
        => new(context.AccountId, context.ApplicationId, context.PrincipalId, HostInstanceId: hostId ?? "");
    /// <summary>
    /// Returns null when the property is missing, JSON null or not a string. For example, {"scope":
    /// 5} reads as null, which fails the designer checks in the setup route.
    /// </summary>
    private static string? JsonText(JsonObject document, string propertyName)
        => document.TryGetPropertyValue(propertyName, out var value) && value is JsonValue item && item.TryGetValue<string>(out var text) ? text : null;
    /// <summary>
    /// Returns null when the property is missing, JSON null or not a number that fits an int, so
    /// the designer version check fails unless the value reads exactly as 2.
    /// </summary>
    private static int? JsonInt32(JsonObject document, string propertyName)
        => document.TryGetPropertyValue(propertyName, out var value) && value is JsonValue item && item.TryGetValue<int>(out var number) ? number : null;
    /// <summary>
    /// The home directory comes from the registered CellDatabaseOptions; every host identity and
    /// database lookup in this class keys off it.
    /// </summary>
    private static string Home(HttpContext http) => http.RequestServices.GetRequiredService<CellDatabaseOptions>().HomeDirectory;
    /// <summary>
    /// Requires both a client principal and the Code application id, compared ordinally.
    /// </summary>
    private static bool IsWorkflowCreatorCodeCaller(AuthorizedAccountContext context)
        => context.PrincipalKind == "client"
        && string.Equals(context.ApplicationId, RegisteredApplications.Code, StringComparison.Ordinal);
    /// <summary>
    /// A null entry, any lifecycle other than installed, a non-product origin or any package digest
    /// makes the workflow creator unavailable.
    /// </summary>
    private static bool IsTrustedWorkflowCreatorProduct(InstalledApplication? installed)
        => installed is not null
        && installed.Lifecycle == "installed"
        && installed.Origin == "product"
        && installed.PackageDigest is null;
    /// <summary>
    /// Shared 403 body, so a wrong caller and a missing product look the same to the client.
    /// </summary>
    private static IResult WorkflowCreatorUnavailable()
        => Results.Json(new { error = "workflow_creator_not_available" }, statusCode: 403);
    /// <summary>
    /// Aborts live hub connections for the workflow device bound to an activation. Nothing is done
    /// when no connection registry is registered or the activation has no workflow device id.
    /// </summary>
    private static async Task AbortWorkflowHubConnectionsAsync(
        HttpContext http,
        string accountId,
        string activationId,
        CancellationToken cancellationToken)
    {
        var registry = http.RequestServices.GetService<ControlConnectionRegistry>();
        if (registry is null) return;
        await using var db = new CellDbContext(
            CellDbContextFactory.CreateOptions(CellDatabaseOptions.Resolve(Home(http))));
        // The lookup is limited to the given account, so an activation id belonging to another
        // account finds nothing.
        var deviceId = await db.WorkflowCreatorActivations
            .Where(a => a.Id == activationId && a.AccountId == accountId)
            .Select(a => a.WorkflowDeviceId)
            .SingleOrDefaultAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(deviceId))
            registry.AbortDevice(accountId, deviceId);
    }
    /// <summary>
    /// Decodes a base64url string, also accepting standard base64, and requires an exact byte
    /// length. Example: 43 characters pad to (43 + 3) / 4 * 4 = 44 with one '=', which decodes to
    /// 32 bytes and passes an expected length of 32.
    /// </summary>
    private static bool TryPublicKey(JsonNode? node, int expectedLength, out byte[] key)
    {
        key = [];
        // Non-string, blank or over-128-character values are rejected before decoding; key stays
        // empty on every failure.
        if (node is not JsonValue value || !value.TryGetValue<string>(out var text) || string.IsNullOrWhiteSpace(text) || text.Length > 128)
            return false;
        try
        {
            var normalized = text.Replace('-', '+').Replace('_', '/');
            normalized = normalized.PadRight((normalized.Length + 3) / 4 * 4, '=');
            key = Convert.FromBase64String(normalized);
            return key.Length == expectedLength;
        }
        catch (FormatException) { return false; }
    }
    /// <summary>
    /// Accepts a JWK object with exactly three members: kty OKP, crv Ed25519 and x holding a
    /// 32-byte key. It returns the compact serialized JWK along with the raw x bytes, which the
    /// activation route uses for the distinct-key check.
    /// </summary>
    private static bool TryEd25519Jwk(JsonNode? node, out string jwk, out byte[] publicKey)
    {
        jwk = string.Empty;
        publicKey = [];
        if (node is not JsonObject item || item.Count != 3
            || !TryJsonString(item["kty"], out var kty) || kty != "OKP"
            || !TryJsonString(item["crv"], out var crv) || crv != "Ed25519"
            || !TryPublicKey(item["x"], 32, out publicKey)) return false;
        jwk = item.ToJsonString();
        // The serialized form must fit in 200 characters; longer input is rejected even when every
        // member is valid.
        return jwk.Length <= 200;
    }
    /// <summary>
    /// Succeeds only for a JSON string value, which includes an empty string. A null node, a number
    /// or an object returns false with an empty result.
    /// </summary>
    private static bool TryJsonString(JsonNode? node, out string result)
    {
        result = string.Empty;
        if (node is not JsonValue value || !value.TryGetValue<string>(out var text) || text is null) return false;
        result = text;
        return true;
    }
    /// <summary>
    /// Standard base64 with the padding trimmed and '+' and '/' swapped for '-' and '_', the
    /// reverse of what TryPublicKey accepts.
    /// </summary>
    private static string EncodeBase64Url(byte[] value)
        => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Returns null when the request has neither a positive length nor a content type, or when the
    /// body is not valid JSON. A chunked body with a content type is still read.
    /// </summary>
    private static async Task<JsonObject?> ReadObjectAsync(HttpContext http, CancellationToken cancellationToken)
    {
        if (http.Request.ContentLength is not > 0 && string.IsNullOrWhiteSpace(http.Request.ContentType)) return null;
        // The body is parsed as a JsonDocument and then parsed again from its raw text to get a
        // mutable JsonObject that outlives the disposed document.
        try { using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken); return JsonNode.Parse(document.RootElement.GetRawText())?.AsObject(); }
        catch (JsonException) { return null; }
    }
    /// <summary>
    /// Builds the shared error body from the exception's code and message with the status the route
    /// chooses.
    /// </summary>
    private static IResult Error(AccountAuthorizationException ex, int status)
        => Results.Json(new { error = ex.Code, message = ex.Message }, Json, statusCode: status);
    /// <summary>
    /// Returns exactly one of an error result or a context. A missing header or an invalid bearer
    /// gives 401, and a valid token lacking the action gives 403.
    /// </summary>
    private static (IResult? Error, AuthorizedAccountContext? Context) Authorize(HttpContext http, DeviceAuthService auth, string action)
    {
        var authorization = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(authorization))
            return (Results.Json(new { error = "missing_authorization" }, statusCode: 401), null);
        try
        {
            var claims = auth.ValidateBearer(authorization);
            var resolver = http.RequestServices.GetRequiredService<ApplicationAuthorizationService>();
            // The action is checked against the account named in the token itself, so a token can
            // never act on another account through this helper.
            var context = resolver.Authorize(claims, action, AuthorizationResource.ForAccount(claims.AccountId));
            return (null, context);
        }
        catch (DeviceAuthException ex)
        {
            return (Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: 401), null);
        }
        catch (AccountAuthorizationException ex)
        {
            return (Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: 403), null);
        }
    }
}
