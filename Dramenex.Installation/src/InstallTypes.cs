using System.Diagnostics;

namespace Dramenex.Installation;

/// <summary>One planned install step; Path is its source, TargetPath what it writes or checks.</summary>
public sealed record InstallStep(
    string Id,
    InstallStepKind Kind,
    string Title,
    string Description,
    string? Path = null,
    string? TargetPath = null,
    bool IsRequired = false,
    bool IsReviewRequired = false,
    string? RollbackOnFailureHint = null,
    InstallStepStatus Status = InstallStepStatus.Pending)
{
    /// <summary>The CLI's name for IsRequired.</summary>
    public bool Required => IsRequired;

    /// <summary>Steps that need review before they run are the ones that remove files.</summary>
    public bool Destructive => IsReviewRequired;
}

/// <summary>A binary the installer expects in the source folder.</summary>
public sealed record ExpectedInstallArtifact(string Id, string DisplayName, string BinaryName, bool Required);

/// <summary>An expected binary and where it was found; SourcePath is null when it was not.</summary>
public sealed record DiscoveredInstallArtifact(
    string Id,
    string DisplayName,
    string BinaryName,
    bool Required,
    string? SourcePath);

/// <summary>Finds the Dramenex binaries in a source folder: at its top level first, then anywhere below it.</summary>
public sealed class DramenexArtifactDiscovery
{
    private readonly IInstallFileSystem _fileSystem;

    public DramenexArtifactDiscovery(IInstallFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public static IReadOnlyList<ExpectedInstallArtifact> Expected() =>
    [
        new("dramenex", "Dramenex", ExeName("dramenex"), true),
        new("platform-service", "Dramenex platform service", ExeName("dramenex-platform-service"), false),
    ];

    /// <summary>Empty when the folder is blank, missing, or holds none of the expected binaries.</summary>
    public IReadOnlyList<DiscoveredInstallArtifact> Discover(string? sourceDirectory)
    {
        if (string.IsNullOrWhiteSpace(sourceDirectory) || !_fileSystem.DirectoryExists(sourceDirectory))
            return [];

        var found = Expected()
            .Select(expected => new DiscoveredInstallArtifact(
                expected.Id,
                expected.DisplayName,
                expected.BinaryName,
                expected.Required,
                Locate(sourceDirectory, expected.BinaryName)))
            .ToArray();
        return found.Any(artifact => artifact.SourcePath is not null) ? found : [];
    }

    private static string ExeName(string baseName) => OperatingSystem.IsWindows() ? baseName + ".exe" : baseName;

    private string? Locate(string sourceDirectory, string binaryName)
    {
        var direct = System.IO.Path.Combine(sourceDirectory, binaryName);
        if (_fileSystem.FileExists(direct))
            return direct;
        return _fileSystem.EnumerateFiles(sourceDirectory, binaryName, recursive: true)
            .OrderBy(path => path.Length)
            .FirstOrDefault();
    }
}

/// <summary>The real disk behind <see cref="IInstallFileSystem"/>.</summary>
public sealed class PhysicalInstallFileSystem : IInstallFileSystem
{
    public bool DirectoryExists(string path) => Directory.Exists(path);

    public bool FileExists(string path) => File.Exists(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void CopyFile(string sourcePath, string targetPath, bool overwrite)
    {
        var directory = System.IO.Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.Copy(sourcePath, targetPath, overwrite);
    }

    public void CopyDirectory(string sourceDirectory, string targetDirectory, bool overwrite)
    {
        Directory.CreateDirectory(targetDirectory);
        foreach (var file in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            CopyFile(file, System.IO.Path.Combine(targetDirectory, System.IO.Path.GetRelativePath(sourceDirectory, file)), overwrite);
    }

    public void WriteAllText(string path, string content)
    {
        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllText(path, content);
    }

    public IEnumerable<string> EnumerateFiles(string path, string searchPattern, bool recursive) =>
        Directory.Exists(path)
            ? Directory.EnumerateFiles(path, searchPattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            : [];

    public void DeleteDirectory(string path, bool recursive)
    {
        if (Directory.Exists(path))
            Directory.Delete(path, recursive);
    }

    public void MoveDirectory(string sourcePath, string targetPath) => Directory.Move(sourcePath, targetPath);
}

/// <summary>A process the installer starts after install: executable, arguments, folder and environment.</summary>
public sealed record InstallProcessLaunch(
    string ExecutablePath,
    IReadOnlyList<string>? Arguments = null,
    string? WorkingDirectory = null,
    IReadOnlyDictionary<string, string>? Environment = null);
