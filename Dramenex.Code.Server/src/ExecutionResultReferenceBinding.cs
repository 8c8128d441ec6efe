namespace Dramenex.Code.Server;

/// <summary>A current reference from a consumer execution to a stored result, as IExecutionResultReferenceAuthority resolves it.</summary>
internal sealed record ExecutionResultReferenceBinding(
    string ReferenceId,
    string AccountId,
    string ResultId,
    string ConsumerExecutionId,
    string ReferenceKind);
