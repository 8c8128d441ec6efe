namespace Dramenex.Code.Server;

/// <summary>
/// One account's machine membership on the bundled host, as membership.json in the account's
/// hashed home records it (BundledLocalMachineCredentialRegistry).
/// </summary>
public sealed record BundledMachineMembership(
    string AccountId,
    string MachineId,
    string HomeDirectory,
    string? ReplacesMachineId,
    string? HostInstanceId);
