namespace Dramenex.Code.Server;

/// <summary>The purpose a stored native work plan is resolved for; each purpose admits other plan states.</summary>
internal enum ExecutionNativeWorkPlanUse
{
    Start,
    CurrentReplay,
    SealedEvidence,
    SealedEvidenceFinalization,
    TerminalEvidence,
    RetainedContinuationCandidate,
    CancellationPendingStatus,
    CancellationCompletion,
    RetainedContinuationDispatchCandidate,
    RetainedContinuationSubmitReplay,
    TerminalEvidenceCompatibility,
}
