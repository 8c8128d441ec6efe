namespace Dramenex.ServiceCatalog;

/// <summary>What a contained native-service process starts as, and the job limits it runs under.</summary>
public sealed class NativeWindowsContainedProcessStartInfo
{
    public NativeWindowsContainedProcessStartInfo(
        string executablePath,
        string fileName,
        IReadOnlyList<string> arguments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ExecutablePath = executablePath;
        FileName = fileName;
        Arguments = arguments ?? [];
    }

    public string ExecutablePath { get; }
    /// <summary>The verified executable; it must be the same file as ExecutablePath.</summary>
    public string FileName { get; }
    public IReadOnlyList<string> Arguments { get; }
    public string? WorkingDirectory { get; init; }
    public int MaximumProcesses { get; init; } = 1;
    public long MaximumMemoryBytes { get; init; }
    public int CpuHardCapPercent { get; init; } = 100;
    public string? EvidenceNonce { get; init; }
    public Dictionary<string, string> EnvironmentVariables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> WriteableDirectories { get; } = [];
}
