/*
 * Immutable structured test report holding a schema version, an overall status, counts per
 * outcome, the individual cases, and an optional normalized artifact that defaults to null.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionStructuredTestReport(
    string SchemaVersion,
    string Status,
    int Total,
    int Passed,
    int Failed,
    int Skipped,
    int Unknown,
    IReadOnlyList<ExecutionTestCase> Cases,
    ExecutionResultArtifact? NormalizedArtifact = null);
