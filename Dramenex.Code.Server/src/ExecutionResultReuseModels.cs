/*
 * Records for reusing one execution's result in another: a request pairing consumer and producer
 * identities with the producer's receipt, a receipt recording both parties, the producer's
 * statuses and both timestamps, and a decision carrying a reason code.
 */
using GxContracts = Dramenex.Contracts;

namespace Dramenex.Code.Server;

public sealed record ExecutionResultReuseRequest(GxContracts.ExecutionWorkIdentity ConsumerIdentity, GxContracts.ExecutionWorkIdentity ProducerIdentity, GxContracts.Execution.ExecutionResultReceipt ProducerReceipt);

public sealed record ExecutionResultReuseReceipt(string ReceiptVersion, ExecutionResultReuseKey Key, string InvocationDigest, ExecutionResultParty Consumer, ExecutionResultParty OriginalProducer, GxContracts.Execution.ExecutionResultReceipt ProducerResultReceipt, string ProducerStatus, string ProcessOutcome, string TestReportStatus, long ProducerSealedAtUnixMilliseconds, long ReusedAtUnixMilliseconds)
{
    public const string ContractVersion = "dramenex.execution-result-reuse.v1";
}

/// <summary>
/// Detail, Receipt and Result default to null, so a decision can be built from Reused and
/// ReasonCode alone.
/// </summary>
public sealed record ExecutionResultReuseDecision(bool Reused, string ReasonCode, string? Detail = null, ExecutionResultReuseReceipt? Receipt = null, ExecutionVerifiedResult? Result = null);
