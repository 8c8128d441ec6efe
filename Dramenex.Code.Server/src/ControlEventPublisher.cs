/*
 * Sends control-plane messages to SignalR hub groups, wrapping each payload in a ControlEvent
 * stamped with a shared sequence number and a UTC millisecond time. Callers choose the audience by
 * method: an account, a machine, a set of devices, every connection, or the groups derived from a
 * domain event or an invalidation scope. Several paths send a second "state.invalidate" message to
 * the workflow designer application group, because ControlHub does not put designer connections in
 * the account group. Every message passes through Envelope, so sequence numbers rise across all
 * audiences.
 */
using Dramenex.Auth;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>
/// Sequence and OccurredAt are filled by Envelope; EventId and Cursor are set only for domain
/// events, so other messages carry null there.
/// </summary>
internal sealed record ControlEvent(
    string Type,
    long Sequence,
    long OccurredAt,
    JsonElement Payload,
    string? EventId = null,
    long? Cursor = null);

/// <summary>
/// Fans immutable change messages into account/device control groups.
///
/// Invalidation events carry only a topic and an optional scope.
/// </summary>
internal sealed class ControlEventPublisher(
    IHubContext<ControlHub> hub,
    ILogger<ControlEventPublisher>? log = null,
    DeviceAuthDatabase? authDatabase = null)
{
    /// <summary>
    /// Incremented once per Envelope call, so a message sent to several groups in one SendAsync
    /// shares one number, while the two messages of a dual publish get consecutive numbers.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Counts InvalidateAllAsync calls; each call's new value is written to the warning log.
    /// </summary>
    private long _globalInvalidationCount;

    /// <summary>Monotonic wake counter for replay clients. It is deliberately advisory.</summary>
    public long WakeSequence => Interlocked.Read(ref _sequence);
    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic while other threads increment the counter.
    /// </summary>
    public long GlobalInvalidationCount => Interlocked.Read(ref _globalInvalidationCount);

    /// <summary>
    /// Always sends to the account group; only the exact type "execution-environment.upsert" adds
    /// an "entities" invalidation for the designer group, and any other type returns the single
    /// send task.
    /// </summary>
    public Task PublishAccountAsync(string accountId, string type, object payload, CancellationToken cancellationToken = default)
    {
        var hostTask = hub.Clients.Group(ControlHubGroups.Account(accountId)).SendAsync("controlEvent", Envelope(type, payload), cancellationToken);
        if (!String.Equals(type, "execution-environment.upsert", StringComparison.Ordinal)) return hostTask;
        var designerTask = hub.Clients.Group(ControlHubGroups.Application(accountId, "app.dramenex-workflow-designer")).SendAsync(
            "controlEvent",
            Envelope("state.invalidate", MergeInvalidation("entities", new { entityType = "execution-environment", action = "execution-environment-upsert" })),
            cancellationToken);
        return Task.WhenAll(hostTask, designerTask);
    }

    public Task PublishAllAsync(string type, object payload, CancellationToken cancellationToken = default) =>
        hub.Clients.All.SendAsync("controlEvent", Envelope(type, payload), cancellationToken);

    /// <summary>
    /// Mirrors PublishAccountAsync for one machine's group, with the trigger
    /// "execution-environment.changed" and the machine id added as entityId in the designer
    /// invalidation.
    /// </summary>
    public Task PublishMachineAsync(string accountId, string machineId, string type, object payload, CancellationToken cancellationToken = default)
    {
        var hostTask = hub.Clients.Group(ControlHubGroups.Machine(accountId, machineId)).SendAsync("controlEvent", Envelope(type, payload), cancellationToken);
        if (!String.Equals(type, "execution-environment.changed", StringComparison.Ordinal)) return hostTask;
        var designerTask = hub.Clients.Group(ControlHubGroups.Application(accountId, "app.dramenex-workflow-designer")).SendAsync(
            "controlEvent",
            Envelope("state.invalidate", MergeInvalidation("entities", new { entityType = "execution-environment", entityId = machineId, action = "execution-environment-changed" })),
            cancellationToken);
        return Task.WhenAll(hostTask, designerTask);
    }

    /// <summary>
    /// Builds the group list in one pass: the account group, the subject's resource group if
    /// TryResource accepts its kind and id, and the designer group for types starting with
    /// "dramenex.workflow.vnext.". All of them receive one envelope, so they share one sequence
    /// number, and the event id and cursor are copied into it.
    /// </summary>
    public Task PublishDomainEnvelopeAsync(DomainEventEnvelope envelope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        var groups = new List<string> { ControlHubGroups.Account(envelope.AccountId) };
        var resource = ControlHubGroups.TryResource(envelope.AccountId, envelope.Subject.Kind, envelope.Subject.Id);
        if (resource is not null) groups.Add(resource);
        if (envelope.Type.StartsWith("dramenex.workflow.vnext.", StringComparison.Ordinal))
            groups.Add(ControlHubGroups.Application(envelope.AccountId, "app.dramenex-workflow-designer"));
        return hub.Clients.Groups(groups.ToArray()).SendAsync(
            "controlEvent",
            Envelope("domain.event", envelope, envelope.EventId, envelope.Cursor),
            cancellationToken);
    }

    /// <summary>
    /// For topic "entities" with scope { entityType = "machine", entityId = "m1" } on account A,
    /// the groups are "account:A", "resource:A:machine:m1" from the entityType fallback, and the
    /// designer group. The payload is the topic merged with the scope's fields.
    /// </summary>
    public Task InvalidateAccountAsync(string accountId, string topic, object? scope = null, CancellationToken cancellationToken = default)
    {
        var payload = MergeInvalidation(topic, scope);
        var resource = ControlHubGroups.TryResourceFromScope(accountId, scope);
        var groups = new List<string> { ControlHubGroups.Account(accountId) };
        if (resource is not null) groups.Add(resource);
        if (IsWorkflowDesignerReadInvalidation(topic, scope))
            groups.Add(ControlHubGroups.Application(accountId, "app.dramenex-workflow-designer"));
        // Distinct drops repeated names, so a group never appears twice in the list.
        return hub.Clients.Groups(groups.Distinct(StringComparer.Ordinal).ToArray()).SendAsync(
            "controlEvent",
            Envelope("state.invalidate", payload),
            cancellationToken);
    }

    /// <summary>
    /// The designer receives every "provider-account-status" invalidation and "entities"
    /// invalidations whose entityType is one of four string values; a null scope, a non-object
    /// scope or a non-string entityType returns false.
    /// </summary>
    private static bool IsWorkflowDesignerReadInvalidation(string topic, object? scope)
    {
        if (String.Equals(topic, "provider-account-status", StringComparison.Ordinal)) return true;
        if (!String.Equals(topic, "entities", StringComparison.Ordinal) || scope is null) return false;
        // A JsonElement scope is used as is; other objects are serialized with default options,
        // which keep property names as declared, so an anonymous type's entityType member matches.
        var json = scope as JsonElement? ?? JsonSerializer.SerializeToElement(scope);
        return json.ValueKind == JsonValueKind.Object
            && json.TryGetProperty("entityType", out var entityType)
            && entityType.ValueKind == JsonValueKind.String
            && entityType.GetString() is "machine" or "integration" or "provider-models" or "execution-environment";
    }

    /// <summary>Last-resort reconciliation after a missed connection/group membership.</summary>
    public Task InvalidateAllAsync(string topic, object? scope = null, CancellationToken cancellationToken = default)
    {
        // Incremented before logging so the log line carries this call's own count.
        var count = Interlocked.Increment(ref _globalInvalidationCount);
        log?.LogWarning("control.invalidate_all topic={Topic} count={Count}", topic, count);
        // Goes through PublishAllAsync, so every connected client receives the invalidation
        // whatever its account.
        return PublishAllAsync("state.invalidate", MergeInvalidation(topic, scope), cancellationToken);
    }

    public Task PublishDevicesAsync(string accountId, IReadOnlySet<string> deviceIds, string type, object payload, CancellationToken cancellationToken = default)
    {
        // An empty set returns a completed task without calling the hub.
        if (deviceIds.Count == 0) return Task.CompletedTask;
        var groups = deviceIds.Select(deviceId => ControlHubGroups.Device(accountId, deviceId)).ToArray();
        return hub.Clients.Groups(groups).SendAsync("controlEvent", Envelope(type, payload), cancellationToken);
    }

    /// <summary>
    /// Forwards a pre-serialized event envelope, using its own type field as the event type.
    /// </summary>
    public async Task PublishSerializedAsync(
        string accountId,
        string payloadJson,
        IReadOnlySet<string>? targetDeviceIds = null,
        CancellationToken cancellationToken = default)
    {
        // JsonDocument.Parse throws on malformed JSON before anything is sent.
        using var document = JsonDocument.Parse(payloadJson);
        // Clone gives an element that outlives the document, which the using disposes when the
        // method returns.
        var payload = document.RootElement.Clone();
        // A missing or non-string "type" property falls back to "sync.update".
        var type = payload.TryGetProperty("type", out var typeElement) && typeElement.ValueKind == JsonValueKind.String
            ? typeElement.GetString() ?? "sync.update"
            : "sync.update";
        // The direct send starts here, so it runs while the mapping lookup below is awaited; a
        // non-null but empty target set sends nothing directly.
        var directPublish = targetDeviceIds is null
            ? PublishAccountAsync(accountId, type, payload, cancellationToken)
            : PublishDevicesAsync(accountId, targetDeviceIds, type, payload, cancellationToken);

        // The extra fan-out needs all of: type "notification", a string scope equal to "account",
        // and a database given to the constructor.
        if (type == "notification"
            && payload.TryGetProperty("scope", out var scopeElement)
            && scopeElement.ValueKind == JsonValueKind.String
            && String.Equals(scopeElement.GetString(), "account", StringComparison.Ordinal)
            && authDatabase is not null)
        {
            var mappings = await authDatabase.GetActiveWorkflowCreatorNotificationMappingsAsync(accountId, cancellationToken).ConfigureAwait(false);
            // With target devices, only mappings whose source device is targeted are kept; equal
            // group names are then merged.
            var groups = mappings
                .Where(mapping => targetDeviceIds is null || targetDeviceIds.Contains(mapping.SourceDeviceId))
                .Select(mapping => ControlHubGroups.WorkflowAccountNotificationDevice(accountId, mapping.SourceDeviceId, mapping.WorkflowDeviceId))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (groups.Length > 0)
            {
                // The second Envelope call gives the notification groups their own, higher
                // sequence number.
                await Task.WhenAll(
                    directPublish,
                    hub.Clients.Groups(groups).SendAsync("controlEvent", Envelope(type, payload), cancellationToken))
                    .ConfigureAwait(false);
                return;
            }
        }

        // Reached when the conditions above fail or no mapping matched, leaving only the direct
        // send.
        await directPublish.ConfigureAwait(false);
    }

    /// <summary>
    /// Payloads are serialized with web defaults, which camel-case property names; a JsonElement
    /// payload is written unchanged.
    /// </summary>
    private ControlEvent Envelope(string type, object payload, string? eventId = null, long? cursor = null) => new(
        type,
        Interlocked.Increment(ref _sequence),
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        JsonSerializer.SerializeToElement(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
        eventId,
        cursor);

    /// <summary>
    /// The result starts with "topic", then copies each scope property; a scope property named
    /// "topic" replaces it. The scope must serialize to a JSON object, because EnumerateObject
    /// throws for any other kind.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> MergeInvalidation(string topic, object? scope)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal) { ["topic"] = topic };
        if (scope is null) return result;
        foreach (var property in JsonSerializer.SerializeToElement(scope).EnumerateObject())
        {
            // Clone makes each value independent of the element the scope was serialized into.
            result[property.Name] = property.Value.Clone();
        }
        return result;
    }
}
