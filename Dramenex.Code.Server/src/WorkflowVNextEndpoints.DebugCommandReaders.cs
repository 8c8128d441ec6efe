using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

/// <summary>
/// How a debugger command's body is read (moved out of .DraftDebugAndInputRoutes.OtherVersion, whose handlers call a store the
/// program does not have; DebugCommandRequest reads its command with these).
/// </summary>
internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// UnsafeTargets is null when the property is absent or not an array. It is an empty list when
    /// the array holds no non-blank strings, so callers can tell "not sent" from "sent empty".
    /// Unlisted fields default to: durable boundary true, branch count 1, other flags false.
    /// </summary>
    private static WorkflowVNextDebugWrite ReadDebugWrite(
        JsonObject body, HttpContext http, string kind, bool interactive)
    {
        IReadOnlyList<string>? unsafeTargets = null;
        if (body?["unsafeTargets"] is JsonArray acknowledged)
        {
            var list = new List<string>();
            foreach (var node in acknowledged)
            {
                if (node is JsonValue value && value.TryGetValue<string>(out var target)
                    && !string.IsNullOrWhiteSpace(target))
                    list.Add(target);
            }
            unsafeTargets = list;
        }
        return new WorkflowVNextDebugWrite(
            Command: !string.IsNullOrWhiteSpace(kind) ? kind : ReadDebugString(body, "command") ?? "",
            CommandId: ReadDebugCommandId(body, http),
            DebuggerId: ReadDebugString(body, "debuggerId"),
            NodeId: ReadDebugString(body, "nodeId"),
            NodeKind: ReadDebugString(body, "nodeKind"),
            HttpMethod: ReadDebugString(body, "httpMethod"),
            AttemptState: ReadDebugString(body, "attemptState"),
            UnsafeTargets: unsafeTargets,
            AtDurableBoundary: ReadDebugBoolean(body, "atDurableBoundary") ?? true,
            InFlight: ReadDebugBoolean(body, "inFlight") ?? false,
            ConfirmSideEffects: ReadDebugBoolean(body, "confirmSideEffects") ?? false,
            ConfirmationToken: ReadDebugString(body, "confirmationToken"),
            EffectStatus: ReadDebugString(body, "effectStatus"),
            ServiceActivation: ReadDebugBoolean(body, "serviceActivation") ?? false,
            ParallelBranchCount: ReadDebugInteger(body, "parallelBranchCount") ?? 1,
            GraphRevision: ReadDebugInteger(body, "graphRevision"),
            RunKind: ReadDebugString(body, "runKind"),
            InteractivePermission: interactive,
            Values: body?["values"],
            Variables: body?["variables"],
            Ports: body?["ports"]);
    }

    /// <summary>
    /// A non-blank commandId in the body wins, returned untrimmed. Otherwise the Idempotency-Key
    /// header is used, trimmed. A blank header gives null.
    /// </summary>
    private static string? ReadDebugCommandId(JsonObject body, HttpContext http)
    {
        var explicitId = ReadDebugString(body, "commandId");
        if (!string.IsNullOrWhiteSpace(explicitId)) return explicitId;
        var header = http.Request.Headers["Idempotency-Key"].ToString();
        return string.IsNullOrWhiteSpace(header) ? null : header.Trim();
    }

    /// <summary>
    /// Only JSON strings count. Numbers, booleans and objects give null, and strings are not
    /// trimmed.
    /// </summary>
    private static string? ReadDebugString(JsonObject? body, string name)
    {
        if (body is not null && body.TryGetPropertyValue(name, out var node) &&
            node is JsonValue value && value.TryGetValue<string>(out var text))
            return text;
        return null;
    }

    private static bool? ReadDebugBoolean(JsonObject? body, string name)
    {
        if (body is not null && body.TryGetPropertyValue(name, out var node) &&
            node is JsonValue value && value.TryGetValue<bool>(out var flag))
            return flag;
        return null;
    }

    /// <summary>
    /// TryGetValue&lt;int&gt; fails for fractions and for values outside Int32, such as 3.5 or
    /// 2147483648. Those read as null, so the caller's default applies.
    /// </summary>
    private static int? ReadDebugInteger(JsonObject? body, string name)
    {
        if (body is not null && body.TryGetPropertyValue(name, out var node) &&
            node is JsonValue value && value.TryGetValue<int>(out var number))
            return number;
        return null;
    }
}
