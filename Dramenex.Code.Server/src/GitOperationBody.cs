namespace Dramenex.Code.Server;

/// <summary>
/// The JSON body of a Git operation request against a machine (clone, fetch, push): the
/// operation, where it runs and which project, repository and provider connection it is bound to.
/// </summary>
internal sealed record GitOperationBody
{
    public string Operation { get; init; } = "";
    public string? Cwd { get; init; }
    public string? SessionId { get; init; }
    public string? ExecutionEnvironmentId { get; init; }
    public string? ProjectId { get; init; }
    public string? RepositoryUrl { get; init; }
    public string? ConnectionId { get; init; }
}
