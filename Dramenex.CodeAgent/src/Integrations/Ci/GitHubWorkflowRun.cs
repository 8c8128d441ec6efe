using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Integrations.Ci;

/// <summary>A workflow run as the GitHub Actions REST API returns it (only the fields read).</summary>
public sealed record GitHubWorkflowRun
{
    public long Id { get; init; }
    public string? Name { get; init; }
    [JsonPropertyName("display_title")] public string? DisplayTitle { get; init; }
    public string? Status { get; init; }
    public string? Conclusion { get; init; }
    [JsonPropertyName("head_branch")] public string? HeadBranch { get; init; }
    [JsonPropertyName("head_sha")] public string? HeadSha { get; init; }
    [JsonPropertyName("html_url")] public string? HtmlUrl { get; init; }
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; init; }
    [JsonPropertyName("updated_at")] public DateTimeOffset? UpdatedAt { get; init; }
    [JsonPropertyName("run_started_at")] public DateTimeOffset? RunStartedAt { get; init; }
}

/// <summary>A job of a workflow run, with its steps.</summary>
public sealed record GitHubWorkflowJob
{
    public long Id { get; init; }
    public string? Name { get; init; }
    public string? Status { get; init; }
    public string? Conclusion { get; init; }
    [JsonPropertyName("html_url")] public string? HtmlUrl { get; init; }
    [JsonPropertyName("started_at")] public DateTimeOffset? StartedAt { get; init; }
    [JsonPropertyName("completed_at")] public DateTimeOffset? CompletedAt { get; init; }
    public IReadOnlyList<GitHubWorkflowStep> Steps { get; init; } = [];
}

public sealed record GitHubWorkflowStep
{
    public int Number { get; init; }
    public string? Name { get; init; }
    public string? Status { get; init; }
    public string? Conclusion { get; init; }
    [JsonPropertyName("started_at")] public DateTimeOffset? StartedAt { get; init; }
    [JsonPropertyName("completed_at")] public DateTimeOffset? CompletedAt { get; init; }
}
