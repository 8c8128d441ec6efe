namespace Dramenex.Cell.Db.Entities;

public sealed partial class CellCommandExecution
{
    /// <summary>Remote management owner; "controller" rows are cancelled through their controller's claim.</summary>
    public string? RemoteManagementAuthority { get; set; }

    /// <summary>
    /// Records a cancel request. A queued row has not been handed to a worker, so it ends as
    /// cancelled at once; a dispatched or running row keeps its state until its worker completes
    /// it. True when anything changed.
    /// </summary>
    public bool RequestCancellation()
    {
        var changed = !CancelRequested;
        CancelRequested = true;
        if (State == "queued")
        {
            State = "cancelled";
            changed = true;
        }
        if (changed) UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return changed;
    }
}
