namespace Dramenex.Cell.Db.Entities;

/// <summary>What became of the resources a native start reserved; a start refused before launch is Denied.</summary>
public enum StartResourceDisposition
{
    Held,
    Released,
    Denied
}

/// <summary>The columns the pinned native start (DurableExecutionStore.TryBeginWithPinAsync) reads and writes.</summary>
public sealed partial class CellCommandExecution
{
    /// <summary>The claim that holds the running command; it expires with the claim lease.</summary>
    public string? ExecutionLockOwner { get; set; }
    public long? ExecutionLockOwnerExpiresAt { get; set; }
    public StartResourceDisposition? StartResourceDisposition { get; set; }
    /// <summary>Moves up by one with each disposition change, so a stale writer cannot overwrite a later one.</summary>
    public int StartResourceDispositionVersion { get; set; }
    public long? StartResourceTransitionAt { get; set; }
    /// <summary>True once an admission still holds resources when the command starts.</summary>
    public bool? AdmissionHeldAtStart { get; set; }
    /// <summary>The terminal code reported to a remote dispatcher when the command ends without running.</summary>
    public string? RemoteDispatchTerminalCode { get; set; }
    /// <summary>The principal at the root of the command's authority (the submitting principal).</summary>
    public string? RootPrincipalId { get; set; }
    /// <summary>Worker slots the command needs to start (one for a native command).</summary>
    public int RequiredResourceSlotCount { get; set; } = 1;

    /// <summary>A detached copy of the row as it stands, for the before side of a state transition.</summary>
    public CellCommandExecution Clone() => (CellCommandExecution)MemberwiseClone();
}
