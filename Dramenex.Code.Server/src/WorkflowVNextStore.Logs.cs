using System.Globalization;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// A run's structured log: entries are numbered per run from 1, kept for 30 days, and paged by
/// that sequence (the cursor is the last sequence read).
/// </summary>
internal sealed partial class WorkflowVNextStore
{
    /// <summary>
    /// 30 days × 24 × 60 × 60 × 1000 = 2,592,000,000 ms.
    /// </summary>
    private const long LogRetentionMilliseconds = 30L * 24 * 60 * 60 * 1000;
    private const int DefaultLogPageSize = 100;
    private const int MaxLogPageSize = 500;

    public async Task<WorkflowVNextLogRecord> AppendLogAsync(string accountId, string runId, WorkflowVNextLogWrite write, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var run = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        // A run with no instance, or whose instance is not found, gets an empty definition id.
        // ToRecord maps it back to null.
        var definitionId = run.InstanceId is null ? null : await db.WorkflowVNextInstances.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.Id == run.InstanceId)
            .Select(row => row.DefinitionId)
            .SingleOrDefaultAsync(cancellationToken);
        // The sequence is the run's highest sequence plus one, so a run's first entry is 1.
        var sequence = (await db.WorkflowVNextLogRecords
            .Where(row => row.AccountId == accountId && row.RunId == runId)
            .MaxAsync(row => (long?)row.Sequence, cancellationToken) ?? 0) + 1;
        var now = Now();
        var row = new CellWorkflowVNextLogRecord
        {
            Id = NewId("wlog_"),
            AccountId = accountId,
            ApplicationId = write.ApplicationId ?? WorkflowAuthContext.RuntimeApplicationId,
            ProjectId = run.ProjectId,
            WorkspaceId = run.WorkspaceId,
            DefinitionId = definitionId ?? string.Empty,
            ExecutionSourceKind = run.ExecutionSourceKind,
            ExecutionSourceId = run.ExecutionSourceId,
            VersionId = run.VersionId,
            InstanceId = run.InstanceId,
            RunId = runId,
            NodeId = write.NodeId,
            AttemptId = write.AttemptId,
            CorrelationId = write.CorrelationId,
            CausationId = write.CausationId,
            Level = write.Level,
            Source = write.Source ?? "lifecycle",
            EventKind = write.EventKind ?? "node-progress",
            Message = write.Message.Length > 2000 ? write.Message[..2000] : write.Message,
            FieldsJson = write.Fields?.ToJsonString(),
            Redaction = "none",
            Sequence = sequence,
            DueAt = write.DueAt,
            CreatedAt = now,
            ExpiresAt = now + LogRetentionMilliseconds,
        };
        db.WorkflowVNextLogRecords.Add(row);
        await db.SaveChangesAsync(cancellationToken);
        // The attempt number is not stored. It is echoed only in the append response, and reads
        // return null for it.
        return ToRecord(row, write.AttemptNumber);
    }

    public async Task<WorkflowVNextLogPage> ListRunLogsAsync(string accountId, string runId, WorkflowVNextLogQuery query, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // NumberStyles.None accepts digits only. A missing or invalid cursor, or one with a sign
        // or spaces, reads as 0, which means from the start.
        var after = long.TryParse(query.Cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var cursor) ? cursor : 0;
        // Examples: null gives 100, 0 gives 1, and 1000 is capped at 500.
        var limit = Math.Clamp(query.Limit ?? DefaultLogPageSize, 1, MaxLogPageSize);
        var rows = db.WorkflowVNextLogRecords.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == runId && row.Sequence > after);
        rows = FilterLogs(rows, query);
        // One extra row is fetched so hasMore is known without a count query.
        var page = await rows.OrderBy(row => row.Sequence).Take(limit + 1).ToListAsync(cancellationToken);
        var hasMore = page.Count > limit;
        var logs = page.Take(limit).Select(row => ToRecord(row, null)).ToArray();
        // An empty page returns the same cursor, so the caller can poll again from where it
        // stopped. Otherwise the cursor is the last returned sequence; a page ending at entry 100
        // yields "100".
        return new WorkflowVNextLogPage(logs, logs.Length == 0 ? after.ToString(CultureInfo.InvariantCulture) : logs[^1].Cursor, hasMore);
    }

    private static IQueryable<CellWorkflowVNextLogRecord> FilterLogs(IQueryable<CellWorkflowVNextLogRecord> rows, WorkflowVNextLogQuery query)
    {
        if (query.Severity is { } level) rows = rows.Where(row => row.Level == level);
        if (query.Source is { } source) rows = rows.Where(row => row.Source == source);
        if (query.EventKind is { } eventKind) rows = rows.Where(row => row.EventKind == eventKind);
        if (query.NodeId is { } nodeId) rows = rows.Where(row => row.NodeId == nodeId);
        if (query.CorrelationId is { } correlationId) rows = rows.Where(row => row.CorrelationId == correlationId);
        if (query.CausationId is { } causationId) rows = rows.Where(row => row.CausationId == causationId);
        if (query.ApplicationId is { } applicationId) rows = rows.Where(row => row.ApplicationId == applicationId);
        if (query.From is { } from) rows = rows.Where(row => row.CreatedAt >= from);
        // From is inclusive and To is exclusive.
        if (query.To is { } to) rows = rows.Where(row => row.CreatedAt < to);
        // Empty search text is ignored rather than matching every message.
        if (query.Query is { Length: > 0 } text) rows = rows.Where(row => row.Message.Contains(text));
        return rows;
    }

    private static WorkflowVNextLogRecord ToRecord(CellWorkflowVNextLogRecord row, int? attemptNumber) => new(
        WorkflowVNext.Contract, WorkflowVNext.ContractVersion, "log", row.Id, row.AccountId, row.ApplicationId,
        row.DefinitionId.Length == 0 ? null : row.DefinitionId, row.ExecutionSourceKind ?? "published-version", row.ExecutionSourceId,
        row.VersionId, row.InstanceId, row.RunId, row.NodeId, row.AttemptId, attemptNumber, row.CorrelationId, row.CausationId,
        row.Level, row.Source, row.EventKind, row.Message, OptionalElement(row.FieldsJson), row.Redaction, row.Sequence,
        row.Sequence.ToString(CultureInfo.InvariantCulture), row.CreatedAt, row.ExpiresAt, row.DueAt);
}
