/*
 * Records describing retention limits and a per-record view carrying identity, status, timestamps
 * and optional JSON payload and metadata.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record RetentionBound(int RetainDays, int MaxCount, int ArchiveAfterDays, int CompactAfterDays);

public sealed record RetentionRecordView(
    string Id,
    string Class,
    string? AccountId,
    string InstanceId,
    string DefinitionId,
    string RunId,
    string Status,
    long CreatedAt,
    long? ArchivedAt,
    long? CompactedAt,
    string LifecycleStatus,
    JsonElement? Payload,
    JsonElement? Metadata);
