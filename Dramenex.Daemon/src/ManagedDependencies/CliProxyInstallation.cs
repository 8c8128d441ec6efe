namespace Dramenex.Daemon.ManagedDependencies;

/// <summary>
/// A verified CLIProxy executable: its version, path, where it came from (for example
/// "android-apk"), the digest of the package it came in, its file name and its own digest.
/// </summary>
public sealed record CliProxyInstallation(
    string Version,
    string ExecutablePath,
    string Source,
    string PackageSha256,
    string ExecutableName,
    string ExecutableSha256);
