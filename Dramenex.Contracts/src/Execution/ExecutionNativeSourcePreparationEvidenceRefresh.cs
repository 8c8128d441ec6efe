namespace Dramenex.Contracts.Execution;

/// <summary>
/// Canonical source-preparation request/response pair used to refresh observed gateway evidence.
/// </summary>
public sealed record ExecutionNativeSourcePreparationEvidenceRefresh(
    ExecutionNativeSourcePreparationRequest Request,
    ExecutionNativeSourcePreparationResponse Response);
