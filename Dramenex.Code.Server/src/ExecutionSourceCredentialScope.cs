namespace Dramenex.Code.Server;

/// <summary>The repository and account a source credential lease is asked for.</summary>
public sealed record ExecutionSourceCredentialScope(string AccountId, string RepositoryId);
