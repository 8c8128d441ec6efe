/*
 * Finds the dramenex-server checkout for a module manifest and builds a tsx command that runs its
 * runServerModule.ts script on that manifest. TryResolve asks ResolveDramenexServerRepo for the
 * checkout, which tries three sources in order: the DRAMENEX_SERVER_REPO variable, a folder beside
 * the catalog root, and then an upward probe from the manifest. A folder counts as a checkout only
 * when it contains the script. The result comes back as a Resolution record.
 */
namespace Dramenex.ServiceCatalog;

using System;
using System.Collections.Generic;
using System.IO;

internal static class ModuleServerModuleCommandResolver
{
    public const string CommandToken = "dramenex-server-module";

    private const string RunServerModuleRelativePath =
        "sources/moduleHost/runServerModule.ts";

    /// <summary>
    /// Leading and trailing spaces and letter case are ignored, and a null command gives false.
    /// </summary>
    public static bool IsDramenexServerModuleCommand(string command) =>
        string.Equals(command?.Trim(), CommandToken, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when no checkout is found or its script is missing, and throws on a blank
    /// manifestPath. moduleArgs is enumerated directly, so it must not be null.
    /// </summary>
    public static Resolution? TryResolve(string manifestPath, IReadOnlyList<string> moduleArgs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);
        var repo = ResolveDramenexServerRepo(manifestPath);
        if (repo is null)
        {
            return null;
        }

        var scriptPath = Path.GetFullPath(Path.Combine(repo, RunServerModuleRelativePath));
        if (!File.Exists(scriptPath))
        {
            return null;
        }

        var manifestFull = Path.GetFullPath(manifestPath);
        // For module args [" --port 1 ", ""], the list becomes [script, "--manifest", full
        // manifest path, "--port 1"]. Blank entries are dropped, and each other entry is trimmed
        // and kept as a single argument.
        var args = new List<string>
        {
            scriptPath,
            "--manifest",
            manifestFull,
        };

        foreach (var arg in moduleArgs)
        {
            if (!string.IsNullOrWhiteSpace(arg))
            {
                args.Add(arg.Trim());
            }
        }

        return new Resolution(
            Command: "tsx",
            Args: args,
            WorkingDirectory: repo,
            RunServerModuleScriptPath: scriptPath,
            DramenexServerRepo: repo);
    }

    public static string? ResolveDramenexServerRepo(string manifestPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);

        // A variable that points at a folder failing IsValidRepo is ignored without error, and the
        // search goes on to the next source.
        var fromEnv = Environment.GetEnvironmentVariable("DRAMENEX_SERVER_REPO")?.Trim();
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            var explicitRepo = Path.GetFullPath(fromEnv);
            if (IsValidRepo(explicitRepo))
            {
                return explicitRepo;
            }
        }

        var catalogRoot = TryFindCatalogRoot(manifestPath);
        if (catalogRoot is not null)
        {
            // The catalog root and the "dramenex" checkout are expected to share a parent folder.
            string[] sibling = [catalogRoot, "..", "dramenex", "packages", "dramenex-server"];
            var catalogSibling = Path.GetFullPath(Path.Combine(sibling));
            if (IsValidRepo(catalogSibling))
            {
                return catalogSibling;
            }
        }

        var probe = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
        // Checks the manifest's own folder and at most seven parents, eight levels in all, trying
        // "packages/dramenex-server" before "dramenex-server" at each level.
        for (var i = 0; i < 8 && probe is not null; i++)
        {
            string[] candidates =
            [
                Path.Combine(probe, "packages", "dramenex-server"),
                Path.Combine(probe, "dramenex-server"),
            ];

            foreach (var candidate in candidates)
            {
                if (IsValidRepo(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }

            probe = Directory.GetParent(probe)?.FullName;
        }

        return null;
    }

    /// <summary>
    /// The match is case-sensitive, so any other value, including null, maps to "server".
    /// </summary>
    public static string ResolveAspireMaterializationHint(string cell) => cell switch
    {
        "target" => "target-worker",
        "client" => "local-client",
        _ => "server",
    };

    private static bool IsValidRepo(string path) =>
        Directory.Exists(path) &&
        File.Exists(Path.Combine(path, RunServerModuleRelativePath));

    /// <summary>
    /// Climbs to the file-system root with no depth limit and returns the nearest folder that has
    /// the module schema file.
    /// </summary>
    private static string? TryFindCatalogRoot(string manifestPath)
    {
        var probe = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
        while (probe is not null)
        {
            if (File.Exists(Path.Combine(probe, "schema", "dramenex.module.schema.json")))
            {
                return probe;
            }

            probe = Directory.GetParent(probe)?.FullName;
        }

        return null;
    }

    /// <summary>
    /// TryResolve fills WorkingDirectory and DramenexServerRepo with the same checkout path.
    /// </summary>
    public sealed record Resolution(
        string Command,
        IReadOnlyList<string> Args,
        string WorkingDirectory,
        string RunServerModuleScriptPath,
        string DramenexServerRepo);
}
