/*
 * Prepares the environment for a module's process and reads the module's on-disk settings.
 * ModuleRuntimeEnvironmentInjector fills ProcessStartInfo.Environment with config values, home and
 * data directories, a per-module key derived from a master secret, requested scoped secrets and
 * the port. It also loads module-config.json and the manifest and builds a health URL from them.
 * ModuleRuntimeEnvironmentPolicy.Apply cuts the environment down to an allowlist of inherited
 * names, so any variable injected before it runs is removed. Injected variables survive only when
 * Apply comes first. Missing or unreadable files leave the matching variables unset instead of
 * stopping the start.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.ControlPlane;
using Dramenex.NativeProcessIsolation;

namespace Dramenex.ServiceCatalog;

internal static class ModuleRuntimeEnvironmentInjector
{
    /// <summary>
    /// Writes into startInfo.Environment and overwrites same-named entries. The home and data
    /// directories and both kinds of secret are added only when a home directory resolves from
    /// installDirectory. Config values and the port depend only on config being non-null.
    /// </summary>
    internal static async Task ApplyAsync(
        ProcessStartInfo startInfo,
        string installDirectory,
        ModuleStartPlan plan,
        IReadOnlyList<string> requires,
        ModuleConfigState? config,
        CancellationToken ct)
    {
        // Inject Config
        if (config is not null)
        {
            foreach (var kv in config.Values)
            {
                if (!string.IsNullOrWhiteSpace(kv.Key))
                {
                    // Null values become empty strings, and blank keys are skipped. Two keys that
                    // normalize to the same name, such as "api.key" and "api-key", end up as one
                    // variable holding whichever came last.
                    startInfo.Environment[ConfigEnvVarName(kv.Key)] = kv.Value ?? "";
                }
            }
        }

        var dramenexHome = ResolveDramenexHome(installDirectory);
        if (!string.IsNullOrWhiteSpace(dramenexHome))
        {
            startInfo.Environment["DRAMENEX_HOME_DIR"] = dramenexHome;
            // Only the path is set here. The directory is not created.
            startInfo.Environment["TEAMS_MODULE_DATA"] = Path.Combine(dramenexHome, "module-data", plan.ModuleId);

            // Inject Per-Module Derived Secret (DRAMENEX_MODULE_SECRET)
            await TryInjectMasterSecretAsync(startInfo, dramenexHome, plan.ModuleId, ct).ConfigureAwait(false);

            // Inject Scoped Secrets (DRAMENEX_MODULE_SECRET_<SCOPE>)
            await TryInjectScopedSecretsAsync(startInfo, dramenexHome, requires, ct).ConfigureAwait(false);
        }

        // Inject Port
        if (config?.Values.TryGetValue("port", out var port) == true &&
            int.TryParse(port, out var replacedPort) && replacedPort > 0)
        {
            // Only a positive integer gets here. "0", "-1" or "abc" leave PORT unset, though the
            // raw value still reaches the module as DRAMENEX_MODULE_CONFIG_PORT.
            startInfo.Environment["PORT"] = replacedPort.ToString();
            startInfo.Environment["TEAMS_MODULE_PORT"] = replacedPort.ToString();
        }
    }

    /// <summary>
    /// Resolves the Dramenex home directory from a module install directory.
    /// </summary>
    internal static string? ResolveDramenexHome(string installDirectory)
    {
        // Trailing separators are trimmed first so that GetParent steps up from the directory
        // itself and not from an empty last segment.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
        // Trace: for /h/modules/foo the parent /h/modules is named modules, so /h is returned.
        // /h/modules itself also gives /h, and /h/other/foo falls through to /h/other. A root
        // directory has no parent and yields null.
        var moduleParent = Directory.GetParent(full)?.FullName;
        if (moduleParent is null)
        {
            return null;
        }

        // The install directory is the modules root itself.
        if (string.Equals(
                Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar)),
                "modules",
                StringComparison.OrdinalIgnoreCase))
        {
            return moduleParent;
        }

        // modules/<moduleId>
        var modules = Directory.GetParent(moduleParent)?.FullName;
        var parentName = Path.GetFileName(moduleParent.TrimEnd(Path.DirectorySeparatorChar));
        if (modules is not null &&
            string.Equals(parentName, "modules", StringComparison.OrdinalIgnoreCase))
        {
            return modules;
        }

        // Fallback for unexpected layouts (for example tests): assume one module-version level.
        return moduleParent;
    }

    private static async Task TryInjectMasterSecretAsync(
        ProcessStartInfo startInfo,
        string dramenexHome,
        string moduleId,
        CancellationToken ct)
    {
        var secretPath = Path.Combine(dramenexHome, "module-secret.key");
        if (File.Exists(secretPath))
        {
            // An IOException leaves DRAMENEX_MODULE_SECRET unset, and the start continues.
            try
            {
                var masterText = await File.ReadAllTextAsync(secretPath, ct).ConfigureAwait(false);
                // The text is trimmed before use, so a trailing newline in the key file does not
                // change the derived value.
                InjectDerivedModuleSecret(startInfo, Encoding.UTF8.GetBytes(masterText.Trim()), moduleId);
            }
            catch (IOException)
            {
            }
        }
    }

    private static void InjectDerivedModuleSecret(
        ProcessStartInfo startInfo,
        byte[] master,
        string moduleId)
    {
        // HKDF-SHA256 uses the fixed label bytes as salt and the module id as info. Each module id
        // therefore gets a different 32-byte value, 44 characters in base64, and the master itself
        // is never placed in the process environment.
        var derived = HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            master,
            32,
            Encoding.UTF8.GetBytes("dramenex.module.secret.v1"),
            Encoding.UTF8.GetBytes(moduleId ?? ""));
        startInfo.Environment["DRAMENEX_MODULE_SECRET"] = Convert.ToBase64String(derived);
    }

    /// <summary>
    /// Only entries shaped "secrets.&lt;scope&gt;" count, with the prefix matched
    /// case-insensitively. For example, "secrets.db" reads "secrets/db.secret" into
    /// DRAMENEX_MODULE_SECRET_DB. Missing files are skipped.
    /// </summary>
    private static async Task TryInjectScopedSecretsAsync(
        ProcessStartInfo startInfo,
        string dramenexHome,
        IReadOnlyList<string> requires,
        CancellationToken ct)
    {
        // The path is normalized once so that the containment check below compares two full paths.
        var secretsDir = Path.GetFullPath(Path.Combine(dramenexHome, "secrets"));
        foreach (var req in requires)
        {
            if (req.StartsWith("secrets.", StringComparison.OrdinalIgnoreCase))
            {
                // A scope that is empty or blank after trimming, as in "secrets." alone, is
                // skipped.
                var scope = req.Substring("secrets.".Length).Trim();
                if (!string.IsNullOrWhiteSpace(scope))
                {
                    var secretPath = Path.GetFullPath(Path.Combine(secretsDir, scope + ".secret"));
                    // Scopes that resolve outside secretsDir, such as "../x", are dropped, as is
                    // secretsDir itself. A nested scope like "sub/x" still reads
                    // secrets/sub/x.secret into DRAMENEX_MODULE_SECRET_SUB_X.
                    if (IsWithinDirectory(secretsDir, secretPath) && File.Exists(secretPath))
                    {
                        try
                        {
                            var text = await File.ReadAllTextAsync(secretPath, ct).ConfigureAwait(false);
                            // Surrounding whitespace is trimmed from the secret text. An
                            // IOException leaves this variable unset.
                            startInfo.Environment[SecretEnvVarName(scope)] = text.Trim();
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }
        }
    }

    private static bool IsWithinDirectory(string root, string path)
    {
        // A path outside root gives a relative path that starts with "..", or an absolute path
        // when it is on another Windows drive, and both are rejected. A result of "." means the
        // root itself, which is also rejected.
        var relative = Path.GetRelativePath(root, path);
        return !Path.IsPathRooted(relative) &&
            relative != "." &&
            relative != ".." &&
            !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
            !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>Reads persisted module configuration from the installation directory.</summary>
    internal static async Task<ModuleConfigState?> TryReadConfigAsync(
        string installDirectory,
        CancellationToken ct)
    {
        var path = Path.Combine(installDirectory, "module-config.json");
        if (!File.Exists(path))
        {
            return null;
        }

        // A missing file, an I/O failure or malformed JSON all yield null. A file holding the JSON
        // literal null also yields null.
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<ModuleConfigState>(
                stream,
                ControlPlaneJson.Options,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads the installed module's manifest from the extracted payload.</summary>
    internal static async Task<ModuleManifest?> TryReadManifestAsync(
        string manifestPath,
        CancellationToken ct)
    {
        // A blank path, a missing file, an I/O failure or malformed JSON all yield null, so
        // callers must handle a module without a readable manifest.
        if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(manifestPath);
            return await JsonSerializer.DeserializeAsync<ModuleManifest>(
                stream,
                ControlPlaneJson.Options,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The key is upper-cased and every non-letter, non-digit becomes '_', so " api.key " gives
    /// "DRAMENEX_MODULE_CONFIG_API_KEY". Letters outside ASCII are kept.
    /// </summary>
    internal static string ConfigEnvVarName(string key)
    {
        var normalized = new string(key.Trim().ToUpperInvariant()
            .Select(ch => char.IsLetterOrDigit(ch) ? ch : '_')
            .ToArray());
        return "DRAMENEX_MODULE_CONFIG_" + normalized;
    }

    /// <summary>
    /// This follows the same rule as config names, so "db-main" gives
    /// "DRAMENEX_MODULE_SECRET_DB_MAIN".
    /// </summary>
    internal static string SecretEnvVarName(string scope)
    {
        var normalized = new string(scope.Trim().ToUpperInvariant()
            .Select(ch => char.IsLetterOrDigit(ch) ? ch : '_')
            .ToArray());
        return "DRAMENEX_MODULE_SECRET_" + normalized;
    }

    internal static string BuildHealthUrl(
        ModuleManifest? manifest,
        ModuleConfigState? config,
        string? healthPathOverride)
    {
        // The order of choice is a non-blank override, then the manifest's health path, then
        // "/health". A leading slash is added if absent.
        var path = !string.IsNullOrWhiteSpace(healthPathOverride)
            ? healthPathOverride!
            : manifest?.Health.Path ?? "/health";
        if (!path.StartsWith('/'))
        {
            path = "/" + path;
        }

        var port = 6120;
        if (config?.Values.TryGetValue("port", out var p) == true &&
            int.TryParse(p, out var replacedPort) && replacedPort > 0)
        {
            port = replacedPort;
        }

        return $"http://127.0.0.1:{port}{path}";
    }
}

public static class ModuleRuntimeEnvironmentPolicy
{
    /// <summary>
    /// Names are compared ignoring case, so a variable spelled "Path", as on Windows, is kept as
    /// PATH.
    /// </summary>
    private static readonly HashSet<string> InheritedAllowlist = new(StringComparer.OrdinalIgnoreCase)
    {
        "PATH",
        "PATHEXT",
        "LANG",
        "LC_ALL",
        "TZ",
        "SYSTEMROOT",
        "WINDIR",
        "SYSTEMDRIVE",
        "COMSPEC",
        "TEMP",
        "TMP",
        "NUMBER_OF_PROCESSORS",
        "PROCESSOR_ARCHITECTURE",
        "PROCESSOR_IDENTIFIER",
        "HOMEDRIVE",
        "HOMEPATH",
        "USERPROFILE",
        "APPDATA",
        "LOCALAPPDATA",
        "PROGRAMDATA",
        "PROGRAMFILES",
        "PROGRAMFILES(X86)",
        "COMMONPROGRAMFILES",
        "PUBLIC",
        "HOME",
        "TMPDIR",
        "SHELL",
        "USER",
        "LOGNAME"
    };

    public static void Apply(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        // Surviving entries are copied aside before clearing, because the environment cannot be
        // changed while it is being enumerated. The side dictionary ignores case, so names that
        // differ only in case collapse to the last one seen.
        var replacedEnvironment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in startInfo.Environment)
        {
            if (InheritedAllowlist.Contains(pair.Key))
            {
                replacedEnvironment[pair.Key] = pair.Value;
            }
        }

        startInfo.Environment.Clear();
        foreach (var pair in replacedEnvironment)
        {
            // Null values are written back as empty strings.
            startInfo.Environment[pair.Key] = pair.Value ?? string.Empty;
        }
    }
}
