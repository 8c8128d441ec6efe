/*
 * Immutable result of one test case; duration may be null, and failure message and code default to
 * null.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionTestCase(
    string Name,
    string Status,
    long? DurationMilliseconds,
    string? FailureMessage = null,
    string? FailureCode = null);
