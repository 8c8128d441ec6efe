namespace Dramenex.Code.Server;

/// <summary>A short-lived source credential for one scope; ExpiresAt is Unix epoch milliseconds.</summary>
public sealed record ExecutionSourceCredentialLease(ExecutionSourceCredentialScope Scope, string HttpAuthorization, long ExpiresAt);
