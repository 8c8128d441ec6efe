/*
 * Agent tool that notifies the user. It always publishes an in-app notification event through the
 * session. When a server URL and bearer token are configured, it also asks NotifySender for a
 * cross-device push and maps the returned HTTP status to the tool's result text. The deep link,
 * collapse id and thread id are computed once and reused for both deliveries, so they describe the
 * same notification. The optional native_mode and target_os inputs are filtered against fixed
 * allow-lists, and invalid values are dropped without error.
 */
using System.Net.Http;
using System.Text.Json;
using Dramenex.Wire;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// <c>notify</c> — let the model push a notification to the user. The agent
/// decides WHEN: "something finished" (long task), "I need input and have no
/// command to block on", "heads-up" (going to take a while).
///
/// The notification is always surfaced in-app; the cross-device push goes
/// through the dramenex-server channel when a connection is configured. A failed
/// push marks the call as an error; a deployment without the push endpoint
/// only gets the in-app notification.
/// </summary>
public static class NotifyTool
{
    /// <summary>
    /// Ordinal, so matching is case-sensitive; the values repeat the native_mode enum in the
    /// schema.
    /// </summary>
    private static readonly HashSet<string> NativeModes = new(StringComparer.Ordinal)
    {
        "auto",
        "always",
        "backgroundOnly",
        "never",
    };

    /// <summary>
    /// Allowed target_os values, matched case-sensitively, repeating the schema's item enum.
    /// </summary>
    private static readonly HashSet<string> TargetOsValues = new(StringComparer.Ordinal)
    {
        "web",
        "desktop",
        "android",
        "ios",
    };

    public static ToolDefinition Build()
    {
        var schema = JsonSchemas.Parse(
            """
            {
              "type": "object",
              "required": ["title", "body"],
              "properties": {
                "title":    { "type": "string", "description": "Short notification title (e.g. \"Build finished\"). Keep under ~60 chars." },
                "body":     { "type": "string", "description": "One or two sentences describing what happened / what the user should do." },
                "priority": { "type": "string", "enum": ["default", "normal", "high"], "description": "Delivery priority. Default 'high' (sound + immediate)." },
                "native_mode": { "type": "string", "enum": ["auto", "always", "backgroundOnly", "never"], "description": "Optional native delivery hint for the current device. Default follows user settings." },
                "target_os": {
                  "type": "array",
                  "items": { "type": "string", "enum": ["web", "desktop", "android", "ios"] },
                  "description": "Optional current-device OS filter. The agent cannot target arbitrary sessions or devices."
                }
              }
            }
            """);

        return new ToolDefinition
        {
            Name = "notify",
            Description = "Send a push notification to the user's phone/devices. Use this to get the user's attention when a long-running task finishes, a question needs answering, or something noteworthy happens while they're away. Title is shown bold; body is the detail line.",
            ParametersSchema = schema,
            ReadOnly = true,
            TitleFactory = input =>
            {
                var title = JsonSchemas.GetString(input, "title");
                // Falls back to a generic title when title is missing or empty.
                return string.IsNullOrEmpty(title) ? "Notify user" : $"Notify: {title}";
            },
            Execute = ExecuteAsync,
        };
    }

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        // A missing title or body throws instead of returning text, even though the schema already
        // marks both as required.
        var title = JsonSchemas.GetString(input, "title")
            ?? throw new ArgumentException("`title` is required");
        var body = JsonSchemas.GetString(input, "body")
            ?? throw new ArgumentException("`body` is required");
        // Priority is not checked against the enum here. Any string, defaulting to "high", goes to
        // UrgencyForPriority and to the push unchanged.
        var priority = JsonSchemas.GetString(input, "priority") ?? "high";
        var nativeMode = ReadEnumString(input, "native_mode", NativeModes);
        var targetOs = ReadStringArray(input, "target_os", TargetOsValues);

        var deepLink = SessionNotificationSupport.BuildCodeSessionDeepLink(ctx.SessionId, "latest");
        // Without a turn id, a fresh 32-hex-digit GUID is used, so each such call gets its own
        // collapse id.
        var collapseId = SessionNotificationSupport.CollapseId("agent.contact", ctx.SessionId, ctx.TurnId ?? Guid.NewGuid().ToString("N"));
        var threadId = SessionNotificationSupport.ThreadId(ctx.SessionId);
        var urgency = SessionNotificationSupport.UrgencyForPriority(priority);

        var notification = new SessionNotificationEvent(
            Category: "agent.contact",
            Title: title,
            Body: body,
            Kind: "info",
            Urgency: urgency,
            DeepLink: deepLink,
            CollapseId: collapseId,
            ThreadId: threadId,
            NativeMode: nativeMode,
            TargetOs: targetOs);

        // Always surface the notification in-app (event forwarder broadcasts it
        // over the connected user WS, so every client shows it immediately).
        // Cross-device push goes through the dramenex-server channel below.
        var envelope = SessionEnvelopeFactory.Create(
            SessionRole.Agent,
            notification,
            null,
            null,
            ctx.TurnId,
            null,
            ctx.AgentId,
            null,
            null);
        ctx.Session.SendEnvelope(envelope);

        // The emitter is optional. It receives the envelope's id, so the emitted notification and
        // the broadcast event share one id.
        ctx.Session.NotificationEmitter?.EmitNotification(envelope.Id, notification);

        // Without a URL or token, only the in-app delivery happens. This counts as success and
        // does not set the error flag.
        if (string.IsNullOrWhiteSpace(ctx.SharedMemoryServerUrl)
            || string.IsNullOrWhiteSpace(ctx.SharedMemoryBearerToken))
            return $"Notification delivered in-app: {title} (cross-device push unavailable — no dramenex-server connection).";

        // The sender returns a nullable status; null is treated below as the server being
        // unreachable.
        var status = await NotifySender.SendForStatusAsync(
            ctx.SharedMemoryHttpClient,
            ctx.SharedMemoryServerUrl,
            ctx.SharedMemoryBearerToken,
            title,
            body,
            priority,
            ctx.SessionId,
            ctx.CancellationToken,
            new NotifySenderMetadata(
                DeepLink: deepLink,
                Category: "agent.contact",
                CollapseId: collapseId,
                ThreadId: threadId,
                NativeMode: nativeMode,
                TargetOs: targetOs)).ConfigureAwait(false);

        // A 404 is read as the push endpoint being absent from the deployment, not as a failure.
        if (status == System.Net.HttpStatusCode.NotFound)
            return $"Notification delivered in-app: {title} (cross-device push unavailable in this deployment).";

        // Any other non-2xx status, or null, marks the call as an error while still reporting the
        // in-app delivery. For example, 500 gives "returned 500", while 204 falls through to
        // success.
        if (status is not { } code || (int)code < 200 || (int)code >= 300)
        {
            ctx.ErrorSink.IsError = true;
            return status is { } statusValue
                ? $"Notification delivered in-app, but the cross-device push failed (dramenex-server returned {(int)statusValue})."
                : "Notification delivered in-app, but the cross-device push failed (dramenex-server was unreachable).";
        }

        return $"Notification sent: {title}";
    }

    /// <summary>
    /// Trims the value and accepts it only on an exact match. For example, " always " becomes
    /// "always", but "Always" becomes null.
    /// </summary>
    private static string? ReadEnumString(
        JsonElement input,
        string property,
        IReadOnlySet<string> allowed)
    {
        var value = JsonSchemas.GetString(input, property);
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        return allowed.Contains(value) ? value : null;
    }

    private static IReadOnlyList<string>? ReadStringArray(
        JsonElement input,
        string property,
        IReadOnlySet<string> allowed)
    {
        // A missing or non-array property gives null, meaning no filter.
        if (!input.TryGetProperty(property, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return null;

        var values = new List<string>();
        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) continue;
            var value = item.GetString();
            if (string.IsNullOrWhiteSpace(value)) continue;
            value = value.Trim();
            if (!allowed.Contains(value)) continue;
            // Non-strings, blanks and unknown values are skipped, and duplicates are removed. For
            // example, ["ios"," ios","mac"] becomes ["ios"].
            if (!values.Contains(value, StringComparer.Ordinal)) values.Add(value);
        }

        // An empty list becomes null, so an all-invalid array sends no OS filter instead of an
        // empty one.
        return values.Count > 0 ? values : null;
    }
}
