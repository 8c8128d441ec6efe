/*
 * Declares immutable records giving the JSON body shapes for session metadata, agent state and
 * posted, queued or edited messages.
 */
using System.Collections.Generic;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    internal sealed partial record ServedModelOption;

    /// <summary>
    /// JsonPropertyName pins these camelCase wire names, so they hold whatever naming policy the
    /// serializer uses.
    /// </summary>
    private sealed record UpdateSessionMetadataBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("metadata")] string Metadata,
        [property: System.Text.Json.Serialization.JsonPropertyName("metadataVersion")] int MetadataVersion);

    private sealed record UpdateSessionAgentStateBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("agentState")]
        string AgentState,
        [property: System.Text.Json.Serialization.JsonPropertyName("agentStateVersion")]
        int AgentStateVersion);

    /// <summary>
    /// WorkflowEventDeliveryId defaults to null, so callers and JSON may omit it.
    /// </summary>
    private sealed record PostSessionMessagesBody(
        IReadOnlyList<PostSessionMessageItem> Messages,
        string? WorkflowEventDeliveryId = null);

    private sealed record PostSessionMessageItem(string LocalId, string Content);

    private sealed record QueueSessionMessageBody(string LocalId, string Content);

    /// <summary>
    /// Every field is nullable, so a body may carry any subset; an omitted field stays null.
    /// </summary>
    private sealed record UpdateQueuedSessionMessageBody(string? Content, int? Position, int? Version);

    private sealed partial record KvMutateBody;
}
