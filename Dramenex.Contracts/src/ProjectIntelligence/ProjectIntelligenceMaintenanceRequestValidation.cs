namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Checks maintenance operations (work, feature and area changes asked for from a session message
/// or a workflow finding) before the store applies them.
/// </summary>
public static class ProjectIntelligenceMaintenanceRequestValidation
{
    /// <summary>
    /// Matched case-sensitively; see IsDisplayCode.
    /// </summary>
    public const string DisplayCodePrefix = "LANVEDOR-";
    private static readonly HashSet<string> ActionTypes = new(StringComparer.Ordinal)
    {
        "work.create", "work.update", "work.archive", "work.undo", "feature.create", "feature.update", "area.create"
    };

    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceMaintenanceOperationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Issues are collected rather than returned at the first one, so one request can report
        // several.
        var issues = new List<ProjectIntelligenceValidationIssue>();
        if (!IsOperationId(request.OperationId))
            Add(issues, "invalid_operation_id", "operationId", "An operation ID must be 1 to 128 letters, digits, '.', '_', ':' or '-'.");
        if (request.ExpectedRevision < 0)
            Add(issues, "invalid_expected_revision", "expectedRevision", "The expected revision cannot be negative.");
        if (request.Source is null) Add(issues, "value_required", "source", "A maintenance source is required.");
        else issues.AddRange(ValidateSource(request.Source).Issues);
        var action = request.Action;
        // Type matching is ordinal, so case matters, and a missing type is unsupported.
        if (action is null || !ActionTypes.Contains(action.Type ?? ""))
            Add(issues, "unsupported_action", "action/type", "The action type is not supported.");
        else
        {
            // Either a work-item ID or a display code is accepted; IsWorkItemReference does not
            // check the code format.
            if (action.Type is "work.update" or "work.archive" && !IsWorkItemReference(action.WorkItemId))
                Add(issues, "invalid_work_item_id", "action/workItemId", "The action must name the work item it changes.");
            if (action.Type == "work.undo" && !IsOperationId(action.TargetOperationId))
                Add(issues, "invalid_target_operation_id", "action/targetOperationId", "An undo must name the operation it reverts.");
            if (action.Type is "work.create" or "feature.create" or "area.create" && string.IsNullOrWhiteSpace(action.Title))
                Add(issues, "value_required", "action/title", "A title is required.");
            // Length limits apply to every action type, including those where a title is optional.
            if (action.Title is { Length: > 300 }) Add(issues, "value_too_long", "action/title", "The title must be 300 characters or fewer.");
            if (action.Description is { Length: > 4_000 }) Add(issues, "value_too_long", "action/description", "The description must be 4000 characters or fewer.");
            // An absent priority or estimate passes, since null matches none of these range
            // patterns.
            if (action.Priority is < 0 or > 5) Add(issues, "invalid_work_priority", "action/priority", "Priority must be an integer from 0 (highest) to 5.");
            if (action.Tags is { Count: > 32 }) Add(issues, "too_many_work_tags", "action/tags", "A work item may contain at most 32 tags.");
            if (action.EstimateDurationMinutes is < 0 || action.EstimateCostUsd is < 0)
                Add(issues, "invalid_estimate", "action/estimate", "Estimates cannot be negative.");
            foreach (var link in action.WorkLinks ?? [])
                if (!IsWorkItemReference(link.WorkItemId) || link.WorkItemRevision < 1)
                    Add(issues, "invalid_work_link", "action/workLinks", "A work link must name a work item and a positive revision.");
            foreach (var dependency in action.DependsOn ?? [])
                if (!IsWorkItemReference(dependency.WorkItemId) || dependency.WorkItemRevision < 1)
                    Add(issues, "invalid_work_dependency", "action/dependsOn", "A dependency must name a work item and a positive revision.");
            foreach (var step in action.StepItems ?? [])
                if (string.IsNullOrWhiteSpace(step.Title) || step.Title.Length > 300)
                    Add(issues, "invalid_step_title", "action/stepItems", "A step title must be 1 to 300 characters.");
        }
        if (request.LaunchPreferences is { } preferences)
            issues.AddRange(ValidateLaunchPreferences(preferences).Issues);
        return issues.Count == 0 ? ProjectIntelligenceValidationResult.Success : new(issues);
    }

    /// <summary>A message source names its session and message; a workflow source names the run and the finding.</summary>
    public static ProjectIntelligenceValidationResult ValidateSource(ProjectIntelligenceMaintenanceSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var issues = new List<ProjectIntelligenceValidationIssue>();
        // A null or differently cased kind falls through to the default.
        switch (source.Kind)
        {
            case "message":
                if (!IsBoundedToken(source.SessionId)) Add(issues, "invalid_source_session", "source/sessionId", "A message source must name its session.");
                if (!IsBoundedToken(source.MessageId)) Add(issues, "invalid_source_message", "source/messageId", "A message source must name its message.");
                break;
            case "workflow":
                if (source.Workflow is null || !IsBoundedToken(source.Workflow.RunId) || !IsBoundedToken(source.Workflow.DefinitionId))
                    Add(issues, "invalid_source_workflow", "source/workflow", "A workflow source must name its workflow run.");
                // A missing finding revision fails the same way as zero.
                if (!IsBoundedToken(source.FindingId) || source.FindingRevision is not > 0)
                    Add(issues, "invalid_source_finding", "source/findingId", "A workflow source must name a finding and its positive revision.");
                break;
            default:
                Add(issues, "invalid_source_kind", "source/kind", "The source kind must be message or workflow.");
                break;
        }
        return issues.Count == 0 ? ProjectIntelligenceValidationResult.Success : new(issues);
    }

    public static ProjectIntelligenceValidationResult ValidateLaunchPreferences(ProjectIntelligenceMaintenanceLaunchPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        var issues = new List<ProjectIntelligenceValidationIssue>();
        // Each preference may be null, but an empty or blank string is rejected.
        foreach (var (value, path) in new[] { (preferences.Model, "model"), (preferences.IntegrationAccountId, "integrationAccountId"), (preferences.PermissionMode, "permissionMode"), (preferences.ReasoningEffort, "reasoningEffort") })
            if (value is not null && !IsBoundedToken(value))
                Add(issues, "invalid_launch_preference", $"launchPreferences/{path}", "A launch preference must be omitted or 1 to 200 characters without control characters.");
        return issues.Count == 0 ? ProjectIntelligenceValidationResult.Success : new(issues);
    }

    /// <summary>True only for a message source of exactly this session.</summary>
    public static bool IsSourceBoundToSession(ProjectIntelligenceMaintenanceOperationRequest request, string sessionId) =>
        request?.Source is { Kind: "message" } source && !string.IsNullOrWhiteSpace(sessionId)
        && string.Equals(source.SessionId, sessionId, StringComparison.Ordinal);

    public static bool IsOperationId(string? value) =>
        value is { Length: > 0 and <= 128 } && char.IsAsciiLetterOrDigit(value[0])
        && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '_' or ':' or '-');

    /// <summary>A work-item ID or a display code.</summary>
    public static bool IsWorkItemReference(string? value) =>
        value is { Length: > 0 and <= 200 } && !value.Any(character => char.IsControl(character) || char.IsWhiteSpace(character));

    /// <summary>"LANVEDOR-12" passes; "LANVEDOR-012", "LANVEDOR-" and "lanvedor-12" fail.</summary>
    public static bool IsDisplayCode(string? value)
    {
        // The 40-character limit includes the 9-character prefix, leaving at most 31 digits. They
        // are not parsed, so they may exceed any integer range.
        if (value is null || value.Length > 40 || !value.StartsWith(DisplayCodePrefix, StringComparison.Ordinal)) return false;
        var sequence = value.AsSpan(DisplayCodePrefix.Length);
        if (sequence.IsEmpty || sequence[0] == '0') return false;
        foreach (var character in sequence)
            if (character is < '0' or > '9') return false;
        return true;
    }

    private static bool IsBoundedToken(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 200 && !value.Any(char.IsControl);

    private static void Add(List<ProjectIntelligenceValidationIssue> issues, string code, string path, string message) => issues.Add(new(code, path, message));
}
