/*
 * Reads Project Intelligence record revisions for one account and project, resolves work items by
 * ID or by LANVEDOR display code, and provides helpers for display-code reservation and
 * allocation, maintenance receipts and activity cursors. Each public read follows the same order:
 * it demands "projects.read" and the project resource, opens its own context from contextFactory,
 * confirms the project with ProjectExistsAsync, and then runs no-tracking queries. The private
 * helpers receive a CellDbContext from their caller and share it. ReserveWorkDisplayCodeAsync only
 * stages a receipt in that context, so the caller's save is what makes a reservation durable.
 */
using Microsoft.EntityFrameworkCore;

using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    public async Task<ProjectIntelligenceRecordRevisionView?> GetRevisionAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string recordKind,
        string recordId,
        long revision,
        CancellationToken cancellationToken = default)
    {
        // The authorization demands run before the argument checks, so a blank projectId still
        // goes through DemandResource before the method can return null.
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        // Null covers a revision below 1, blank identifiers, a missing project and an absent
        // revision, so callers cannot tell these cases apart.
        if (revision < 1
            || string.IsNullOrWhiteSpace(actor.AccountId)
            || string.IsNullOrWhiteSpace(projectId))
        {
            return null;
        }

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        if (!await ProjectExistsAsync(context, actor.AccountId, projectId, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // IsCurrent is not filtered, so any historical revision can be read. SingleOrDefaultAsync
        // throws if more than one row shares the full key instead of picking one.
        var record = await context.ProjectIntelligenceRevisions
            .AsNoTracking()
            .SingleOrDefaultAsync(item =>
                item.AccountId == actor.AccountId
                && item.ProjectId == projectId
                && item.RecordKind == recordKind
                && item.RecordId == recordId
                && item.Revision == revision,
                cancellationToken)
            .ConfigureAwait(false);
        return record is null ? null : Map(record);
    }

    public async Task<IReadOnlyList<ProjectIntelligenceRecordRevisionView>?> ListAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string? recordKind = null,
        int limit = 100,
        CancellationToken cancellationToken = default,
        string? afterRecordId = null)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        // A null result means the project could not be used. An existing project with no matching
        // rows gives an empty array.
        if (string.IsNullOrWhiteSpace(actor.AccountId) || string.IsNullOrWhiteSpace(projectId))
        {
            return null;
        }

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        if (!await ProjectExistsAsync(context, actor.AccountId, projectId, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // The limit is clamped rather than rejected, so 0 or a negative value lists 1 row and 1000
        // lists 500.
        var effectiveLimit = Math.Clamp(limit, 1, 500);
        IQueryable<CellProjectIntelligenceRecordRevision> query = context.ProjectIntelligenceRevisions
            .AsNoTracking()
            .Where(row => row.AccountId == actor.AccountId
                && row.ProjectId == projectId
                && row.IsCurrent);
        if (!string.IsNullOrWhiteSpace(recordKind))
        {
            query = query.Where(row => row.RecordKind == recordKind);
        }
        // Only null skips this filter. An empty string is still applied as a lower bound on
        // RecordId.
        if (afterRecordId is not null)
        {
            query = query.Where(row => string.Compare(row.RecordId, afterRecordId) > 0);
        }

        // The sort by kind and then ID gives a stable order, so the same request returns the same
        // slice.
        var records = await query
            .OrderBy(row => row.RecordKind)
            .ThenBy(row => row.RecordId)
            .Take(effectiveLimit)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return records.Select(Map).ToArray();
    }

    public async Task<ProjectIntelligenceMaintenanceWorkItemResolution> ResolveMaintenanceWorkItemAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string reference,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        // The reference is validated before any context is opened, so a malformed reference throws
        // even when the project does not exist.
        if (!ProjectIntelligenceMaintenanceRequestValidation.IsWorkItemReference(reference))
        {
            throw new ArgumentException("A valid work-item ID or display code is required.", nameof(reference));
        }

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A missing project gives a not_found resolution rather than an exception, which matches
        // the answer for an unknown work item.
        if (!await ProjectExistsAsync(context, actor.AccountId, projectId, cancellationToken).ConfigureAwait(false))
        {
            return MissingWorkItem(reference);
        }

        // A "LANVEDOR-" prefix commits the reference to display-code lookup. A malformed code throws
        // instead of falling back to an ID lookup.
        if (reference.StartsWith("LANVEDOR-", StringComparison.Ordinal))
        {
            if (!ProjectIntelligenceMaintenanceRequestValidation.IsDisplayCode(reference))
            {
                throw new ArgumentException("Display codes must use the exact LANVEDOR-{positive sequence} form.", nameof(reference));
            }
            // Display-code resolution is handed off with the already open context, so it does not
            // create a second context.
            return await ResolveWorkItemInContextAsync(
                actor.AccountId,
                projectId,
                reference,
                context,
                cancellationToken).ConfigureAwait(false);
        }
        // Any reference without the prefix is treated as a work-item ID and matched only against
        // current work_item rows.
        var row = await context.ProjectIntelligenceRevisions
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == actor.AccountId
                && item.ProjectId == projectId
                && item.RecordKind == "work_item"
                && item.RecordId == reference
                && item.IsCurrent,
                cancellationToken)
            .ConfigureAwait(false);
        if (row is null)
        {
            return MissingWorkItem(reference);
        }

        // ReadWorkItem can throw InvalidDataException here, so a corrupt current row surfaces as
        // an error instead of as not_found.
        var workItem = ReadWorkItem(row);
        // An ID lookup matches exactly one row, which is why the count is fixed at 1.
        return new ProjectIntelligenceMaintenanceWorkItemResolution("found", reference, 1, workItem);
    }

    private static ProjectIntelligenceWriteResult InvalidResult(
        long revision,
        IReadOnlyList<ProjectIntelligenceValidationIssue> issues)
        => new(false, "validation_failed", Math.Max(0, revision), null, false, null, issues, null);

    private static ProjectIntelligenceMaintenanceWorkItemResolution MissingWorkItem(string reference)
        => new("not_found", reference, 0, null);

    /// <summary>
    /// The row's RecordId and Revision must agree with the IDs inside its JSON payload. For
    /// example, a row for revision 4 whose payload says revision 3 is rejected.
    /// </summary>
    private static ProjectIntelligenceWorkItemRevision ReadWorkItem(CellProjectIntelligenceRecordRevision row)
    {
        var workItem = Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson);
        if (workItem.WorkItemId != row.RecordId || workItem.Revision != row.Revision)
        {
            throw new InvalidDataException("A current work-item record has an inconsistent payload identity.");
        }
        return workItem;
    }

    private static async Task<ProjectIntelligenceValidationIssue?> ReserveWorkDisplayCodeAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        string displayCode,
        string workItemId,
        CancellationToken cancellationToken)
    {
        if (!ProjectIntelligenceMaintenanceRequestValidation.IsDisplayCode(displayCode))
        {
            return new ProjectIntelligenceValidationIssue(
                "invalid_work_display_code",
                "displayCode",
                "A work-item display code must use the LANVEDOR-{positive sequence} form.");
        }

        // Each display code has one index receipt per account and project, stored among the
        // idempotency receipts under this prefixed key.
        var idempotencyKey = WorkDisplayCodeIndexPrefix + displayCode;
        var existing = await context.ProjectIntelligenceIdempotencyReceipts
            .AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.IdempotencyKey == idempotencyKey,
                cancellationToken)
            .ConfigureAwait(false);
        // When an index receipt exists it decides the outcome on its own. The same work item
        // reserving its own code again gets null, while any other work item gets
        // duplicate_work_display_code.
        if (existing is not null)
        {
            var mapping = ParseWorkDisplayCodeIndex(existing.ResultJson);
            // An index whose JSON names a different code than its key is treated as corrupt data
            // and throws, rather than being reported as a validation issue.
            if (!string.Equals(mapping.DisplayCode, displayCode, StringComparison.Ordinal))
            {
                throw new InvalidDataException("A work-item display-code index does not match its key.");
            }
            return string.Equals(mapping.WorkItemId, workItemId, StringComparison.Ordinal)
                ? null
                : new ProjectIntelligenceValidationIssue(
                    "duplicate_work_display_code",
                    "displayCode",
                    "The display code is already assigned to another work item in this project.");
        }

        // With no index receipt, the current payloads of the project's other work items are
        // scanned. This catches a code that is already in use but has no index entry. The item's
        // own row is excluded so it can keep its code.
        var currentPayloads = await context.ProjectIntelligenceRevisions
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.RecordKind == "work_item"
                && row.RecordId != workItemId
                && row.IsCurrent)
            .Select(row => row.PayloadJson)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var payload in currentPayloads)
        {
            var current = Deserialize<ProjectIntelligenceWorkItemRevision>(payload);
            if (string.Equals(current.DisplayCode, displayCode, StringComparison.Ordinal))
            {
                return new ProjectIntelligenceValidationIssue(
                    "duplicate_work_display_code",
                    "displayCode",
                    "The display code is already assigned to another work item in this project.");
            }
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The digest is a lowercase hex SHA-256 of account, project, code and work-item ID joined
        // by newlines, so it records exactly which pairing was indexed.
        var requestDigest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{accountId}\n{projectId}\n{displayCode}\n{workItemId}"))).ToLowerInvariant();
        // The receipt is only added to the change tracker. It is written when the caller saves the
        // context, and it is lost if the caller never saves.
        context.ProjectIntelligenceIdempotencyReceipts.Add(new CellProjectIntelligenceIdempotencyReceipt
        {
            Id = "piop_" + Guid.NewGuid().ToString("N"),
            AccountId = accountId,
            ProjectId = projectId,
            IdempotencyKey = idempotencyKey,
            RequestDigest = requestDigest,
            Status = "indexed",
            ResultJson = System.Text.Json.JsonSerializer.Serialize(new WorkDisplayCodeIndex(displayCode, workItemId), JsonOptions),
            CreatedAt = now,
            UpdatedAt = now
        });
        // Null signals that the code is free, or already belongs to this work item, and may be
        // used.
        return null;
    }

    private static WorkDisplayCodeIndex ParseWorkDisplayCodeIndex(string json)
    {
        // Blank JSON is rejected before parsing so that it fails with the same exception type as
        // malformed JSON.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidDataException("A work-item display-code index has no target.");
        }
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            // GetProperty throws KeyNotFoundException for a missing property, which the catch
            // below turns into InvalidDataException.
            var displayCode = root.GetProperty("displayCode").GetString();
            var workItemId = root.GetProperty("workItemId").GetString();
            if (string.IsNullOrWhiteSpace(displayCode) || string.IsNullOrWhiteSpace(workItemId))
            {
                throw new InvalidDataException("A work-item display-code index is missing its identity.");
            }
            return new WorkDisplayCodeIndex(displayCode, workItemId);
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Parser failures are wrapped so that every corrupt index surfaces as
            // InvalidDataException. The original exception is kept as the inner one.
            throw new InvalidDataException("A work-item display-code index is invalid.", ex);
        }
        catch (KeyNotFoundException ex)
        {
            throw new InvalidDataException("A work-item display-code index is missing its identity.", ex);
        }
    }

    private static ProjectIntelligenceWriteResult AttachMaintenanceReceipt(
        ProjectIntelligenceWriteResult result,
        ProjectIntelligenceMaintenanceOperationContext? operation,
        ProjectIntelligenceRecordRevisionView? record)
    {
        // Without a maintenance operation the result is returned unchanged, so ordinary writes
        // carry no receipt.
        if (operation is null)
        {
            return result;
        }

        // Only area, work_item, feature and work_step records produce a target. A null record or
        // any other kind leaves the target null, but a receipt is still attached.
        ProjectIntelligenceMaintenanceTarget? target = null;
        if (record?.RecordKind == "area")
        {
            var area = System.Text.Json.JsonSerializer.Deserialize<ProjectIntelligenceAreaRevision>(
                record.Payload.GetRawText(),
                JsonOptions);
            if (area is not null)
            {
                target = new ProjectIntelligenceMaintenanceTarget(
                    area.AreaId,
                    null,
                    area.Name,
                    "area",
                    null,
                    Array.Empty<string>(),
                    false,
                    area.Scope.ProductIds ?? Array.Empty<string>(),
                    area.AreaId,
                    "area");
            }
        }
        else if (record?.RecordKind == "work_item")
        {
            var item = System.Text.Json.JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(
                record.Payload.GetRawText(),
                JsonOptions);
            if (item is not null)
            {
                // Work items are the only target type that carries a display code, priority, tags
                // and archived state. The other kinds pass null, an empty array and false.
                target = new ProjectIntelligenceMaintenanceTarget(
                    item.WorkItemId,
                    item.DisplayCode,
                    item.Title,
                    item.Kind,
                    item.Priority,
                    item.Tags ?? Array.Empty<string>(),
                    item.Archived,
                    item.Scope.ProductIds ?? Array.Empty<string>(),
                    item.Scope.AreaId,
                    null);
            }
        }
        else if (record?.RecordKind == "feature")
        {
            var feature = System.Text.Json.JsonSerializer.Deserialize<ProjectIntelligenceFeatureRevision>(
                record.Payload.GetRawText(),
                JsonOptions);
            if (feature is not null)
            {
                target = new ProjectIntelligenceMaintenanceTarget(
                    feature.FeatureId,
                    null,
                    feature.Name,
                    "feature",
                    null,
                    Array.Empty<string>(),
                    false,
                    feature.Scope.ProductIds ?? Array.Empty<string>(),
                    feature.AreaId,
                    "feature");
            }
        }
        else if (record?.RecordKind == "work_step")
        {
            var step = System.Text.Json.JsonSerializer.Deserialize<ProjectIntelligenceWorkStepRevision>(
                record.Payload.GetRawText(),
                JsonOptions);
            if (step is not null)
            {
                target = new ProjectIntelligenceMaintenanceTarget(
                    step.StepId,
                    null,
                    step.Title,
                    "step",
                    null,
                    Array.Empty<string>(),
                    false,
                    step.Scope.ProductIds ?? Array.Empty<string>(),
                    step.Scope.AreaId,
                    "work_step");
            }
        }

        // Status mapping: a successful result is "applied", a failure coded revision_conflict or
        // undo_conflict is "conflict", and every other failure is "rejected".
        var status = result.Ok
            ? "applied"
            : result.Code is "revision_conflict" or "undo_conflict" ? "conflict" : "rejected";
        return result with
        {
            MaintenanceReceipt = new ProjectIntelligenceMaintenanceOperationReceipt(
                operation.OperationId,
                status,
                result.Code,
                result.Revision,
                result.Replayed,
                operation.Source,
                operation.ActionType,
                target,
                operation.ChangedFields,
                result.Ok && operation.UndoAvailable,
                operation.UndoOfOperationId)
        };
    }

    private static async Task<string> AllocateNextWorkDisplayCodeAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        CancellationToken cancellationToken)
    {
        // Rows are ordered by RecordId so the capped read is deterministic. One extra row is
        // fetched beyond the cap so that going over the cap can be detected.
        var currentPayloads = await context.ProjectIntelligenceRevisions
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.RecordKind == "work_item"
                && row.IsCurrent)
            .OrderBy(row => row.RecordId)
            .Take(MaxWorkDependencyGraphNodes + 1)
            .Select(row => row.PayloadJson)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Allocation fails rather than computing a code from a partial list that might miss a
        // higher sequence.
        if (currentPayloads.Count > MaxWorkDependencyGraphNodes)
        {
            throw new InvalidOperationException("A project has too many current work items to allocate a stable display code safely.");
        }
        // Starting at zero means a project with no current work items gets floor max(0, 0) = 0 and
        // allocates LANVEDOR-1.
        var highest = 0L;
        foreach (var payload in currentPayloads)
        {
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(payload);
                if (document.RootElement.TryGetProperty("displayCode", out var code)
                    && code.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var value = code.GetString();
                    // NumberStyles.None accepts only plain digits after "LANVEDOR-". Signed, spaced or
                    // otherwise formatted suffixes are ignored and not counted.
                    if (value is not null
                        && value.StartsWith("LANVEDOR-", StringComparison.Ordinal)
                        && long.TryParse(value.AsSpan(4), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                    {
                        highest = Math.Max(highest, parsed);
                    }
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // Unreadable payload JSON aborts allocation, because skipping it could let a code
                // that is already taken be issued again.
                throw new InvalidDataException("A current work item cannot be read while allocating a display code.");
            }
        }

        // Taking the larger of the highest parsed sequence and the row count keeps the new code
        // above both, so items with no LANVEDOR code still push the sequence forward. Three items coded
        // LANVEDOR-1, LANVEDOR-7 and none give max(7, 3) + 1 = LANVEDOR-8, while three uncoded items give LANVEDOR-4.
        var floor = Math.Max(highest, currentPayloads.Count);
        // This check prevents the addition below from overflowing past long.MaxValue.
        if (floor == long.MaxValue)
        {
            throw new InvalidOperationException("The Project Intelligence work display-code sequence is exhausted.");
        }
        var allocated = floor + 1L;
        // No uniqueness is recorded here. The returned code is a proposal that still has to be
        // reserved in a later step.
        return $"LANVEDOR-{allocated}";
    }

    private static string EncodeMaintenanceCursor(long createdAt, string receiptId)
    {
        // The cursor is base64url without padding. For example, createdAt 5 with receiptId
        // "piop_x" gives 8 UTF-8 bytes, which encode to 12 characters; the single trailing "=" is
        // trimmed, leaving 11.
        var bytes = System.Text.Encoding.UTF8.GetBytes(createdAt + "\n" + receiptId);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static bool TryDecodeMaintenanceCursor(
        string? cursor,
        out long? createdAt,
        out string? receiptId)
    {
        createdAt = null;
        receiptId = null;
        // A blank cursor is valid and means "start from the beginning", so it returns true with
        // both outputs left null.
        if (string.IsNullOrWhiteSpace(cursor))
        {
            return true;
        }
        // The length is checked before any decoding, which keeps the cost of oversized input
        // bounded.
        if (cursor.Length > MaxActivityCursorLength)
        {
            return false;
        }
        try
        {
            var base64 = cursor.Replace('-', '+').Replace('_', '/');
            // Padding is restored to a multiple of four. An 11-character cursor gets (4 - 3) % 4 =
            // 1 "=", while a 12-character one gets (4 - 0) % 4 = 0.
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            var decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            var separator = decoded.IndexOf('\n');
            // The checks reject a missing separator, an empty timestamp before it, an empty
            // receipt ID after it, an unparsable timestamp and a negative timestamp.
            if (separator <= 0 || separator == decoded.Length - 1
                || !long.TryParse(decoded.AsSpan(0, separator), out var parsedCreatedAt)
                || parsedCreatedAt < 0)
            {
                return false;
            }
            var parsedReceiptId = decoded[(separator + 1)..];
            // The receipt ID must carry the "piop_" prefix used by the receipts created above and
            // be at most 200 characters long.
            if (!parsedReceiptId.StartsWith("piop_", StringComparison.Ordinal)
                || parsedReceiptId.Length > 200)
            {
                return false;
            }
            createdAt = parsedCreatedAt;
            receiptId = parsedReceiptId;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// AddIssue adds a new validation issue to the list the caller passes in, so several issues can
    /// be gathered before a result is built.
    /// </summary>
    private static void AddIssue(
        ICollection<ProjectIntelligenceValidationIssue> issues,
        string code,
        string path,
        string message)
        => issues.Add(new ProjectIntelligenceValidationIssue(code, path, message));
}
