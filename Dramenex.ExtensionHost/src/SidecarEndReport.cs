namespace Dramenex.ExtensionHost;

/// <summary>What a sidecar passed to <see cref="ExtensionHostSupervisor.EndAsync"/> turned out to be.</summary>
/// <remarks>
/// <see cref="Ended"/> lists the sidecars confirmed to have exited. <see cref="Unresolved"/> lists the
/// named processes whose termination could not be proven.
/// </remarks>
internal sealed record SidecarEndReport(
    IReadOnlyList<SidecarProcessIdentity> Ended,
    IReadOnlyList<SidecarUnresolvedProcess> Unresolved)
{
    /// <summary>Whether every sidecar was proven to have exited.</summary>
    public bool Clean => Unresolved.Count == 0;
}

/// <summary>A named sidecar process <see cref="ExtensionHostSupervisor.EndAsync"/> could not stop.</summary>
internal sealed record SidecarUnresolvedProcess(SidecarProcessIdentity Identity, string Detail);
