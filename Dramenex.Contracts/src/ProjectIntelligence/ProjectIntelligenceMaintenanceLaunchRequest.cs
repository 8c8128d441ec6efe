/*
 * Declares immutable records for maintenance operations: a work scope of optional product ids and
 * area, a request pairing an operation id and expected revision with source, action and optional
 * launch preferences, and a context listing changed fields and undo details.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.ProjectIntelligence
{
    public sealed record ProjectIntelligenceWorkScopeSelection(
        IReadOnlyList<string>? ProductIds = null,
        string? AreaId = null);

    /// <summary>
    /// When LaunchPreferences is null, System.Text.Json leaves the property out of serialized
    /// output.
    /// </summary>
    public sealed record ProjectIntelligenceMaintenanceOperationRequest(
        string OperationId,
        long ExpectedRevision,
        ProjectIntelligenceMaintenanceSource Source,
        ProjectIntelligenceMaintenanceAction Action,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        ProjectIntelligenceMaintenanceLaunchPreferences? LaunchPreferences = null);

    /// <summary>
    /// FastMode defaults to false, but each nullable setting must be passed positionally, even as
    /// null.
    /// </summary>
    public sealed record ProjectIntelligenceMaintenanceLaunchPreferences(
        string? Model,
        string? IntegrationAccountId,
        string? PermissionMode,
        string? ReasoningEffort,
        bool FastMode = false);

    /// <summary>
    /// Unless supplied, UndoOfOperationId is null and RecordKind is "work_item".
    /// </summary>
    public sealed record ProjectIntelligenceMaintenanceOperationContext(
        string OperationId,
        ProjectIntelligenceMaintenanceSource Source,
        string ActionType,
        string WorkItemId,
        IReadOnlyList<string> ChangedFields,
        bool UndoAvailable,
        string? UndoOfOperationId = null,
        string RecordKind = "work_item");
}
