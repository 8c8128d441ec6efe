/*
 * Holds the machine and daemon state values as an immutable record set through object
 * initializers. Only PtyAvailable must be given, so every other member left out falls back to
 * null, false or zero.
 */
using Dramenex.Contracts;
using Dramenex.NativeProcessIsolation;
using Dramenex.PlatformServices;

namespace Dramenex.Daemon.Http;

public sealed record MachineCapabilityInputs
{
    public string? MachineId { get; init; }

    public bool ConfirmedByServer { get; init; }

    public bool Authenticated { get; init; }

    public string? ServerUrl { get; init; }

    public bool UsingRelay { get; init; }

    /// <summary>The control hub's connection state, where the caller holds one.</summary>
    public bool? ConnectedToServer { get; init; }

    public string? HomeDir { get; init; }

    public int DaemonLoopbackApiPort { get; init; }

    public int ActiveSessions { get; init; }

    public string? DaemonVersion { get; init; }

    public bool ScreenServerEnabled { get; init; }

    /// <summary>
    /// Marked required, so an initializer that leaves it out does not compile, unlike the other
    /// flags, which quietly default to false.
    /// </summary>
    public required bool PtyAvailable { get; init; }

    public string? Host { get; init; }

    public string? Platform { get; init; }

    public string? Arch { get; init; }
}
