/*
 * Immutable value naming one resource by kind and id within an account and application.
 */
namespace Dramenex.Auth;

public sealed record SuiteResourceReference(string Kind, string Id, string AccountId, string ApplicationId);
