/*
 * WireJson writes kebab-case names; unrecognized strings such as "paused" read as Unknown.
 */
namespace Dramenex.Wire;

public enum SessionTurnEndStatus
{
    Unknown = 0,
    Completed,
    Failed,
    Cancelled
}
