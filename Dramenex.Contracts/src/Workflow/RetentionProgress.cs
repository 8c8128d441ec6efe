/*
 * Counters for a retention job, one per kind of result; they can be set one by one or all at once
 * through the eight-argument constructor.
 */
namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Unlike the records around it, this is a mutable class, so a RetentionJobView that holds an
/// instance sees later changes to its counters.
/// </summary>
public sealed class RetentionProgress
{
    public int Processed { get; set; }

    public int Deleted { get; set; }

    public int Archived { get; set; }

    public int Compacted { get; set; }

    public int Skipped { get; set; }

    public int Held { get; set; }

    public int Exported { get; set; }

    public int Repaired { get; set; }

    /// <summary>
    /// Leaves every counter at zero.
    /// </summary>
    public RetentionProgress()
    {
    }

    /// <summary>
    /// All arguments are positional ints, so swapping two at a call site still compiles.
    /// </summary>
    public RetentionProgress(
        int processed,
        int deleted,
        int archived,
        int compacted,
        int skipped,
        int held,
        int exported,
        int repaired)
    {
        Processed = processed;
        Deleted = deleted;
        Archived = archived;
        Compacted = compacted;
        Skipped = skipped;
        Held = held;
        Exported = exported;
        Repaired = repaired;
    }
}
