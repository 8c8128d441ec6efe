/*
 * Describes a native Windows LPAC process launch in two immutable records. The spec carries the
 * concrete executable, directories, argument list and environment. The authorization pins the same
 * paths against expected digests of the source manifest, grant manifest, arguments and
 * environment. It also holds an allowed environment-name set and memory, process and CPU limits.
 */
using Dramenex.Contracts.Execution;
using System.Security.Cryptography;

namespace Dramenex.NativeProcessIsolation;

/// <summary>
/// Exact launch envelope bound to one freshly revalidated source and filesystem-grant authority.
/// </summary>
internal sealed record NativeWindowsLpacProcessSpec
{
    public required string OperationIdentity { get; init; }
    public required string ExecutablePath { get; init; }
    public required string WorkingDirectory { get; init; }
    public required string SourceWorkspaceDirectory { get; init; }
    public required string OwnedOperationDirectory { get; init; }
    public required string OwnedOutputDirectory { get; init; }
    public required string PrivateHomeDirectory { get; init; }
    public required string PrivateTempDirectory { get; init; }
    /// <summary>
    /// These lists and the environment dictionary are held by reference as supplied. Generated
    /// record equality compares them by reference, not element by element.
    /// </summary>
    public required IReadOnlyList<string> ToolchainDirectories { get; init; }
    public required IReadOnlyList<string> Arguments { get; init; }
    public required IReadOnlyDictionary<string, string> Environment { get; init; }
}

/// <summary>
/// Binds a process launch to one parsed physical source manifest and one filesystem-grant manifest.
/// </summary>
internal sealed record NativeWindowsLpacLaunchAuthorization
{
    internal NativeWindowsLpacLaunchAuthorization(
        string operationIdentity,
        ExecutionNativeIsolationBinding isolationBinding,
        string expectedSourceManifestDigest,
        string expectedGrantManifestDigest,
        string executablePath,
        string workingDirectory,
        IReadOnlyList<string> toolchainDirectories,
        string argumentDigest,
        string sourceWorkspaceDirectory,
        string ownedOperationDirectory,
        string ownedOutputDirectory,
        string privateHomeDirectory,
        string privateTempDirectory,
        string expectedEnvironmentDigest,
        IReadOnlySet<string> allowedEnvironmentNames,
        long memoryLimitBytes,
        int processLimit,
        int cpuLimitMillicores)
    {
        // Only the toolchain list and the allowed-name set are null-checked; string, binding and
        // digest arguments are stored as passed.
        OperationIdentity = operationIdentity;
        IsolationBinding = isolationBinding;
        ExpectedSourceManifestDigest = expectedSourceManifestDigest;
        ExpectedGrantManifestDigest = expectedGrantManifestDigest;
        ExecutablePath = executablePath;
        WorkingDirectory = workingDirectory;
        // Copying to a new array snapshots the caller's list, so later edits to it cannot widen
        // the authorized toolchain set. A null list throws ArgumentNullException and construction
        // fails.
        string[] authorizedToolchainDirectories =
            toolchainDirectories?.ToArray()
            ?? throw new ArgumentNullException(nameof(toolchainDirectories));

        // The read-only wrapper keeps consumers from casting back to the array and mutating it.
        ToolchainDirectories = Array.AsReadOnly(authorizedToolchainDirectories);
        ArgumentDigest = argumentDigest;
        SourceWorkspaceDirectory = sourceWorkspaceDirectory;
        OwnedOperationDirectory = ownedOperationDirectory;
        OwnedOutputDirectory = ownedOutputDirectory;
        PrivateHomeDirectory = privateHomeDirectory;
        PrivateTempDirectory = privateTempDirectory;
        ExpectedEnvironmentDigest = expectedEnvironmentDigest;
        // The copy uses OrdinalIgnoreCase, so "Path" and "PATH" count as the same allowed name and
        // entries differing only by case collapse into one. A null set throws
        // ArgumentNullException.
        AllowedEnvironmentNames = new HashSet<string>(
            allowedEnvironmentNames
                ?? throw new ArgumentNullException(nameof(allowedEnvironmentNames)),
            StringComparer.OrdinalIgnoreCase);
        // Limits are stored as given, with no range check here.
        MemoryLimitBytes = memoryLimitBytes;
        ProcessLimit = processLimit;
        CpuLimitMillicores = cpuLimitMillicores;
    }

    public string OperationIdentity { get; }
    public ExecutionNativeIsolationBinding IsolationBinding { get; }
    public string ExpectedSourceManifestDigest { get; }
    public string ExpectedGrantManifestDigest { get; }
    public string ExecutablePath { get; }
    public string WorkingDirectory { get; }
    /// <summary>
    /// Record equality compares this list and AllowedEnvironmentNames by reference. Each instance
    /// builds its own copies, so two authorizations from equal inputs are not equal.
    /// </summary>
    public IReadOnlyList<string> ToolchainDirectories { get; }
    /// <summary>
    /// Only a digest of the arguments is kept; the argument list itself lives on the spec.
    /// </summary>
    public string ArgumentDigest { get; }
    public string SourceWorkspaceDirectory { get; }
    public string OwnedOperationDirectory { get; }
    public string OwnedOutputDirectory { get; }
    public string PrivateHomeDirectory { get; }
    public string PrivateTempDirectory { get; }
    public string ExpectedEnvironmentDigest { get; }
    public IReadOnlySet<string> AllowedEnvironmentNames { get; }
    public long MemoryLimitBytes { get; }
    public int ProcessLimit { get; }
    public int CpuLimitMillicores { get; }
}
