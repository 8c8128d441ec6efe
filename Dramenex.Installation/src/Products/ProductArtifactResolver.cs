/*
 * Maps each manifest artifact to a source path inside an extracted package and a target path under
 * the install directory. A binary artifact tries its preferred name and then each alternate,
 * looking first at the package root and then searching recursively. Hits under publish or Release
 * folders rank higher. A directory artifact tries its relative path directly and then the first
 * directory with a matching name. An unresolved source gives a null SourcePath instead of an
 * exception, so callers decide what a missing artifact means. The home helpers build default paths
 * under the user profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dramenex.Installation.Products;

/// <summary>
/// Resolves manifest-described artifacts inside an extracted package.
/// Kept pure over an <see cref="IInstallFileSystem"/> so the contract is testable.
/// </summary>
public static class ProductArtifactResolver
{
    public static IReadOnlyList<ResolvedProductArtifact> Resolve(
        string sourceDirectory,
        string installDirectory,
        ProductInstallManifest manifest,
        IInstallFileSystem fileSystem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        // ToArray runs the lookups once, in manifest order.
        return manifest.Artifacts.Select(artifact => ResolveOne(
            sourceDirectory, installDirectory, artifact, fileSystem)).ToArray();
    }

    private static ResolvedProductArtifact ResolveOne(
        string sourceDirectory,
        string installDirectory,
        ProductArtifactManifest artifact,
        IInstallFileSystem fileSystem) => artifact.Kind switch
    {
        ProductArtifactKind.Binary => ResolveBinary(
            sourceDirectory, installDirectory, artifact, fileSystem),
        ProductArtifactKind.Directory => ResolveDirectory(
            sourceDirectory, installDirectory, artifact, fileSystem),
        _ => throw new InvalidOperationException($"Unknown artifact kind: {artifact.Kind}"),
    };

    private static ResolvedProductArtifact ResolveBinary(
        string sourceDirectory,
        string installDirectory,
        ProductArtifactManifest artifact,
        IInstallFileSystem fileSystem)
    {
        var preferred = ResolveBinaryFileName(artifact.BaseName);
        // A null alternates list is treated as empty.
        var alternates = (artifact.AlternateBaseNames ?? [])
            .Select(ResolveBinaryFileName)
            .ToArray();

        string? sourcePath = null;
        // The first candidate found also sets the target name. With BaseName "dramenex" and
        // alternate "dramenex-cli", where only dramenex-cli exists, the target is
        // installDir/dramenex-cli. If no candidate is found, SourcePath is null and the target
        // keeps the preferred name.
        foreach (var candidate in new[] { preferred }.Concat(alternates))
        {
            sourcePath = FindFile(sourceDirectory, candidate, fileSystem);
            if (sourcePath is not null)
            {
                preferred = candidate;
                break;
            }
        }

        return new(artifact, sourcePath, Path.Combine(installDirectory, preferred));
    }

    private static ResolvedProductArtifact ResolveDirectory(
        string sourceDirectory,
        string installDirectory,
        ProductArtifactManifest artifact,
        IInstallFileSystem fileSystem)
    {
        // SourceRelativePath falls back to BaseName, and the target path falls back to the source
        // relative path.
        var relative = artifact.SourceRelativePath ?? artifact.BaseName;
        var target = artifact.TargetRelativePath ?? relative;
        var directPath = Path.Combine(sourceDirectory, relative);
        if (!fileSystem.DirectoryExists(directPath))
        {
            // The fallback finds only directories that directly contain at least one file, and
            // compares only the last path segment, so a relative path like "a/b" can never match
            // here. The result is null if nothing matches.
            directPath = fileSystem.EnumerateFiles(sourceDirectory, "*", recursive: true)
                .Select(path => Path.GetDirectoryName(path))
                .FirstOrDefault(dir => string.Equals(
                    Path.GetFileName(dir), relative, StringComparison.OrdinalIgnoreCase));
        }
        return new(artifact, directPath, Path.Combine(installDirectory, target));
    }

    private static string? FindFile(
        string sourceDirectory,
        string fileName,
        IInstallFileSystem fileSystem)
    {
        var direct = Path.Combine(sourceDirectory, fileName);
        if (fileSystem.FileExists(direct)) return direct;

        // OrderByDescending is stable, so paths with equal scores keep the order in which they
        // were enumerated.
        return fileSystem.EnumerateFiles(sourceDirectory, fileName, recursive: true)
            .OrderByDescending(ScorePath)
            .FirstOrDefault();
    }

    /// <summary>
    /// "/pkg/bin/Release/net8.0/publish/dramenex" scores 150 and "/pkg/bin/Release/dramenex" scores
    /// 50.
    /// </summary>
    private static int ScorePath(string path)
    {
        var score = 0;
        if (path.Contains($"{Path.DirectorySeparatorChar}publish{Path.DirectorySeparatorChar}",
            StringComparison.OrdinalIgnoreCase)) score += 100;
        if (path.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}",
            StringComparison.OrdinalIgnoreCase)) score += 50;
        return score;
    }

    /// <summary>
    /// Only on Windows is ".exe" appended, so "dramenex" becomes "dramenex.exe". A name ending in
    /// ".EXE" is left unchanged.
    /// </summary>
    public static string ResolveBinaryFileName(string baseName) =>
        OperatingSystem.IsWindows() && !baseName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? baseName + ".exe"
            : baseName;

    /// <summary>
    /// Gives UserProfile/ParentDirectoryName/RelativeHomeDir; a rooted RelativeHomeDir replaces the
    /// earlier parts, as Path.Combine does.
    /// </summary>
    public static string ResolveDefaultHomeDirectory(ProductHomeManifest home) =>
        Path.Combine(ResolveDefaultProductParentDirectory(home.ParentDirectoryName), home.RelativeHomeDir);

    public static string ResolveDefaultProductParentDirectory(string parentDirectoryName) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            parentDirectoryName);
}

/// <summary>
/// SourcePath is null when the resolver found no match in the package.
/// </summary>
public sealed record ResolvedProductArtifact(
    ProductArtifactManifest Manifest,
    string? SourcePath,
    string TargetPath);
