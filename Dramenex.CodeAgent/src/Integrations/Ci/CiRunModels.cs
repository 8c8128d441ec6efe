/*
 * Provider-neutral shape of a CI run as JSON records: a run holds its jobs and a capabilities
 * record, and a job can point to a parent job through ParentId. Status fields hold the lowercase
 * strings in CiRunStatuses and are compared exactly. CiRunQuery bundles a repository, an optional
 * ref and a result cap.
 */
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Integrations.Ci;

public static class CiRunStatuses
{
    public const string Queued = "queued";
    public const string Running = "running";
    public const string Waiting = "waiting";
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string Skipped = "skipped";
    public const string Unknown = "unknown";

    /// <summary>
    /// Queued, Running, Waiting and Unknown are not terminal, and the match is case-sensitive, so
    /// "Failed" returns false.
    /// </summary>
    public static bool IsTerminal(string status) =>
        status is Succeeded or Failed or Cancelled or Skipped;
}

public sealed record CiRunCapabilities
{
    [JsonPropertyName("canCancel")] public bool CanCancel { get; init; }
    [JsonPropertyName("canRetry")] public bool CanRetry { get; init; }
    /// <summary>
    /// Defaults to true, so a payload without canWatch is still watchable, while cancel and retry
    /// default to false.
    /// </summary>
    [JsonPropertyName("canWatch")] public bool CanWatch { get; init; } = true;
}

public sealed record CiJob
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    /// <summary>
    /// Null marks a top-level job, and CiRunProbe counts only those jobs.
    /// </summary>
    [JsonPropertyName("parentId")] public string? ParentId { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("stage")] public string? Stage { get; init; }
    [JsonPropertyName("status")] public required string Status { get; init; }
    [JsonPropertyName("startedAt")] public DateTimeOffset? StartedAt { get; init; }
    [JsonPropertyName("completedAt")] public DateTimeOffset? CompletedAt { get; init; }
    [JsonPropertyName("canonicalUrl")] public string? CanonicalUrl { get; init; }
    [JsonPropertyName("failureExcerpt")] public string? FailureExcerpt { get; init; }
}

public sealed record CiRun
{
    [JsonPropertyName("provider")] public required string Provider { get; init; }
    [JsonPropertyName("repository")] public required string Repository { get; init; }
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("ref")] public string? Ref { get; init; }
    [JsonPropertyName("revision")] public string? Revision { get; init; }
    [JsonPropertyName("status")] public required string Status { get; init; }
    [JsonPropertyName("createdAt")] public DateTimeOffset? CreatedAt { get; init; }
    [JsonPropertyName("startedAt")] public DateTimeOffset? StartedAt { get; init; }
    [JsonPropertyName("completedAt")] public DateTimeOffset? CompletedAt { get; init; }
    [JsonPropertyName("canonicalUrl")] public string? CanonicalUrl { get; init; }
    /// <summary>
    /// Empty by default, so a payload without jobs gives zero job counts.
    /// </summary>
    [JsonPropertyName("jobs")] public IReadOnlyList<CiJob> Jobs { get; init; } = [];
    [JsonPropertyName("capabilities")] public required CiRunCapabilities Capabilities { get; init; }
}

/// <summary>
/// Limit defaults to 20 when the caller omits it.
/// </summary>
public sealed record CiRunQuery(
    string Repository,
    string? Ref = null,
    int Limit = 20);
