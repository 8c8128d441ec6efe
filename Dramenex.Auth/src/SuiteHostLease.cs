/*
 * Immutable record with value equality, holding three string identifiers and a long Generation.
 */
namespace Dramenex.Auth;

public sealed record SuiteHostLease(string LeaseId, string HostInstanceId, string ProcessGraphId, long Generation);
