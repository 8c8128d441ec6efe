using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// Request readers and reply shapes of the vNext handlers, moved unchanged out of the other
/// version's maps (WorkflowVNextEndpoints.RouteMap.OtherVersion, .DraftDebugAndInputRoutes.OtherVersion and .StatusAndExtensionNodeRoutes.OtherVersion), which stay out of the build.
/// </summary>
internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Reads the body under a 24 * 1024 = 24576 byte limit. A body of exactly 24576 bytes is
    /// accepted and 24577 is rejected. The Content-Length test rejects an oversized declared length
    /// early. The read loop still enforces the limit when the length is absent or smaller than the
    /// bytes actually sent.
    /// </summary>
    private static async Task<JsonObject> ReadDraftTestRequestAsync(HttpContext http, CancellationToken cancellationToken)
    {
        const int maxBytes = 24 * 1024;
        if (http.Request.ContentLength is > maxBytes)
            throw new WorkflowVNextValidationException(new List<WorkflowDiagnostic>
            {
                new("dry_run_request_budget_exceeded", $"Draft test requests are limited to {maxBytes} bytes.", "error", "/")
            });
        await using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        while (true)
        {
            var read = await http.Request.Body.ReadAsync(chunk, cancellationToken);
            if (read == 0) break;
            // Checked before writing, so the buffer never grows past maxBytes. For example, 24000
            // bytes already buffered plus a 4096-byte chunk gives 28096, which throws.
            if (buffer.Length + read > maxBytes)
                throw new WorkflowVNextValidationException(new List<WorkflowDiagnostic>
                {
                    new("dry_run_request_budget_exceeded", $"Draft test requests are limited to {maxBytes} bytes.", "error", "/")
                });
            await buffer.WriteAsync(chunk.AsMemory(0, read), cancellationToken);
        }
        // JsonDocument.Parse throws JsonException on an empty or malformed body, and that
        // exception is not wrapped in a validation diagnostic. MaxDepth 32 limits nesting before
        // any conversion to a JsonNode.
        using var document = JsonDocument.Parse(
            buffer.ToArray(),
            new JsonDocumentOptions { MaxDepth = 32 });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new WorkflowVNextValidationException(new List<WorkflowDiagnostic>
            {
                new("invalid_draft_test_request", "Draft test request must be a JSON object.", "error", "/")
            });
        // Re-parses the raw text into a mutable JsonObject, so the result doesn't depend on the
        // document, which is disposed when this method returns.
        return JsonNode.Parse(document.RootElement.GetRawText())!.AsObject();
    }

    /// <summary>
    /// Same bounded read as the draft test reader, with a 20 * 1024 = 20480 byte limit. Overflow
    /// throws InvalidOperationException carrying a code that CredentialError maps to 400.
    /// </summary>
    private static async Task<JsonDocument> ReadBoundedJsonAsync(HttpContext http, CancellationToken cancellationToken)
    {
        if (http.Request.ContentLength is > 20 * 1024)
            throw new InvalidOperationException("workflow_http_credential_request_too_large");
        await using var material = new MemoryStream();
        var chunk = new byte[4096];
        while (true)
        {
            var count = await http.Request.Body.ReadAsync(chunk, cancellationToken);
            if (count == 0) break;
            if (material.Length + count > 20 * 1024)
                throw new InvalidOperationException("workflow_http_credential_request_too_large");
            await material.WriteAsync(chunk.AsMemory(0, count), cancellationToken);
        }
        // The writes left the position at the end of the stream. Without this reset, ParseAsync
        // would see no input and fail.
        material.Position = 0;
        return await JsonDocument.ParseAsync(material, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Whitespace-only strings are treated as missing. The returned text is not trimmed.
    /// </summary>
    private static bool TryReadString(JsonElement value, string propertyName, out string text)
    {
        if (value.TryGetProperty(propertyName, out var property) &&
            property.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(property.GetString()))
        {
            text = property.GetString()!;
            return true;
        }
        text = string.Empty;
        return false;
    }

    /// <summary>
    /// Admits a credential only for a host that an HTTP node in the saved draft actually calls. The
    /// host is compared after canonicalisation; the scheme, port and path are not compared.
    /// </summary>
    private static async Task<bool> DraftContainsHttpHostAsync(
        WorkflowVNextStore workflows, string accountId, string definitionId,
        string requestedHost, CancellationToken cancellationToken)
    {
        string canonicalHost;
        try
        {
            // A host that CanonicalHost rejects is reported as not present, so the caller answers
            // 404 instead of a host_invalid 400.
            canonicalHost = WorkflowVNextHttpCredentialService.CanonicalHost(requestedHost);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        var draft = await workflows.GetDraftAsync(accountId, definitionId, cancellationToken);
        // A missing draft, or a graph without a nodes array, means no host is admitted.
        if (draft is null || draft.Graph.ValueKind != JsonValueKind.Object ||
            !draft.Graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
            return false;
        foreach (var node in nodes.EnumerateArray())
        {
            if (node.ValueKind != JsonValueKind.Object)
                continue;
            // GetString throws InvalidOperationException when kind or operation is present but not
            // a JSON string or null. The PUT handler then routes that exception through
            // CredentialError.
            var kind = node.TryGetProperty("kind", out var kindValue) ? kindValue.GetString() : null;
            var usesHttpRequest = kind == "http-request" ||
                (kind == "sdk-action" && node.TryGetProperty("operation", out var operation) &&
                    operation.GetString() == "http.request");
            // Nodes without an absolute string URL are skipped rather than failing the search.
            if (!usesHttpRequest ||
                !node.TryGetProperty("url", out var url) ||
                url.ValueKind != JsonValueKind.String ||
                !Uri.TryCreate(url.GetString(), UriKind.Absolute, out var destination))
                continue;
            // IdnHost yields the ASCII (punycode) form of internationalised names, for example
            // "bücher.example" becomes "xn--bcher-kva.example". The canonical host must be in that
            // form to match.
            if (string.Equals(destination.IdnHost, canonicalHost, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only the listed codes are echoed back to the client. Any other InvalidOperationException
    /// message becomes workflow_http_credential_unavailable with 503, so a new error code must be
    /// added here to reach the client. reference_unavailable maps to 404, and every other listed
    /// code maps to 400.
    /// </summary>
    private static IResult CredentialError(InvalidOperationException exception)
    {
        var error = exception.Message switch
        {
            "workflow_http_credential_value_invalid" => "workflow_http_credential_value_invalid",
            "workflow_http_credential_reference_invalid" => "workflow_http_credential_reference_invalid",
            "workflow_http_credential_reference_unavailable" => "workflow_http_credential_reference_unavailable",
            "workflow_http_credential_host_invalid" => "workflow_http_credential_host_invalid",
            "workflow_http_credential_identity_invalid" => "workflow_http_credential_identity_invalid",
            "workflow_credential_reference_unavailable" => "workflow_credential_reference_unavailable",
            "workflow_http_credential_request_too_large" => "workflow_http_credential_request_too_large",
            "workflow_http_credential_request_invalid" => "workflow_http_credential_request_invalid",
            _ => "workflow_http_credential_unavailable"
        };
        var status = error == "workflow_http_credential_unavailable" ? StatusCodes.Status503ServiceUnavailable :
            error == "workflow_http_credential_reference_unavailable" ? StatusCodes.Status404NotFound :
            StatusCodes.Status400BadRequest;
        return Results.Json(new { error }, statusCode: status);
    }

    private static WorkflowVNextHumanPrincipal HumanPrincipal(DeviceAuthClaims claims) => new(
        claims.AccountId,
        claims.PrincipalId,
        null,
        claims.ApplicationId);
    private static string? ReadHumanString(JsonObject? body, string name) =>
        body is not null && body.TryGetPropertyValue(name, out var node) && node is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : null;
    private static int? ReadHumanInteger(JsonObject? body, string name) =>
        body is not null && body.TryGetPropertyValue(name, out var node) && node is JsonValue value && value.TryGetValue<int>(out var number)
            ? number
            : null;
    /// <summary>
    /// The boolean is true exactly when Authorize returns no failure for this principal. Input
    /// schemas are cloned so the public record doesn't share elements with the stored task.
    /// </summary>
    private static WorkflowVNextHumanTaskActionRecord PublicHumanAction(
        WorkflowVNextHumanTaskRecord task, WorkflowVNextHumanPrincipal principal, WorkflowVNextHumanTaskReview? review) => new(
        task.Id,
        task.InstanceId,
        task.RunId,
        task.NodeId,
        task.TaskKind,
        task.Prompt,
        task.Choices.Select(choice => new WorkflowVNextEndpoints.WorkflowVNextHumanTaskChoiceOption(
            choice.Id,
            choice.Label,
            choice.ValueKind,
            choice.InputSchema?.Clone())).ToArray(),
        task.Status,
        task.Version,
        task.ExpiresAt,
        WorkflowVNextHumanTasks.Authorize(task.Authorization, task.Assignment, principal) is null,
        review);

    private static async Task<JsonObject?> ReadStrictObjectAsync(HttpContext http, CancellationToken cancellationToken)
    {
        // Null is returned only when the request has no positive Content-Length and no
        // Content-Type. A chunked or typed request with an empty body reaches the parser and
        // throws JsonException.
        if (http.Request.ContentLength is null or <= 0 && string.IsNullOrWhiteSpace(http.Request.ContentType))
        {
            return null;
        }

        using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            // A root that is not a JSON object throws JsonException. Only the signal route turns
            // parse failures into a 400 response.
            throw new JsonException("Signal request must be a JSON object.");
        }

        // The tree is rebuilt from raw text because the JsonDocument is disposed when this method
        // returns. The JsonObject handed back must not depend on that document.
        return JsonNode.Parse(document.RootElement.GetRawText())?.AsObject();
    }

    /// <summary>
    /// Missing properties, JSON null and non-string values all give null. An empty string is
    /// returned as it is.
    /// </summary>
    private static string? ReadSignalString(JsonObject? body, string name)
    {
        if (body is not null &&
            body.TryGetPropertyValue(name, out var node) &&
            node is JsonValue value &&
            value.TryGetValue<string>(out var text))
        {
            return text;
        }

        return null;
    }

    /// <summary>
    /// Checks that an instance trigger and its consent belong together. A null trigger is treated
    /// as a manual trigger. A non-event trigger must not carry consent. An event trigger must carry
    /// consent that matches the trigger on package, event type and schema version. It must also
    /// resolve through the publisher-event authority to an account-scoped binding. The result is
    /// either a binding or a 400 problem, never both.
    /// </summary>
    private static (WorkflowPublisherEventBinding? Publisher, IResult? Problem) ResolveInstanceEventConsent(
        JsonNode? triggerNode, JsonNode? consentNode, IWorkflowPublisherEventAuthority publisherEvents)
    {
        try
        {
            var trigger = triggerNode ?? new JsonObject { ["kind"] = "manual" };
            var source = trigger["source"] as JsonObject;
            var eventTriggered = string.Equals(trigger["kind"]?.GetValue<string>(), "event", StringComparison.Ordinal)
                && string.Equals(source?["kind"]?.GetValue<string>(), "extension", StringComparison.Ordinal);
            // Manual and non-extension triggers pass with no binding when consent is absent.
            // Supplying consent for them is rejected.
            if (!eventTriggered)
                return consentNode is null ? (null, null) : (null, Results.Json(
                    new { error = "extension_event_consent_unexpected" }, statusCode: StatusCodes.Status400BadRequest));
            var packageId = source?["id"]?.GetValue<string>();
            var eventType = source?["eventType"]?.GetValue<string>();
            // A missing schemaVersion becomes 0, which the `< 1` check below rejects. Versions
            // therefore start at 1.
            var schemaVersion = source?["schemaVersion"]?.GetValue<int>() ?? 0;
            if (consentNode is not JsonObject consent || string.IsNullOrWhiteSpace(packageId)
                || string.IsNullOrWhiteSpace(eventType) || schemaVersion < 1
                || !string.Equals(consent["packageId"]?.GetValue<string>(), packageId, StringComparison.Ordinal)
                || !string.Equals(consent["eventType"]?.GetValue<string>(), eventType, StringComparison.Ordinal)
                || (consent["schemaVersion"]?.GetValue<int>() ?? 0) != schemaVersion)
                return (null, Results.Json(new { error = "extension_event_consent_required_or_mismatched" },
                    statusCode: StatusCodes.Status400BadRequest));
            // The authority's binding is compared field by field with the request, not just
            // trusted by id. The scope must be exactly "account", both in the binding and in the
            // consent.
            return publisherEvents.TryResolve(packageId, eventType, schemaVersion, out var binding)
                && string.Equals(binding.PackageId, packageId, StringComparison.Ordinal)
                && string.Equals(binding.EventType, eventType, StringComparison.Ordinal)
                && binding.SchemaVersion == schemaVersion && string.Equals(binding.Scope, "account", StringComparison.Ordinal)
                && string.Equals(consent["scope"]?.GetValue<string>(), binding.Scope, StringComparison.Ordinal)
                    ? (binding, null)
                    : (null, Results.Json(new { error = "extension_event_source_not_authoritative" },
                        statusCode: StatusCodes.Status400BadRequest));
        }
        catch (InvalidOperationException)
        {
            // GetValue throws InvalidOperationException when a field holds the wrong JSON kind,
            // for example a number where a string is expected. That case is reported like any
            // other mismatch.
            return (null, Results.Json(new { error = "extension_event_consent_required_or_mismatched" },
                statusCode: StatusCodes.Status400BadRequest));
        }
    }
}
