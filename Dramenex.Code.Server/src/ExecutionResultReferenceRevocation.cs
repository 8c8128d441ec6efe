namespace Dramenex.Code.Server;

/// <summary>The revocation of a result reference; RevokedAt is Unix epoch milliseconds.</summary>
internal sealed record ExecutionResultReferenceRevocation(string ReferenceId, string AccountId, long RevokedAt);
