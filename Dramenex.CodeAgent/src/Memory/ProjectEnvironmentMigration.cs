/*
 * Moves legacy key-value variables from a project's .dramenex/variables.json into the workspace
 * environment store, then has the secrets vault migrate plaintext secrets, sync its meta file and
 * report its secret names. Values already in the store win over legacy ones. The legacy file is
 * deleted once merged, and failures inside the migration return false instead of throwing.
 */
using System.Text.Json;

namespace Dramenex.CodeAgent.Memory;

public static class ProjectEnvironmentMigration
{
    public static bool TryMigrateVariables(string workingDirectory, WorkspaceEnvironmentStore env)
    {
        ArgumentNullException.ThrowIfNull(env);
        try
        {
            // A null or empty root means there is no project to migrate from.
            var root = ProjectSecretsVault.ExpandWorkingDirectory(workingDirectory);
            if (string.IsNullOrEmpty(root))
                return false;

            var varPath = Path.Combine(root, ".dramenex", "variables.json");
            if (!File.Exists(varPath))
                return false;

            var json = File.ReadAllText(varPath);
            Dictionary<string, string?> legacy;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    return false;

                // Keys compare case-insensitively, so legacy "Path" then "PATH" leave one entry
                // keyed "Path" holding PATH's value.
                legacy = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (string.IsNullOrEmpty(prop.Name))
                        continue;
                    // Non-string values keep their JSON text, so 42 becomes "42".
                    var val = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString()
                        : prop.Value.ToString();
                    if (val != null)
                        legacy[prop.Name] = val;
                }
            }
            catch
            {
                // Malformed or non-object JSON leaves the file in place, so a later call sees it
                // again.
                return false;
            }

            var current = env.LoadValues(out _);
            var merged = new Dictionary<string, string?>(current, StringComparer.OrdinalIgnoreCase);
            var anyNew = false;
            foreach (var (k, v) in legacy)
            {
                // Only keys missing from the store are added: a stored API_URL keeps its value
                // over a legacy api_url.
                if (!merged.ContainsKey(k))
                {
                    merged[k] = v;
                    anyNew = true;
                }
            }

            // The store is rewritten only when something was actually added.
            if (anyNew)
                env.SaveValues(merged);

            try
            {
                File.Delete(varPath);
            }
            catch
            {
                // Ignore delete failures (locked/read-only); still consider migrated.
            }

            // True even when nothing was new or the delete failed.
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static IReadOnlyList<string> EnsureMigrated(string workingDirectory, WorkspaceEnvironmentStore? env, ProjectSecretsVault? vault)
    {
        if (env != null)
            TryMigrateVariables(workingDirectory, env);

        if (vault == null)
            return Array.Empty<string>();

        // With no store, both vault calls get a null environment directory.
        vault.TryMigratePlaintextSecretsJson(workingDirectory, env?.EnvironmentDir);
        vault.SyncMetaFile(env?.EnvironmentDir);
        return vault.ListNames();
    }
}
