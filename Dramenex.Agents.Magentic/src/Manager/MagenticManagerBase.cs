using Dramenex.Agents.Magentic.Models;
using Microsoft.Extensions.AI;

namespace Dramenex.Agents.Magentic.Manager;

/// <summary>
/// Base class for Magentic managers that control the orchestration of agents in a Magentic orchestration.
/// </summary>
public abstract class MagenticManagerBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MagenticManagerBase"/> class.
    /// </summary>
    /// <param name="maxStallCount">Maximum number of stall iterations before re-planning. Set to 0 to disable.</param>
    /// <param name="maxResetCount">Maximum number of resets allowed. Null means unlimited.</param>
    /// <param name="maxRoundCount">Maximum number of coordination rounds. Null means unlimited.</param>
    protected MagenticManagerBase(int maxStallCount = 3, int? maxResetCount = null, int? maxRoundCount = null)
    {
        // The value is stored as given, with no range check. A negative value is kept, and what it
        // means is left to the code that reads MaxStallCount; only 0 is documented as disabling
        // re-planning on stalls.
        this.MaxStallCount = maxStallCount;
        // Null means there is no cap on resets, so a check must treat null and 0 differently: 0
        // allows none, null allows any number.
        this.MaxResetCount = maxResetCount;
        // Null means there is no cap on rounds. All three limits are get-only and set only here,
        // and OnCheckpointRestoreAsync receives no limits. Restoring a checkpoint therefore keeps
        // whatever limits this instance was built with, so a restored run needs a manager
        // constructed with the same values.
        this.MaxRoundCount = maxRoundCount;
    }

    /// <summary>
    /// Maximum number of stall iterations before re-planning. Set to 0 to disable.
    /// </summary>
    public int MaxStallCount { get; }

    /// <summary>
    /// Maximum number of resets allowed. Null means unlimited.
    /// </summary>
    public int? MaxResetCount { get; }

    /// <summary>
    /// Maximum number of coordination rounds. Null means unlimited.
    /// </summary>
    public int? MaxRoundCount { get; }

    /// <summary>
    /// Planning prompt used by the Magentic manager to create a detailed plan for the task at hand.
    /// </summary>
    public virtual string TaskLedgerFullPrompt =>
        """

        We are working to address the following user request:

        {task}

        To answer this request we have assembled the following team:

        {team}

        Here is an initial fact sheet to consider:

        {facts}

        Here is the plan to follow as best as possible:

        {plan}

        """;

    /// <summary>
    /// Plans the task by generating a detailed plan based on the facts gathered from the task and team.
    /// </summary>
    /// <param name="magenticContext">The current Magentic context.</param>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A <see cref="Task"/> that represents the asynchronous operation, with a <see cref="ChatMessage"/>
    /// containing the detailed plan for the task.</returns>
    public abstract Task<ChatMessage> PlanAsync(
        MagenticContext magenticContext,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Replans the task based on the current task ledger and context.
    /// This method is matching the python version of <c>replan</c>.
    /// </summary>
    /// <param name="magenticContext">The current Magentic context.</param>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A <see cref="Task"/> that represents the asynchronous operation, with a <see cref="ChatMessage"/>
    /// containing the new detailed plan for the task.</returns>
    public abstract Task<ChatMessage> ReplanAsync(
        MagenticContext magenticContext,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a progress ledger that tracks the progress of the task based on the current state of the task ledger and context.
    /// This method is matching the python version of <c>create_progress_ledger</c>.
    /// </summary>
    /// <param name="magenticContext">The current Magentic context.</param>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A <see cref="Task"/> that represents the asynchronous operation, with a <see cref="MagenticProgressLedger"/>
    /// that tracks the progress of the task.</returns>
    public abstract Task<MagenticProgressLedger> CreateProgressLedgerAsync(
        MagenticContext magenticContext,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Prepares the final answer for the task based on the current task ledger and context.
    /// </summary>
    /// <param name="magenticContext">The current Magentic context.</param>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A <see cref="Task"/> that represents the asynchronous operation, with a <see cref="ChatMessage"/>
    /// containing the result of the task.</returns>
    public abstract Task<ChatMessage> PrepareFinalAnswerAsync(
        MagenticContext magenticContext,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Called whenever a checkpoint is being created.
    /// Allows the manager to save any internal state.
    /// </summary>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A dictionary containing the manager state.</returns>
    /// <remarks>Default implementations return an empty dictionary.</remarks>
    public virtual Task<IReadOnlyDictionary<string, object>> OnCheckpointSaveAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyDictionary<string, object>>(new Dictionary<string, object>());

    /// <summary>
    /// Called whenever a checkpoint is being restored.
    /// Allows the manager to restore any internal state.
    /// </summary>
    /// <param name="state">The state dictionary to restore from.</param>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <remarks>
    /// <para>
    /// Default implementations do nothing.
    /// </para>
    /// <para>
    /// This should restore the same state as saved in <see cref="OnCheckpointSaveAsync"/>.
    /// </para>
    /// </remarks>
    public virtual Task OnCheckpointRestoreAsync(IReadOnlyDictionary<string, object> state, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
