using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Execution;

/// <summary>How far the durable at-start cleanup record of a pinned start has come.</summary>
public enum AtStartCleanupOutcome
{
    Pending,
    Committed
}

/// <summary>The pinned start's use of the pin: its stored form and whether its durable record lets the start go ahead.</summary>
public static partial class ExecutionNativeAtStartCleanupPinProtocol
{
    public const string AtStartCleanupPinConflictCode = "at_start_cleanup_pin_conflict";

    /// <summary>A process may start only once the pin is durably recorded.</summary>
    public static bool DurableStatusAllowsStart(AtStartCleanupOutcome outcome) => outcome == AtStartCleanupOutcome.Committed;
}

/// <summary>The pin's stored form, as a command row holds it; neither is part of the pin's JSON.</summary>
public sealed partial record ExecutionNativeAtStartCleanupPin
{
    [JsonIgnore]
    public string CanonicalPinJson => ExecutionNativeAtStartCleanupPinProtocol.SerializeCanonical(this);

    [JsonIgnore]
    public string PinDigest => ExecutionNativeAtStartCleanupPinProtocol.ComputePinDigest(this);
}
