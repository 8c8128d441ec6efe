/*
 * This is what the reviewer receives: the proposed plan, the latest progress ledger if any round
 * has run, and whether the request follows a stall. Approve and Revise build the response that the
 * orchestrator routes back to its review handler.
 */
using Dramenex.Agents.Magentic.Utils;
using Microsoft.Extensions.AI;

namespace Dramenex.Agents.Magentic.Models;

public sealed class MagenticPlanReviewRequest
{
    public required ChatMessage Plan { get; init; }

    public MagenticProgressLedger? CurrentProgress { get; init; }

    public bool IsStalled { get; init; }

    public MagenticPlanReviewResponse Approve() => MagenticPlanReviewResponse.Approve();

    public MagenticPlanReviewResponse Revise(string feedback) => MagenticPlanReviewResponse.Revise(feedback);

    public MagenticPlanReviewResponse Revise(ChatMessage feedback) => MagenticPlanReviewResponse.Revise(feedback);

    public MagenticPlanReviewResponse Revise(IEnumerable<ChatMessage> feedback) => MagenticPlanReviewResponse.Revise(feedback);

    /// <summary>
    /// The copy's progress ledger is rebuilt from its dictionary form rather than shared.
    /// </summary>
    internal MagenticPlanReviewRequest Clone()
    {
        return new MagenticPlanReviewRequest
        {
            Plan = ChatMessageUtilities.Clone(Plan),
            CurrentProgress = CurrentProgress is null ? null : MagenticProgressLedger.FromDict(CurrentProgress.ToDict()),
            IsStalled = IsStalled
        };
    }
}
