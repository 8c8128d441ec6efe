namespace Dramenex.PlatformServices.Update;

/// <summary>Confirmation result for an exact launch gate.</summary>
public sealed record LaunchGateConfirmation
{
    /// <summary>
    /// False when the gate was no longer pending or the attempt unknown.
    /// </summary>
    public required bool Confirmed { get; init; }
    public required VersionLedger Record { get; init; }
}
