using Microsoft.Extensions.AI;

namespace Dramenex.Agents.Magentic.Models;

/// <summary>
/// The Magentic Task Ledger - an internal, Magentic's, representation of the task,
/// plan, facts, and team used to satisfy the request.
/// </summary>
/// <remarks>
/// This type mirrors the <c>MagenticTaskLedger</c> Pydantic model from the Python
/// implementation. It uses <see cref="ChatMessage"/> instead of raw strings.
/// </remarks>
/// <param name="Facts">Thorough bullet-point answer to the request as best as can be determined.</param>
/// <param name="Plan">Careful, well formatted plan step-by-step plan to complete the task.</param>
public sealed record MagenticTaskLedger(ChatMessage Facts, ChatMessage Plan);
