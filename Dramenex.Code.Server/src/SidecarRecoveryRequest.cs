namespace Dramenex.Code.Server;

/// <summary>Body of a sidecar recovery: the caller repeats the package digest to confirm it.</summary>
internal sealed record SidecarRecoveryRequest(string? ConfirmDigest);
