namespace Dramenex.Code.Server;

/// <summary>An operation key reused with a different intent.</summary>
internal sealed class DurableExecutionIdempotencyConflictException(string operationKey)
    : InvalidOperationException("idempotency_payload_conflict")
{
    public string OperationKey { get; } = operationKey;
    public string Code => "idempotency_payload_conflict";
}
