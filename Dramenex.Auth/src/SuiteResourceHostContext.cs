/*
 * Immutable value carrying account, application and principal ids, plus an optional host instance
 * id.
 */
namespace Dramenex.Auth;

public sealed record SuiteResourceHostContext(
    string AccountId,
    string ApplicationId,
    string PrincipalId,
    string? HostInstanceId);
