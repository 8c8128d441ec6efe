using System.Text.Json;
using Dramenex.CodeAgent.Security;

namespace Dramenex.CodeAgent.Runtime;

internal static class ProjectIntelligenceQuickWorkItemWriter
{
    private const int MaxTodoWorkItems = 200;

    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A blank id or disabled access yields Skipped rather than Failed. Any status other than
    /// exactly "running" or "paused" fails. When the server rejects the write, the second Failed
    /// argument is true only for the three listed server codes.
    /// </summary>
    public static async Task<ProjectIntelligenceWriteResult> PersistSelectedWorkItemStatusAsync(CodeAgentRunOptions options, string? workItemId, string? executionStatus, string? blocker, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(workItemId)) return ProjectIntelligenceWriteResult.Skipped;
        if (!ProjectIntelligenceSessionGrantAccess.IsEnabled(options)) return ProjectIntelligenceWriteResult.Skipped;
        // Production agents only get an explicit executable/non-executable choice.
        // Canonical blocks are authored separately with blocking evidence, and completion
        // has its own authenticated tool/route. Never let a later running/paused
        // progress write silently turn a stored blocker into unblocked work.
        if (executionStatus != "running" && executionStatus != "paused")
            return ProjectIntelligenceWriteResult.Failed(
                "Automatic session progress can set Running or Paused only; canonical blockers and completion are authored explicitly in Project Intelligence.",
                false);
        // The grant is looked up for the trimmed id with an execution binding required. A true
        // return with a null grant still fails.
        if (!ProjectIntelligenceSessionGrantAccess.TryGetExecutionGrant(options, workItemId.Trim(), out var grant, out var grantError, executionBindingRequired: true)
            || grant is null) return ProjectIntelligenceWriteResult.Failed("Project Intelligence did not confirm the selected work-item status because " + (grantError ?? "the session execution grant is unavailable."), false);
        // executionStatus needs no normalizing here, because the check above already limits it to
        // one of two exact lowercase values.
        var input = JsonSerializer.SerializeToElement(new { workItemId = workItemId.Trim(), executionStatus }, WebJson);
        var result = await ProjectIntelligenceSessionGrantAccess.PostExecutionAsync(options, "work-item-status", grant, input, cancellationToken).ConfigureAwait(false);
        // A Disabled reply takes precedence over Confirmed, so a disabled server path is reported
        // as Skipped, not Saved.
        return result.Disabled ? ProjectIntelligenceWriteResult.Skipped
            : result.Confirmed ? ProjectIntelligenceWriteResult.Saved
            : ProjectIntelligenceWriteResult.Failed(
                "Project Intelligence did not confirm the selected work-item status: " + (result.Error ?? "the server returned an unconfirmed response."),
                result.Code is "workbench_parallel_limit" or "terminal_work_item" or "session_not_owner");
    }

    /// <summary>
    /// Unlike the status write, disabled access is a failure here, not a skip. The grant is
    /// requested without an id and must carry a non-empty WorkItemId. The payload uses that grant
    /// id, so the input cannot name a different work item. A revision of 0, a negative value or a
    /// fraction such as 1.5 fails the check below.
    /// </summary>
    public static async Task<ProjectIntelligenceWriteResult> CompleteSelectedWorkItemAsync(CodeAgentRunOptions options, JsonElement input, CancellationToken cancellationToken)
    {
        if (!ProjectIntelligenceSessionGrantAccess.IsEnabled(options))
            return ProjectIntelligenceWriteResult.Failed("Selected work-item completion requires enabled Project Intelligence access.", false);
        if (!ProjectIntelligenceSessionGrantAccess.TryGetExecutionGrant(options, null, out var grant, out var grantError, executionBindingRequired: true)
            || grant?.WorkItemId is not { Length: > 0 })
            return ProjectIntelligenceWriteResult.Failed("Selected work-item completion was not saved because " + (grantError ?? "the session is not bound to a selected work item."), false);
        // Every requirement is checked before anything is sent. Either the work revision or any
        // part of the steps/evidence structure being wrong produces the same single failure
        // message.
        if (input.ValueKind != JsonValueKind.Object
            || !input.TryGetProperty("expectedWorkRevision", out var revisionElement)
            || revisionElement.ValueKind != JsonValueKind.Number
            || !revisionElement.TryGetInt64(out var expectedWorkRevision)
            || expectedWorkRevision < 1
            || !TryReadCompletionSteps(input, out var steps))
            return ProjectIntelligenceWriteResult.Failed("Selected work-item completion was not saved because the exact current work and step revisions plus evidence references are required.", false);
        // steps is the object array built by TryReadCompletionSteps, so the payload contains only
        // the re-built, bounded fields.
        var payload = JsonSerializer.SerializeToElement(new
        {
            workItemId = grant.WorkItemId,
            expectedWorkRevision,
            steps
        }, WebJson);
        var result = await ProjectIntelligenceSessionGrantAccess.PostExecutionAsync(
                options,
                "work-item-complete",
                grant,
                payload,
                cancellationToken)
            .ConfigureAwait(false);
        // No server error code is inspected, so the second Failed argument is always false.
        return result.Disabled ? ProjectIntelligenceWriteResult.Skipped
            : result.Confirmed ? ProjectIntelligenceWriteResult.Saved
            : ProjectIntelligenceWriteResult.Failed("Selected work-item completion was not confirmed: " + (result.Error ?? "the server returned an unconfirmed response."), false);
    }

    /// <summary>
    /// Reads the canonical step list of the work item bound to the session grant and checks its
    /// shape. The checked fields are: id equal to the grant's, at most 128 steps, unique step ids,
    /// revisions of at least 1, and bounded title and status strings. On success it returns the
    /// server's raw JSON as detail. The normalized copies are only used for checking.
    /// </summary>
    public static async Task<ProjectIntelligenceWriteResult> ReadSelectedWorkItemAsync(CodeAgentRunOptions options, CancellationToken cancellationToken)
    {
        // The pattern binds workItemId only when the grant id is non-empty, and this is the value
        // the response must match.
        if (!ProjectIntelligenceSessionGrantAccess.TryGetExecutionGrant(options, null, out var grant, out var error, executionBindingRequired: true)
            || grant?.WorkItemId is not { Length: > 0 } workItemId)
            return ProjectIntelligenceWriteResult.Failed("Selected work context is unavailable because " + (error ?? "this session is not bound to a selected work item."), false);
        var result = await ProjectIntelligenceSessionGrantAccess.GetExecutionAsync(
                options.DramenexServerUrl,
                options.SessionId,
                options.SharedMemoryHttpClient,
                "selected-work-item",
                grant,
                cancellationToken)
            .ConfigureAwait(false);
        // A Disabled reply is not special-cased here. Without confirmation or a document it is a
        // failure.
        if (!result.Confirmed || result.Document is null)
            return ProjectIntelligenceWriteResult.Failed(result.Error ?? "Selected work context could not be read.", false);
        // The document is disposed at method exit, after GetRawText below has copied its text.
        using var document = result.Document;
        var root = document.RootElement;
        // The response id is compared after Normalize and Redact, so it matches only if that
        // processing leaves it unchanged.
        if (root.ValueKind != JsonValueKind.Object
            || !TryReadBoundedString(root, "workItemId", 160, out var responseWorkItemId)
            || !string.Equals(responseWorkItemId, workItemId, StringComparison.Ordinal)
            || !root.TryGetProperty("steps", out var steps)
            || steps.ValueKind != JsonValueKind.Array
            || steps.GetArrayLength() > 128)
            return ProjectIntelligenceWriteResult.Failed("The selected work context response was invalid or out of scope.", false);
        // Rejects any step id seen twice in the response.
        var stepIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var step in steps.EnumerateArray())
        {
            if (step.ValueKind != JsonValueKind.Object
                || !TryReadBoundedString(step, "stepId", 160, out var stepId)
                || !stepIds.Add(stepId)
                || !step.TryGetProperty("revision", out var revision)
                || !revision.TryGetInt64(out var stepRevision)
                || stepRevision < 1
                || !TryReadBoundedString(step, "title", 500, out _)
                || !TryReadBoundedString(step, "executionStatus", 32, out _)
                || !TryReadBoundedString(step, "verificationStatus", 32, out _))
                return ProjectIntelligenceWriteResult.Failed("The selected work context contains an invalid canonical step.", false);
        }
        // The detail is root.GetRawText, i.e. the server's JSON as received, not the normalized
        // strings used in the checks.
        return ProjectIntelligenceWriteResult.SavedWithDetail(
            "Current selected work item (authoritative Project Intelligence data; preserve exact step IDs, titles, and revisions): "
            + root.GetRawText());
    }
    /// <summary>
    /// Rebuilds the completion steps from caller input. It requires 1 to 200 steps, each with a
    /// unique stepId of up to 160 characters, an integer expectedRevision of at least 1, and 1 to
    /// 32 evidence references. Each reference needs an evidenceId and an evidenceRevision of at
    /// least 1. Any violation returns false with steps left empty.
    /// </summary>
    private static bool TryReadCompletionSteps(JsonElement input, out object[] steps)
    {
        // Assigned first so the out value is defined on every false return.
        steps = [];
        if (input.ValueKind != JsonValueKind.Object
            || !input.TryGetProperty("steps", out var array)
            || array.ValueKind != JsonValueKind.Array
            || array.GetArrayLength() is < 1 or > MaxTodoWorkItems)
            return false;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var values = new List<object>(array.GetArrayLength());
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object
                || !TryReadBoundedString(item, "stepId", 160, out var stepId)
                || !seen.Add(stepId)
                || !item.TryGetProperty("expectedRevision", out var revisionElement)
                || revisionElement.ValueKind != JsonValueKind.Number
                || !revisionElement.TryGetInt64(out var expectedRevision)
                || expectedRevision < 1
                || !item.TryGetProperty("evidence", out var evidenceArray)
                || evidenceArray.ValueKind != JsonValueKind.Array
                || evidenceArray.GetArrayLength() is < 1 or > 32)
            {
                return false;
            }
            var evidence = new List<object>(evidenceArray.GetArrayLength());
            // Uniqueness is per step and on the (id, revision) pair. For example, (e1, 3) and (e1,
            // 4) are both accepted, but (e1, 3) twice is rejected. The same pair may appear again
            // under another step, because the set is created anew for each step.
            var evidenceRevisions = new HashSet<(string Id, long Revision)>();
            foreach (var reference in evidenceArray.EnumerateArray())
            {
                if (reference.ValueKind != JsonValueKind.Object
                    || !TryReadBoundedString(reference, "evidenceId", MaxTodoWorkItems, out var evidenceId)
                    || !reference.TryGetProperty("evidenceRevision", out var evidenceRevisionElement)
                    || evidenceRevisionElement.ValueKind != JsonValueKind.Number
                    || !evidenceRevisionElement.TryGetInt64(out var evidenceRevision)
                    || evidenceRevision < 1
                    || !evidenceRevisions.Add((evidenceId, evidenceRevision)))
                    return false;
                // Only id and revision are copied from the input. The relation is always set to
                // "supports".
                evidence.Add(new { evidenceId, evidenceRevision, relation = "supports" });
            }
            values.Add(new { stepId, expectedRevision, evidence });
        }
        // Output shape per step: { stepId, expectedRevision, evidence: [{ evidenceId,
        // evidenceRevision, relation }] }.
        steps = values.ToArray();
        return true;
    }

    /// <summary>
    /// Succeeds only when the property is a JSON string whose normalized, redacted form has 1 to
    /// maxLength characters. The length is measured after redaction. For example, "  a   b "
    /// becomes "a b", length 3. On failure, value is empty if the property was missing or not a
    /// string; otherwise it holds the processed text.
    /// </summary>
    private static bool TryReadBoundedString(JsonElement node, string property, int maxLength, out string value)
    {
        value = string.Empty;
        return node.TryGetProperty(property, out var element)
            && element.ValueKind == JsonValueKind.String
            && (value = SensitiveValueDetector.Redact(Normalize(element.GetString()))).Length is > 0 and var length
            && length <= maxLength;
    }

    /// <summary>
    /// Returns null to let a workspace mutation go ahead, or a message that blocks it. If a work
    /// item is selected and access is enabled, the work item must be read back from the server. It
    /// must be owned by this session, be in this workspace, and have status "running" or
    /// "verifying". No quick proposal is posted in that case. If a selection exists but access is
    /// disabled, the mutation is always blocked. Otherwise, only Quick or Managed turns with
    /// enabled access post a bounded "quick-work-item" proposal first.
    /// </summary>
    public static async Task<string?> EnsureBeforeMutationAsync(CodeAgentRunOptions options, CodeAgentTurn turn, CancellationToken cancellationToken)
    {
        var explicitWorkItemId = string.IsNullOrWhiteSpace(options.SelectedProjectIntelligenceWorkItemId)
            ? null : options.SelectedProjectIntelligenceWorkItemId.Trim();
        if (ProjectIntelligenceSessionGrantAccess.IsEnabled(options))
        {
            // With no explicit selection, the work item on the current execution grant is used
            // instead. The callback may be absent, leaving the selection null.
            explicitWorkItemId ??= options.GetProjectIntelligenceExecutionGrant?.Invoke()?.WorkItemId;
            if (!string.IsNullOrWhiteSpace(explicitWorkItemId))
            {
                // The grant must match the chosen id, whether it came from options or from the
                // grant callback.
                if (!ProjectIntelligenceSessionGrantAccess.TryGetExecutionGrant(
                        options, explicitWorkItemId, out var selectedGrant, out var selectedGrantError, executionBindingRequired: true)
                    || selectedGrant is null)
                    return "The selected Project Intelligence work could not be confirmed before a workspace mutation: " + (selectedGrantError ?? "the selected-work execution grant is unavailable.") + " No mutation was started.";
                var current = await ProjectIntelligenceSessionGrantAccess.GetExecutionAsync(
                        options.DramenexServerUrl,
                        options.SessionId,
                        options.SharedMemoryHttpClient,
                        "selected-work-item",
                        selectedGrant,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!current.Confirmed || current.Document is null)
                    return "The selected Project Intelligence work could not be confirmed before a workspace mutation: " + (current.Error ?? "the current owner-scoped work item could not be read.") + " No mutation was started.";
                // The using block disposes the response document once the ownership checks are
                // done.
                using (current.Document)
                {
                    // Enforce bound ownership and the environment's own workspace identity
                    // before permitting a host-side mutation.
                    var root = current.Document.RootElement;
                    // workspaceId is compared as the raw string, with no normalizing or redaction.
                    // This differs from the other fields. Status must be exactly "running" or
                    // "verifying" after normalizing, which is case-sensitive.
                    if (root.ValueKind != JsonValueKind.Object
                        || !TryReadBoundedString(root, "workItemId", 160, out var returnedId)
                        || !string.Equals(returnedId, selectedGrant.WorkItemId, StringComparison.Ordinal)
                        || !TryReadBoundedString(root, "ownerSessionId", MaxTodoWorkItems, out var ownerSessionId)
                        || !string.Equals(ownerSessionId, options.SessionId, StringComparison.Ordinal)
                        || !root.TryGetProperty("workspaceId", out var workspaceElement)
                        || workspaceElement.ValueKind != JsonValueKind.String
                        || !string.Equals(workspaceElement.GetString(), options.WorkspaceId, StringComparison.Ordinal)
                        || !TryReadBoundedString(root, "status", 32, out var status)
                        || status is not ("running" or "verifying"))
                        return "The selected Project Intelligence work is no longer owned by this session, is outside its workspace, or is not running/verifying. No workspace mutation was started.";
                }
                // An explicitly selected work item must not weaken managed begin
                // capacity with an ad hoc prerequisite write.
                return null;
            }
        }
        else if (explicitWorkItemId is not null)
            // A restored or stale explicit selection can never authorize a mutation once
            // the enabled Project Intelligence service/session path is unavailable.
            return "The selected Project Intelligence work could not be confirmed before a workspace mutation because Project Intelligence access is disabled. No mutation was started.";

        // Reached with enabled access and no selection, or with disabled access and no selection.
        // In the disabled case the IsEnabled test below returns null. Delivery styles other than
        // quick and managed need no proposal.
        var style = turn.DeliveryStyle?.Trim().ToLowerInvariant();
        if (style is not ("quick" or "managed") || !ProjectIntelligenceSessionGrantAccess.IsEnabled(options))
            return null;
        if (string.IsNullOrWhiteSpace(turn.Id))
            return "Quick or Managed mode could not identify the current turn for its bounded Project Intelligence proposal; no mutation was started.";
        if (string.IsNullOrWhiteSpace(turn.Text))
            return "The current turn has no usable objective for its bounded Project Intelligence proposal; no mutation was started.";
        if (!ProjectIntelligenceSessionGrantAccess.TryGetExecutionGrant(options, null, out var grant, out var error, executionBindingRequired: true)
            || grant is null)
            return "Quick or Managed mode could not confirm session-scoped Project Intelligence access: " + (error ?? "the execution grant is unavailable.") + " No mutation was started.";

        // The objective is normalized, then redacted, then bounded to 1 to 2,000 characters. A
        // turn whose text is redacted to nothing is therefore blocked even though its raw text was
        // not blank.
        var redactedObjective = SensitiveValueDetector.Redact(Normalize(turn.Text));
        if (redactedObjective is { Length: 0 } or { Length: > 2_000 })
            return "The redacted objective is empty or too long for a bounded Project Intelligence proposal; no mutation was started.";
        // deliveryStyle is sent in its trimmed, lowercased form.
        var input = JsonSerializer.SerializeToElement(new { turnId = turn.Id, objective = redactedObjective, deliveryStyle = style }, WebJson);
        var result = await ProjectIntelligenceSessionGrantAccess.PostExecutionAsync(options, "quick-work-item", grant, input, cancellationToken)
            .ConfigureAwait(false);
        // Disabled and Confirmed replies both permit the mutation. Only an unconfirmed reply from
        // an enabled path blocks it.
        return result.Disabled ? null
            : result.Confirmed ? null
            : "Quick or Managed mode could not confirm its bounded Project Intelligence proposal: " + (result.Error ?? "the server returned an unconfirmed response.") + " No mutation was started.";
    }

    public static async Task<ProjectIntelligenceWriteResult> PersistTodoWriteAsync(CodeAgentRunOptions options, CodeAgentTurn turn, JsonElement input, CancellationToken cancellationToken)
    {
        if (!ProjectIntelligenceSessionGrantAccess.IsEnabled(options))
            return ProjectIntelligenceWriteResult.Skipped;
        if (!ProjectIntelligenceSessionGrantAccess.TryGetExecutionGrant(options, null, out var grant, out var error, executionBindingRequired: true)
            || grant is null)
            return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not saved because " + (error ?? "the session execution grant is unavailable."), false);

        if (input.ValueKind != JsonValueKind.Object || !input.TryGetProperty("todos", out var todosElement) || todosElement.ValueKind != JsonValueKind.Array)
            return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not saved because the TodoWrite snapshot is invalid.", false);
        if (todosElement.GetArrayLength() > MaxTodoWorkItems)
            return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not saved because the snapshot exceeds 200 items.", false);

        var planId = ReadString(input, "planId");
        // A blank or missing planId falls back to the turn id before normalizing, and the result
        // must still be 1 to 160 characters.
        if (string.IsNullOrWhiteSpace(planId)) planId = turn.Id;
        planId = Normalize(planId);
        if (string.IsNullOrWhiteSpace(planId) || planId.Length > 160)
            return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not saved because no bounded plan or turn identity is available.", false);

        var todos = new List<TodoSnapshotItem>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var sourceOrder = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in todosElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not saved because a todo entry is invalid.", false);
            // The id is normalized but not redacted, while content is both normalized and redacted
            // before its length check.
            var id = Normalize(ReadString(item, "id"));
            var content = SensitiveValueDetector.Redact(Normalize(ReadString(item, "content")));
            // A missing or non-string status becomes null and is rejected as invalid below.
            var status = ReadString(item, "status")?.Trim().ToLowerInvariant();
            long? expectedRevision = null;
            // revision is optional, but when present it must be an integer of at least 1.
            if (item.TryGetProperty("revision", out var revisionElement))
            {
                if (revisionElement.ValueKind != JsonValueKind.Number || !revisionElement.TryGetInt64(out var parsedRevision) || parsedRevision < 1)
                    return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not saved because a canonical step revision is invalid.", false);
                expectedRevision = parsedRevision;
            }
            string? parentId = null;
            // A missing parent, a JSON null, or a string that normalizes to empty all mean "no
            // parent". Any other non-string value fails.
            if (item.TryGetProperty("parentId", out var parent) && parent.ValueKind != JsonValueKind.Null)
            {
                if (parent.ValueKind != JsonValueKind.String)
                    return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not saved because a todo parent ID is invalid.", false);
                var parsedParent = Normalize(parent.GetString());
                if (parsedParent.Length > 160)
                    return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not saved because a todo parent ID is invalid.", false);
                parentId = parsedParent.Length == 0 ? null : parsedParent;
            }
            var order = sourceOrder.Count;
            if (item.TryGetProperty("order", out var orderElement)
                && (orderElement.ValueKind != JsonValueKind.Number || !orderElement.TryGetInt32(out order) || order < 0))
                return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not saved because a todo order must be a non-negative integer.", false);
            // The id is validated only after revision, parent and order have been parsed, so those
            // errors are reported first.
            if (id.Length is > 160 or 0 || !ids.Add(id))
                return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not saved because todo IDs are missing, too long, or duplicated.", false);
            sourceOrder[id] = sourceOrder.Count;
            if (content.Length is > 2_000 or 0)
                return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not saved because a todo description is empty or too long.", false);
            // "blocked" is rejected with its own message before the general status check.
            if (status == "blocked")
                return ProjectIntelligenceWriteResult.Failed(
                    "Project Intelligence progress was not saved because TodoWrite cannot author a canonical blocker; use the explicit Project Intelligence blocker action.",
                    false);
            if (status is not ("pending" or "in_progress" or "completed"))
                return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not saved because a todo status is invalid.", false);
            // status is non-null here because the pattern above admits only three literal values.
            todos.Add(new(id, content, status!, parentId, order, expectedRevision));
        }
        // Fails on a parent id absent from the snapshot or on any parent cycle.
        if (!TryGetHierarchyDepths(todos, out var depths, out var hierarchyError))
            return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not saved because " + hierarchyError, false);

        // Unknown delivery styles are sent as null rather than rejecting the snapshot.
        var deliveryStyle = ValidDeliveryStyle(turn.DeliveryStyle);
        // Sorting by hierarchy depth, then input position, puts every parent before its children.
        // For example, the input [c (parent p), p] has depths p=0 and c=1, so it is sent as [p,
        // c]. The "order" field carries DisplayOrder, not this sorted position.
        var payload = JsonSerializer.SerializeToElement(new
        {
            planId,
            deliveryStyle,
            todos = todos
                .OrderBy(todo => depths[todo.Id])
                .ThenBy(todo => sourceOrder[todo.Id])
                .Select(todo => new { todo.Id, content = todo.Content, status = todo.Status, parentId = todo.ParentId, order = todo.DisplayOrder, expectedRevision = todo.ExpectedRevision })
                .ToArray()
        }, WebJson);
        var result = await ProjectIntelligenceSessionGrantAccess.PostExecutionAsync(options, "todos", grant, payload, cancellationToken)
            .ConfigureAwait(false);
        if (result.Disabled) return ProjectIntelligenceWriteResult.Skipped;
        if (!result.Confirmed)
            return ProjectIntelligenceWriteResult.Failed("Project Intelligence progress was not confirmed: " + (result.Error ?? "the server returned an unconfirmed response."), false);
        if (!string.IsNullOrWhiteSpace(grant.WorkItemId))
        {
            if (!result.CurrentSteps.HasValue
                || result.CurrentSteps.Value.ValueKind != JsonValueKind.Array
                || result.CurrentSteps.Value.GetArrayLength() is < 1 or > 128)
                return ProjectIntelligenceWriteResult.Failed(
                    "Project Intelligence saved progress but returned no authoritative current-step revision receipt. Read selected work context before continuing.",
                    false);
            var current = result.CurrentSteps.Value;
            var returnedStepIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var receipt in current.EnumerateArray())
            {
                if (receipt.ValueKind != JsonValueKind.Object
                    || !TryReadBoundedString(receipt, "stepId", 160, out var receiptStepId)
                    || !returnedStepIds.Add(receiptStepId)
                    || !receipt.TryGetProperty("revision", out var receiptRevision)
                    || !receiptRevision.TryGetInt64(out var receiptValue)
                    || receiptValue < 1
                    || !TryReadBoundedString(receipt, "title", 500, out var receiptTitle))
                    return ProjectIntelligenceWriteResult.Failed(
                        "Project Intelligence saved progress but returned an invalid current-step revision receipt. Read selected work context before continuing.",
                        false);
                var submitted = todos.SingleOrDefault(todo => todo.Id == receiptStepId);
                if (submitted is null || !string.Equals(submitted.Content, receiptTitle, StringComparison.Ordinal))
                    return ProjectIntelligenceWriteResult.Failed(
                        "Project Intelligence saved progress but its current-step receipt did not match the submitted canonical step list. Read selected work context before continuing.",
                        false);
            }
            if (returnedStepIds.Count != todos.Count)
                return ProjectIntelligenceWriteResult.Failed(
                    "Project Intelligence saved progress but returned an incomplete current-step revision receipt. Read selected work context before continuing.",
                    false);
            // A missing or non-positive work revision fails even when the step receipt is valid.
            return result.CurrentWorkRevision is > 0
                ? ProjectIntelligenceWriteResult.SavedWithDetail(
                    "Current work-item revision (authoritative): "
                    + result.CurrentWorkRevision.Value
                    + "; canonical step revisions (authoritative data): "
                    + current.GetRawText())
                : ProjectIntelligenceWriteResult.Failed(
                    "Project Intelligence saved progress but returned no authoritative current work-item revision. Read selected work context before continuing.",
                    false);
        }
        // A grant without a work item needs no receipt, so a confirmed write is plain Saved.
        return ProjectIntelligenceWriteResult.Saved;
    }

    /// <summary>
    /// Returns null when the node is not an object, or when the key is missing or not a JSON
    /// string.
    /// </summary>
    private static string ReadString(JsonElement node, string key)
        => node.ValueKind == JsonValueKind.Object
            && node.TryGetProperty(key, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// Splitting with a null separator array breaks on whitespace characters. Empty pieces are
    /// dropped and the rest joined with single spaces. For example, "  fix\tthe\n bug " becomes
    /// "fix the bug", and null becomes "".
    /// </summary>
    private static string Normalize(string? value)
        => string.Join(' ', (value ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>
    /// Trims and lowercases the style, and returns null unless it is one of the five listed
    /// delivery styles.
    /// </summary>
    private static string? ValidDeliveryStyle(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized is "quick" or "managed" or "manual" or "guided" or "delegated" ? normalized : null;
    }

    private sealed record TodoSnapshotItem(string Id, string Content, string Status, string ParentId, int DisplayOrder, long? ExpectedRevision = null);

    private static bool TryGetHierarchyDepths(IReadOnlyList<TodoSnapshotItem> todos, out Dictionary<string, int> depths, out string error)
    {
        // ToDictionary needs unique ids, which the caller already enforced.
        var byId = todos.ToDictionary(todo => todo.Id, StringComparer.Ordinal);
        foreach (var todo in todos)
        {
            if (todo.ParentId is not null && !byId.ContainsKey(todo.ParentId))
            {
                depths = new();
                error = $"todo '{todo.Id}' references missing parent '{todo.ParentId}'.";
                return false;
            }
        }

        var computed = new Dictionary<string, int>(StringComparer.Ordinal);
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        foreach (var todo in todos)
        {
            if (!TryWalk(todo.Id, out _))
            {
                depths = new();
                error = "the TodoWrite parent hierarchy contains a cycle.";
                return false;
            }
        }
        depths = computed;
        error = string.Empty;
        return true;

        bool TryWalk(string id, out int depth)
        {
            if (computed.TryGetValue(id, out depth)) return true;
            // A child can only reach itself through a non-empty parent chain.
            // Singleton cycles are invalid.
            if (!visiting.Add(id)) return false;
            // This lookup cannot miss, because every parent id was checked against byId above.
            var parent = byId[id].ParentId;
            if (parent is null)
            {
                depth = 0;
            }
            else if (!TryWalk(parent, out var parentDepth))
            {
                // On a cycle the visiting set is left as is, since the whole computation is
                // abandoned.
                depth = 0;
                return false;
            }
            else depth = parentDepth + 1;
            // The id is removed from visiting only after its depth is known, and is then memoized
            // so later walks stop at it.
            visiting.Remove(id);
            computed[id] = depth;
            return true;
        }
    }
}
