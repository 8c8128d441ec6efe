using System.Collections.Generic;
using Microsoft.Extensions.AI;

using Dramenex.Agents.Magentic.Utils;

namespace Dramenex.Agents.Magentic.Models;

/// <summary>
/// Represents the response to a Magentic plan review, either containing a list of reviewer messages or indicating approval.
/// </summary>
public sealed class MagenticPlanReviewResponse
{
    /// <summary>
    /// Gets the list of reviewer messages resulting from the plan review.
    /// </summary>
    /// <remarks>
    /// If this list is empty, it means the plan has been approved without any reviewer messages.
    /// </remarks>
    public List<ChatMessage> Review { get; init; } = [];

    /// <summary>
    /// Approval is inferred only from an empty Review list; there is no separate flag. Revise with
    /// an empty collection therefore yields a response that counts as approved. Because the list
    /// stays mutable after construction, adding a message to Review later turns an approved
    /// response into a revision request.
    /// </summary>
    internal bool IsApproved => this.Review.Count == 0;

    /// <summary>
    /// Creates a new instance of <see cref="MagenticPlanReviewResponse"/> indicating that the plan has been approved.
    /// </summary>
    public static MagenticPlanReviewResponse Approve() => new();

    /// <summary>
    /// Creates a new instance of <see cref="MagenticPlanReviewResponse"/> with a single reviewer message indicating the plan needs revision.
    /// </summary>
    /// <param name="feedback">A feedback message for the revision of the plan.</param>
    public static MagenticPlanReviewResponse Revise(string feedback) => Revise(new ChatMessage(ChatRole.User, feedback));

    /// <summary>
    /// Creates a new instance of <see cref="MagenticPlanReviewResponse"/> with a single reviewer message indicating the plan needs revision.
    /// </summary>
    /// <param name="feedback">A feedback chat message for the revision of the plan.</param>
    public static MagenticPlanReviewResponse Revise(ChatMessage feedback)
        => new() { Review = [feedback.Clone()] };

    /// <summary>
    /// Creates a new instance of <see cref="MagenticPlanReviewResponse"/> with multiple reviewer messages indicating the plan needs revision.
    /// </summary>
    /// <param name="feedback">A collection of feedback for the revision of the plan.</param>
    public static MagenticPlanReviewResponse Revise(IEnumerable<ChatMessage> feedback)
        => new() { Review = feedback.CloneRange() };
}
