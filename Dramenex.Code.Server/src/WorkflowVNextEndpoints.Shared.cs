using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;
using Dramenex.Extensions.Abstractions.Context;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

/// <summary>
/// The helpers that this version's handlers (WorkflowVNextEndpoints.DefinitionHandlers and the route map) share,
/// moved unchanged out of the pieces whose routes stay out of the build.
/// </summary>
internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Runs the handler and turns the store's refusals into responses, as the handlers rely on: a
    /// missing record gives the shared 404, a lost ETag or state race 409 with the current tag, an
    /// invalid document 400 with its diagnostics. (The other version also flushed an optional
    /// CloudDataProtector here; that type stands nowhere and nothing registers it.)
    /// </summary>
    private static async Task<IResult> WriteAsync(HttpContext http, Func<Task<IResult>> action)
    {
        try
        {
            return await action();
        }
        catch (WorkflowVNextNotFoundException) { return NotFound(); }
        catch (WorkflowVNextConflictException conflict)
        {
            return Results.Json(new { error = conflict.Code, current_etag = conflict.CurrentEtag }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (WorkflowVNextValidationException exception)
        {
            return Results.Json(new { error = "workflow_vnext_invalid", diagnostics = exception.Diagnostics }, statusCode: StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    /// Yields the trimmed If-Match header. An absent or whitespace-only header becomes null, so
    /// callers never see an empty string.
    /// </summary>
    private static string? IfMatch(HttpContext http)
    {
        var value = http.Request.Headers.IfMatch.ToString();
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Shared 404 body, so every missing-item response in this file has the same error code.
    /// </summary>
    private static IResult NotFound() => Results.Json(new { error = "workflow_vnext_not_found" }, statusCode: 404);


    /// <summary>
    /// Authenticates, unless already-validated claims are passed in, and then checks the action
    /// against the workflow resource. On any failure it returns a result and null claims, which is
    /// the contract every caller relies on.
    /// </summary>
    private static (IResult? Failure, DeviceAuthClaims? Claims) Authorize(HttpContext http, DeviceAuthService auth, string action, string resourceId, bool requireDesigner = false, string? trustedProjectId = null, string? trustedWorkspaceId = null, DeviceAuthClaims? validatedClaims = null)
    {
        // Passing validatedClaims skips a second authentication of the same request.
        var (failure, claims) = validatedClaims is null ? Authenticate(http, auth) : (null, validatedClaims);
        if (failure is not null) return (failure, claims);
        try
        {
            var authorization = http.RequestServices.GetRequiredService<ApplicationAuthorizationService>();
            // An empty resource id falls back to the account id as the resource. When no trusted
            // workspace is given, a resource id that starts with "ws_" is also passed as the
            // workspace. "ws_wf" is one such id.
            authorization.Authorize(claims!, action,
                Dramenex.Auth.AuthorizationResource.ForWorkflow(claims!.AccountId, string.IsNullOrWhiteSpace(resourceId) ? claims.AccountId : resourceId,
                    trustedProjectId, trustedWorkspaceId ?? (resourceId.StartsWith("ws_", StringComparison.Ordinal) ? resourceId : null)));
            // The designer check runs only after the action is authorized. A permitted caller
            // using any other registered application still gets 403.
            if (requireDesigner)
            {
                var application = RegisteredApplications.Resolve(claims.Product, claims.ApplicationId);
                if (!string.Equals(application.Id, "app.dramenex-workflow-designer", StringComparison.Ordinal))
                    throw new AccountAuthorizationException("authoring_forbidden", "Workflow authoring is reserved for the registered Workflow Designer application.");
            }
            return (null, claims);
        }
        catch (DeviceAuthException exception)
        {
            return (Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: 401), null);
        }
        catch (AccountAuthorizationException exception)
        {
            // account_mismatch maps to 404 and every other authorization code maps to 403. A
            // resource in another account therefore gets the same status code as one that does not
            // exist.
            var resourceMiss = string.Equals(exception.Code, "account_mismatch", StringComparison.Ordinal);
            var code = resourceMiss ? 404 : 403;
            return (Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: code), null);
        }
    }


    /// <summary>
    /// Callers must test Failure before touching Claims. Claims is null on every failure path. Only
    /// DeviceAuthException is turned into a 401; any other exception from validation propagates.
    /// </summary>
    private static (IResult? Failure, DeviceAuthClaims Claims) Authenticate(HttpContext http, DeviceAuthService auth)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header))
            return (Results.Json(new { error = "missing_authorization" }, statusCode: StatusCodes.Status401Unauthorized), null!);

        try
        {
            return (null!, auth.ValidateBearer(header));
        }
        catch (DeviceAuthException exception)
        {
            return (Results.Json(new { error = exception.Code, detail = exception.Message }, statusCode: StatusCodes.Status401Unauthorized), null!);
        }
    }


    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);


    /// <summary>
    /// Returns the first failing error code, or null when every extension node passes. Null also
    /// comes back when the draft does not exist. Nodes are checked in graph order, and each node
    /// goes through the binding, package, digest, confirmation, grant and secret checks in that
    /// order.
    /// </summary>
    private static async Task<string?> ValidateCurrentExtensionBindingsAsync(
        WorkflowVNextStore store,
        IInstalledPackageDirectory packages,
        IInstalledContributionInvoker invoker,
        IHostSecretService secrets,
        string accountId,
        string definitionId,
        CancellationToken cancellationToken)
    {
        var draft = await store.GetDraftAsync(accountId, definitionId, cancellationToken);
        if (draft is null)
        {
            return null;
        }

        var nodes = draft.Graph.GetProperty("nodes").EnumerateArray().Where(node =>
            node.ValueKind == JsonValueKind.Object &&
            node.TryGetProperty("kind", out var kind) &&
            kind.GetString() == "workflow-extension-node");
        // Selections are resolved once, before the loop, and every node is matched against that
        // same list.
        var selections = await ResolveExtensionToolSelections(
            packages,
            invoker,
            accountId,
            definitionId,
            cancellationToken);
        foreach (var node in nodes)
        {
            var nodeId = node.GetProperty("id").GetString()!;
            var binding = await store.GetExtensionNodeBindingAsync(
                accountId,
                definitionId,
                nodeId,
                cancellationToken);
            // The node's bindingId must equal the stored binding's id. A node whose id is stale is
            // reported the same way as a node with no binding.
            if (binding is null || binding.BindingId != node.GetProperty("bindingId").GetString())
            {
                return "workflow_extension_binding_unavailable";
            }

            var package = packages.Resolve(binding.PackageId).Package;
            if (package is null)
            {
                return "workflow_extension_package_unavailable";
            }

            // A change in version alone is also reported as digest_changed.
            if (package.PackageDigest != binding.PackageDigest ||
                package.Version != binding.PackageVersion)
            {
                return "workflow_extension_package_digest_changed";
            }

            // Version is not part of this match; the package check above has already pinned it.
            // SingleOrDefault throws if the tool list holds the same package, digest and
            // contribution twice.
            var selection = selections.SingleOrDefault(selection =>
                selection.Package.PackageId == binding.PackageId &&
                selection.Package.PackageDigest == binding.PackageDigest &&
                selection.Tool.ContributionId == binding.ContributionId);
            // This check runs before the null check, and the null-conditional keeps it safe. A
            // missing selection falls through to extension_grant_missing.
            if (selection?.Tool.RequiresConfirmation == true)
            {
                return "workflow_extension_confirmation_required";
            }

            if (selection is null)
            {
                return "extension_grant_missing";
            }

            if (WorkflowExtensionNodeSecrets.HasUnreadyConfiguredSlot(binding, secrets))
            {
                return "workflow_extension_secret_revoked";
            }
        }

        return null;
    }


    private static async Task<IReadOnlyList<ExtensionToolSelection>> ResolveExtensionToolSelections(
        IInstalledPackageDirectory packages,
        IInstalledContributionInvoker invoker,
        string accountId,
        string definitionId,
        CancellationToken cancellationToken)
    {
        var result = new List<ExtensionToolSelection>();
        // The same authoring string serves as the auth context name and as the execution context
        // id, so both carry the definition id.
        var authContext = WorkflowAuthContext.Create(accountId, $"workflow-vnext-authoring:{definitionId}");
        var context = ExtensionExecutionContext.FromHost(
            accountId,
            authContext.ApplicationId,
            authContext.PrincipalKind,
            authContext.PrincipalId,
            $"workflow-vnext-authoring:{definitionId}",
            "workflow-extension-selection",
            "workflow-authoring");
        foreach (var tool in await invoker.ListToolsAsync(context, cancellationToken))
        {
            var package = packages.Resolve(tool.PackageId).Package;
            // Tools whose package is not installed, whose digest differs from the installed one,
            // or whose contribution the package does not declare are dropped silently.
            if (package is null || package.PackageDigest != tool.PackageDigest || !package.ContributionIds.Contains(tool.ContributionId))
            {
                continue;
            }

            // Selection ids hash package id, version, digest and contribution id, joined with NUL
            // so that adjacent fields cannot run together (for example "ab"+"c" and "a"+"bc" hash
            // differently). Only the first 32 hex characters (128 bits) are kept, so an id is
            // "wsel_" plus 32 lowercase hex characters, 37 characters in all. A new package
            // version or digest gives a new id, so an id taken before an upgrade no longer
            // matches.
            var selectionIdBytes = SHA256.HashData(
                Encoding.UTF8.GetBytes($"{package.PackageId}\0{package.Version}\0{package.PackageDigest}\0{tool.ContributionId}"));
            result.Add(new ExtensionToolSelection(
                $"wsel_{Convert.ToHexString(selectionIdBytes).ToLowerInvariant()[..32]}",
                package,
                tool));
        }

        return result;
    }


    /// <summary>
    /// The catalogue check of an instance trigger, under the name CreateInstanceAsync calls it by;
    /// the check is TriggerImportGuard's (null: the trigger may be stored).
    /// </summary>
    private static Task<IResult?> ValidateCataloguedEventSourceAsync(
        JsonNode trigger,
        string accountId,
        string definitionId,
        WorkflowVNextStore store,
        WorkflowVNextEventSourceCatalog catalog,
        WorkflowVNextMcpObserver mcpObserver,
        CancellationToken cancellationToken)
        => TriggerImportGuard(trigger, accountId, definitionId, store, mcpObserver, catalog, cancellationToken);

    private sealed record PackageBuildResult(
        JsonElement? Package,
        IReadOnlyList<WorkflowDiagnostic> Diagnostics);

    private sealed partial record AgentEventSubscriptionCreateBody(
        string SourceVersionId,
        string EventType,
        int SchemaVersion,
        string SessionId,
        string AgentId,
        string InstructionTemplate,
        IReadOnlyList<WorkflowAgentEventPayloadBinding> PayloadMapping);

    /// <summary>
    /// A declared length over the limit gets a 413 straight away. Otherwise the server-side limit
    /// is lowered, so a body without a declared length is cut off while it is read. The feature
    /// becomes read-only once reading has started, which is why this runs before the body is
    /// touched.
    /// </summary>
    private static IResult? LimitAgentEventRequestBody(HttpContext http, long maximumBytes)
    {
        if (http.Request.ContentLength > maximumBytes)
            return Results.Json(new { error = "request_too_large" }, statusCode: StatusCodes.Status413PayloadTooLarge);
        var feature = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (feature is not null && !feature.IsReadOnly) feature.MaxRequestBodySize = maximumBytes;
        return null;
    }

    /// <summary>
    /// Tests a grant's scope JSON against a binding. A blank scope allows everything. Each key
    /// present narrows the scope, and an absent key does not restrict. A root that is not an
    /// object, or JSON that does not parse, denies.
    /// </summary>
    private static bool PublisherGrantScopeAllows(string scopeJson, WorkflowPublisherEventBinding binding)
    {
        if (string.IsNullOrWhiteSpace(scopeJson))
        {
            return true;
        }

        try
        {
            using var document = JsonDocument.Parse(scopeJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // "types" must be an array and must list the binding's event type. An empty array
            // denies.
            if (document.RootElement.TryGetProperty("types", out var types))
            {
                if (types.ValueKind != JsonValueKind.Array || !types.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String
                    && string.Equals(item.GetString(), binding.EventType, StringComparison.Ordinal)))
                {
                    return false;
                }
            }
            if (document.RootElement.TryGetProperty("type", out var type)
                && (type.ValueKind != JsonValueKind.String || !string.Equals(type.GetString(), binding.EventType, StringComparison.Ordinal)))
            {
                return false;
            }
            // "schemaVersion" is an upper bound. A scope with 2 accepts bindings at versions 1 and
            // 2 and rejects version 3.
            if (document.RootElement.TryGetProperty("schemaVersion", out var schema)
                && (!schema.TryGetInt32(out var maxSchema) || binding.SchemaVersion > maxSchema))
            {
                return false;
            }
            return !document.RootElement.TryGetProperty("publisherPackageId", out var publisher)
                || (publisher.ValueKind == JsonValueKind.String && string.Equals(publisher.GetString(), binding.PackageId, StringComparison.Ordinal));
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
