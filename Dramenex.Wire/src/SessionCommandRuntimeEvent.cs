/*
 * Holds a snapshot of a session's command runtime state as a SessionEvent record in which every
 * member is optional and defaults to null.
 */
namespace Dramenex.Wire;

/// <summary>
/// Most features pair a nullable Active flag with Text or Status strings, while Compact has only
/// its flag.
/// </summary>
public sealed record SessionCommandRuntimeEvent(
    bool? LoopActive = null,
    int? LoopCount = null,
    int? LoopRound = null,
    string LoopStatus = null,
    bool? GoalActive = null,
    string GoalText = null,
    string GoalStatus = null,
    bool? ScheduleActive = null,
    string ScheduleText = null,
    string ScheduleStatus = null,
    bool? CompactActive = null,
    bool? SubagentActive = null,
    string SubagentText = null,
    bool? HandoffActive = null,
    string HandoffText = null,
    bool? BtwActive = null,
    string BtwText = null,
    string BtwStatus = null) : SessionEvent;
