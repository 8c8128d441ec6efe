using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>Carries the authority-derived vNext Wait entry needed to enter a resumable dispatch transaction.</summary>
internal sealed record WorkflowVNextWaitDispatchClaim(
    string AccountId,
    WorkflowVNextWaitClaim Claim);
