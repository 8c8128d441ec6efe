/*
 * Immutable record naming a caller by account, application, principal and host instance.
 */
namespace Dramenex.Auth;

public sealed record SuiteCallerContext(
    string AccountId,
    string ApplicationId,
    string PrincipalId,
    string HostInstanceId);
