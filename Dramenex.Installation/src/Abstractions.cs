/*
 * Declares two interfaces: one for the disk operations an install needs (existence checks,
 * creating, copying, writing, enumerating, deleting and moving), and one for starting a process,
 * either from an executable path with optional environment variables or from an
 * InstallProcessLaunch request.
 */
namespace Dramenex.Installation;

public interface IInstallFileSystem
{
    bool DirectoryExists(string path);

    bool FileExists(string path);

    void CreateDirectory(string path);

    void CopyFile(string sourcePath, string targetPath, bool overwrite);

    void CopyDirectory(string sourceDirectory, string targetDirectory, bool overwrite);

    void WriteAllText(string path, string content);

    IEnumerable<string> EnumerateFiles(string path, string searchPattern, bool recursive);

    void DeleteDirectory(string path, bool recursive);

    void MoveDirectory(string sourcePath, string targetPath);
}

public interface IInstallProcessLauncher
{
    void Launch(
        string executablePath,
        IReadOnlyDictionary<string, string>? environment = null);

    void Launch(InstallProcessLaunch request);
}
