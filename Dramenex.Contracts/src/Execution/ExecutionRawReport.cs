/*
 * Immutable record pairing a raw report's format with its stored result artifact.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionRawReport(string Format, ExecutionResultArtifact Artifact);
