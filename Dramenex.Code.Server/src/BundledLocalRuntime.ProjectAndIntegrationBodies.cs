/*
 * Defines the shapes of JSON bodies for projects, workspace materialization, session handoff,
 * integrations and sessions, which System.Text.Json fills through record constructors or property
 * setters. The property: target places each JsonPropertyName on the record's generated property,
 * and the serializer matches that property to the constructor parameter of the same name. The only
 * logic is the label tracking on the integration update body.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using static Dramenex.Code.Server.BundledLocalDataStore;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    internal sealed partial record CreateProjectBody(string? Title, string? Description, CreateWorkspaceInput? Workspace);
    private sealed partial record MaterializeWorkspaceBody(
        [property: JsonPropertyName("executionEnvironmentId")]
        string ExecutionEnvironmentId,
        [property: JsonPropertyName("cwd")]
        string? Cwd,
        [property: JsonPropertyName("workspaceRoot")]
        string? WorkspaceRoot,
        [property: JsonPropertyName("confirmWriterTransfer")]
        bool ConfirmWriterTransfer = false);
    /// <summary>
    /// ConfirmWriterTransfer becomes false when the key is absent from the JSON, because the
    /// serializer falls back to the constructor parameter's default value.
    /// </summary>
    private sealed record SessionHandoffBody(
        [property: JsonPropertyName("executionEnvironmentId")]
        string ExecutionEnvironmentId,
        [property: JsonPropertyName("confirmWriterTransfer")]
        bool ConfirmWriterTransfer = false);
    private sealed record CreateIntegrationBody(
        string Provider,
        string Label,
        [property: JsonPropertyName("siteOrOrg")]
        string? SiteOrOrg,
        [property: JsonPropertyName("accountHandle")]
        string? AccountHandle,
        IReadOnlyList<string>? Scopes,
        [property: JsonPropertyName("tokenPayload")]
        string? TokenPayload,
        [property: JsonPropertyName("tokenExpiresAt")]
        long? TokenExpiresAt,
        string? Transport,
        [property: JsonPropertyName("machineId")]
        string? MachineId,
        [property: JsonPropertyName("authMethodId")]
        string? AuthMethodId,
        [property: JsonPropertyName("models")]
        IReadOnlyList<string>? Models);

    /// <summary>
    /// This is a class with a custom setter, not a record, so that a partial update can tell a
    /// label that was left out from one that was sent as null.
    /// </summary>
    internal sealed class UpdateIntegrationBody
    {
        private string? _label;

        [JsonPropertyName("label")]
        public string? Label
        {
            get => _label;
            set
            {
                _label = value;
                // The serializer calls this setter whenever the "label" key is present, even when
                // its value is null. So {"label":null} sets the flag, while {} leaves it false.
                LabelWasProvided = true;
            }
        }

        /// <summary>
        /// Excluded from JSON, so only the Label setter can change this flag.
        /// </summary>
        [JsonIgnore]
        public bool LabelWasProvided { get; private set; }

        /// <summary>
        /// Models has no such flag, so a missing key and an explicit null both leave it null.
        /// </summary>
        [JsonPropertyName("models")]
        public IReadOnlyList<string>? Models { get; set; }
    }
    private sealed record CreateSessionBody(
        string? Tag,
        string? Metadata,
        string? AgentState,
        [property: JsonPropertyName("dataEncryptionKey")]
        string? DataEncryptionKey,
        [property: JsonPropertyName("workspaceId")]
        string? WorkspaceId,
        [property: JsonPropertyName("projectId")]
        string? ProjectId);

    private sealed record ReconcileExecutionEnvironmentSessionsBody(
        [property: JsonPropertyName("activeSessionIds")]
        IReadOnlyList<string>? ActiveSessionIds)
    {
        // The machine whose environment the sessions are reconciled onto, and the sessions its daemon
        // runs there (desiredSessionIds, as the daemon's reconcile sends them).
        [JsonPropertyName("machineId")]
        public string? MachineId { get; init; }
        /// <summary>
        /// The C# name differs from the JSON key, so senders must use desiredSessionIds and not
        /// sessionIds.
        /// </summary>
        [JsonPropertyName("desiredSessionIds")]
        public IReadOnlyList<string>? SessionIds { get; init; }
    }
    private sealed partial record ImportSessionBody(
        string? Tag,
        string? Kind,
        string? Metadata,
        [property: JsonPropertyName("dataEncryptionKey")]
        string? DataEncryptionKey,
        [property: JsonPropertyName("workspaceId")]
        string? WorkspaceId,
        [property: JsonPropertyName("projectId")]
        string? ProjectId,
        IReadOnlyList<ImportSessionMessageItem>? Messages);
}
