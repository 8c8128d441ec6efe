/*
 * Validates and copies a native host launch request, then passes it to the Windows or Linux
 * bounded stdio backend, and reports whether the current host can launch such processes. Both
 * Start overloads go through ValidateRequest, which rejects malformed paths, out-of-range limits
 * and oversized argument or environment data, and returns normalized copies in a
 * BoundedProcessStartRequest. On Linux, readiness answers come from a shared coordinator. That
 * coordinator is built from a context fingerprint capture and a probe that launches /usr/bin/true
 * through this same Start path. Other platforms report unsupported readiness, and Start throws
 * PlatformNotSupportedException.
 */
namespace Dramenex.NativeProcessIsolation;

public static class NativeBoundedStdioProcess
{
    /// <summary>
    /// Process budget used by the overload that takes no explicit processLimit.
    /// </summary>
    public const int DefaultProcessLimit = 128;
    /// <summary>
    /// Upper bound enforced by ValidateRequest; processLimit must lie in 1..65536 inclusive.
    /// </summary>
    public const int MaximumProcessLimit = 65536;

    /// <summary>
    /// Synchronous readiness check: Windows is always reported ready and non-Linux platforms never
    /// are, while Linux reads the coordinator's current state without awaiting anything.
    /// </summary>
    public static NativeBoundedStdioHostLaunchReadiness GetHostLaunchReadiness()
    {
        if (OperatingSystem.IsWindows())
            return new NativeBoundedStdioHostLaunchReadiness(true, "windows_existing_trusted_host_behavior");
        if (!OperatingSystem.IsLinux())
            return new NativeBoundedStdioHostLaunchReadiness(false, "platform_unsupported");
        return LinuxReadiness.Current;
    }

    /// <summary>
    /// Asynchronous counterpart of GetHostLaunchReadiness; only the Linux branch does asynchronous
    /// work, by delegating to the shared coordinator's QualifyAsync with the caller's token.
    /// </summary>
    public static Task<NativeBoundedStdioHostLaunchReadiness> QualifyHostLaunchAsync(
        CancellationToken cancellationToken = default)
    {
        if (OperatingSystem.IsWindows())
            return Task.FromResult(
                new NativeBoundedStdioHostLaunchReadiness(true, "windows_existing_trusted_host_behavior"));
        if (!OperatingSystem.IsLinux())
            return Task.FromResult(new NativeBoundedStdioHostLaunchReadiness(false, "platform_unsupported"));
        return LinuxReadiness.QualifyAsync(cancellationToken);
    }

    /// <summary>
    ///     Starts one native host with pipe-based stdin/stdout and inherited stderr and
    ///     applies the platform memory limit while the process is suspended. Callers must consume stdout frame data.
    /// </summary>
    public static INativeBoundedStdioProcess Start(
        string executablePath,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        IReadOnlyDictionary<string, string> environment,
        long memoryLimitBytes,
        CancellationToken cancellationToken = default)
    {
        // Forwards with DefaultProcessLimit, so a caller of this overload gets a budget of 128
        // processes.
        return Start(
            executablePath,
            arguments,
            workingDirectory,
            environment,
            memoryLimitBytes,
            DefaultProcessLimit,
            cancellationToken);
    }

    /// <summary>
    ///     Starts a native bounded stdio process with explicit memory and process fan-out
    ///     budgets.
    /// </summary>
    public static INativeBoundedStdioProcess Start(
        string executablePath,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        IReadOnlyDictionary<string, string> environment,
        long memoryLimitBytes,
        int processLimit,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the cancellation check, so bad arguments raise ArgumentException
        // even when the token is already cancelled.
        var validated = ValidateRequest(
            executablePath,
            arguments,
            workingDirectory,
            environment,
            memoryLimitBytes,
            processLimit);
        cancellationToken.ThrowIfCancellationRequested();

        // Both backends receive the validated copies, never the caller's original list or
        // dictionary.
        if (OperatingSystem.IsWindows())
            return NativeWindowsBoundedStdioProcess.Start(
                validated.ExecutablePath,
                validated.Arguments,
                validated.WorkingDirectory,
                validated.Environment,
                memoryLimitBytes,
                processLimit,
                cancellationToken
            );

        if (OperatingSystem.IsLinux())
        {
            try
            {
                return NativeLinuxBoundedStdioProcess.Start(
                    validated.ExecutablePath,
                    validated.Arguments,
                    validated.WorkingDirectory,
                    validated.Environment,
                    memoryLimitBytes,
                    processLimit,
                    cancellationToken
                );
            }
            catch
            {
                // Every exception from the Linux backend first invalidates the shared readiness
                // coordinator and is then rethrown unchanged. This includes failures of the
                // coordinator's own /usr/bin/true probe, which calls back into Start.
                LinuxReadiness.InvalidateAfterSharedStartFailure();
                throw;
            }
        }

        throw new PlatformNotSupportedException("native_bounded_stdio_platform_unsupported");
    }

    internal static BoundedProcessStartRequest ValidateRequest(
        string executablePath,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        IReadOnlyDictionary<string, string> environment,
        long memoryLimitBytes,
        int processLimit)
    {
        // The null and whitespace checks must come first, because RequirePathText calls Contains
        // and would fail on a null path.
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentNullException.ThrowIfNull(environment);

        RequirePathText(executablePath, nameof(executablePath));
        RequirePathText(workingDirectory, nameof(workingDirectory));
        // Relative paths are rejected outright rather than resolved against the current directory.
        if (!Path.IsPathFullyQualified(executablePath))
            throw new ArgumentException("Executable path must be absolute.", nameof(executablePath));
        if (!Path.IsPathFullyQualified(workingDirectory))
            throw new ArgumentException("Working directory must be absolute.", nameof(workingDirectory));
        if (memoryLimitBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(memoryLimitBytes), "Memory limit must be positive.");
        // Example: 0 and 65537 both throw here, while 1 and 65536 pass.
        if (processLimit is < 1 or > MaximumProcessLimit)
            throw new ArgumentOutOfRangeException(
                nameof(processLimit),
                $"Process limit must be between 1 and {MaximumProcessLimit}."
            );

        // Validation runs on a snapshot, so the data that is checked is the same data that is
        // launched, even if the caller later changes the list.
        var copiedArguments = arguments.ToArray();
        if (copiedArguments.Length > 4096)
            throw new ArgumentException("Process argument count exceeds the bounded limit.", nameof(arguments));
        var argumentBytes = 0L;
        foreach (var argument in copiedArguments)
        {
            if (argument is null || argument.Contains('\0'))
                throw new ArgumentException(
                    "Process arguments cannot be null or contain NUL characters.",
                    nameof(arguments)
                );
            // checked makes an overflow throw instead of wrapping. Sizes are counted in UTF-8
            // bytes, so "é" adds 2 toward the 1,048,576-byte cap.
            argumentBytes = checked(argumentBytes + System.Text.Encoding.UTF8.GetByteCount(argument));
            if (argumentBytes > 1_048_576)
                throw new ArgumentException(
                    "Process arguments exceed the bounded byte limit.",
                    nameof(arguments)
                );
        }

        // On Windows the copy compares names case-insensitively, so "Path" and "PATH" in one input
        // count as duplicates and throw.
        var comparer = OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        var copiedEnvironment = new Dictionary<string, string>(comparer);
        var environmentBytes = 0L;
        foreach (var item in environment)
        {
            // The duplicate test uses the copy's comparer, not the source dictionary's, so
            // collisions are judged by the platform rule.
            if (string.IsNullOrEmpty(item.Key)
                || item.Key.Contains('=')
                || item.Key.Contains('\0')
                || item.Value is null
                || item.Value.Contains('\0')
                || copiedEnvironment.ContainsKey(item.Key))
            {
                throw new ArgumentException(
                    "Process environment contains an invalid or duplicate name/value.",
                    nameof(environment));
            }

            // Each entry costs key bytes plus value bytes plus one; for example, PATH=/usr/bin
            // adds 4 + 8 + 1 = 13 bytes.
            environmentBytes = checked(
                environmentBytes
                + System.Text.Encoding.UTF8.GetByteCount(item.Key)
                + System.Text.Encoding.UTF8.GetByteCount(item.Value)
                + 1);
            if (environmentBytes > 1_048_576)
                throw new ArgumentException(
                    "Process environment exceeds the bounded byte limit.",
                    nameof(environment)
                );
            copiedEnvironment.Add(item.Key, item.Value);
        }

        // GetFullPath normalizes the already absolute paths; for example, /opt/x/../bin/h becomes
        // /opt/bin/h.
        return new BoundedProcessStartRequest(
            Path.GetFullPath(executablePath),
            copiedArguments,
            Path.GetFullPath(workingDirectory),
            copiedEnvironment);
    }

    /// <summary>
    /// Rejects NUL, carriage return and line feed in a path; other control characters pass this
    /// check.
    /// </summary>
    private static void RequirePathText(string path, string parameterName)
    {
        if (path.Contains('\0') || path.Contains('\r') || path.Contains('\n'))
            throw new ArgumentException("Process paths cannot contain control characters.", parameterName);
    }

    /// <summary>
    /// Built once per process. The probe starts /usr/bin/true with no arguments in "/" with an
    /// empty environment, a 256 MiB limit (268,435,456 bytes) and a budget of 16 processes, and
    /// wraps the result in a completed task.
    /// </summary>
    private static readonly NativeBoundedStdioHostReadinessCoordinator LinuxReadiness = new(
        NativeLinuxBoundedStdioProcess.CaptureLaunchReadinessContextFingerprint,
        cancellationToken => Task.FromResult(
            Start(
                "/usr/bin/true",
                Array.Empty<string>(),
                "/",
                new Dictionary<string, string>(StringComparer.Ordinal),
                256L * 1024 * 1024,
                16,
                cancellationToken)));
}

/// <summary>
///     One-launch bounded request shared by native Windows and Linux backends after shape validation.
/// </summary>
internal sealed record BoundedProcessStartRequest(
    string ExecutablePath,
    string[] Arguments,
    string WorkingDirectory,
    Dictionary<string, string> Environment
);
