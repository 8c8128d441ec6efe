/*
 * Immutable record that pairs a workflow native execution reference with resolved executable and
 * directory paths, a millisecond timeout, expected and measured digests, and worker requirements.
 */
namespace Dramenex.Code.Server;
using System.Collections.Generic;
using Dramenex.Contracts.Workflow;
/// <summary>
/// Record equality compares ToolchainDirectories by list reference, not by its elements.
/// </summary>
internal sealed record ExecutionNativePublishedToolchainEvidence(
    WorkflowNativeExecutionReference ToolchainReference,
    string LogicalExecutable,
    string WorkingDirectoryRelative,
    string Executable,
    string WorkingDirectory,
    int TimeoutMs,
    IReadOnlyList<string> ToolchainDirectories,
    string ExpectedToolchainDigest,
    string MeasuredToolchainDigest,
    string MeasuredInventoryDigest,
    ExecutionWorkerWorkRequirements WorkerRequirements)
{
    /// <summary>
    /// These container and isolation values sit outside the positional constructor, so they stay
    /// null unless set in an object initializer or a with-expression.
    /// </summary>
    public string? ContainerImageDigest { get; init; }
    public string? ContainerRuntimeId { get; init; }
    public string? IsolationProfile { get; init; }
    public string? IsolationCapabilityDigest { get; init; }
}
