/*
 * Immutable records for maintenance operations on work items: a target snapshot, a receipt that
 * embeds that target, and a page of receipts scoped to one account, project and session.
 */
namespace Dramenex.Contracts.ProjectIntelligence
{
    public sealed record ProjectIntelligenceMaintenanceTarget(
        string WorkItemId,
        string DisplayCode,
        string Title,
        string WorkKind,
        int? Priority,
        System.Collections.Generic.IReadOnlyList<string> Tags,
        bool Archived,
        System.Collections.Generic.IReadOnlyList<string>? ProductIds = null,
        string? AreaId = null,
        string? RecordKind = null
    )
    {
        /// <summary>
        /// The positional RecordKind is redeclared as an explicit property so that this attribute
        /// applies to it, and System.Text.Json then leaves the field out when it is null.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? RecordKind { get; init; } = RecordKind;
    }

    /// <summary>
    /// Receipts use record value equality, but the ChangedFields list is compared by reference, not
    /// by its contents.
    /// </summary>
    public sealed record ProjectIntelligenceMaintenanceOperationReceipt(
        string OperationId,
        string Status,
        string Code,
        long Revision,
        bool Replayed,
        ProjectIntelligenceMaintenanceSource Source,
        string ActionType,
        ProjectIntelligenceMaintenanceTarget Target,
        System.Collections.Generic.IReadOnlyList<string> ChangedFields,
        bool UndoAvailable,
        string? UndoOfOperationId = null
    );

    public sealed record ProjectIntelligenceMaintenanceOperationPage(
        string AccountId,
        string ProjectId,
        string SessionId,
        System.Collections.Generic.IReadOnlyList<ProjectIntelligenceMaintenanceOperationReceipt> Operations,
        string? NextCursor
    );
}
