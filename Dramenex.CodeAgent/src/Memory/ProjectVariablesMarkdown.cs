/*
 * Renders project and session variables as a markdown bullet list, printing plain values from the
 * environment stores and only the names of vault secrets. It runs the project environment
 * migration first, then reads project variables and secrets, then session ones. Session lines go
 * under their own heading after the project lines. An empty result or any exception gives null.
 */
using System;
using System.Collections.Generic;

namespace Dramenex.CodeAgent.Memory;

/// <summary>Shared project/session variable list for prompts and bash (secrets redacted).</summary>
public static class ProjectVariablesMarkdown
{
    public static string Build(
        string workingDirectory,
        WorkspaceEnvironmentStore env,
        string dramenexHomeDir,
        string workspaceId,
        string sessionId = null)
    {
        if (string.IsNullOrEmpty(workingDirectory))
            return null;

        var wd = ProjectSecretsVault.ExpandWorkingDirectory(workingDirectory);
        if (string.IsNullOrEmpty(wd))
            return null;

        var projectLines = new List<string>();
        var sessionLines = new List<string>();
        try
        {
            // When no store is passed in, the project store under .dramenex/memory/environment in
            // the working directory is used.
            env ??= new WorkspaceEnvironmentStore(System.IO.Path.Combine(wd, ".dramenex", "memory", "environment"));
            var vault = ProjectSecretsVault.TryCreate(dramenexHomeDir, workspaceId, wd);
            // Runs before any reading, so the lists below reflect the state after migration.
            ProjectEnvironmentMigration.EnsureMigrated(wd, env, vault);

            foreach (var (name, value) in env.LoadValues(out _))
            {
                if (!string.IsNullOrEmpty(name))
                    projectLines.Add($"- `{name}` = {value}");
            }

            // The vault is null when no scope can be formed; only names are listed and values are
            // never decrypted here.
            foreach (var name in vault?.ListNames() ?? Array.Empty<string>())
            {
                if (!string.IsNullOrEmpty(name))
                    projectLines.Add($"- `{name}` = _(secret — use code_resolve_secret / shell env; value never in prompt)_");
            }

            var sessionEnv = SessionEnvironment.TryCreateStore(dramenexHomeDir, sessionId);
            var sessionVault = SessionEnvironment.TryCreateVault(dramenexHomeDir, sessionId);
            if (sessionEnv != null)
            {
                foreach (var (name, value) in sessionEnv.LoadValues(out _))
                {
                    if (!string.IsNullOrEmpty(name))
                        sessionLines.Add($"- `{name}` = {value}");
                }
            }

            foreach (var name in sessionVault?.ListNames() ?? Array.Empty<string>())
            {
                if (!string.IsNullOrEmpty(name))
                    sessionLines.Add($"- `{name}` = _(session secret — use code_resolve_secret / shell env; value never in prompt)_");
            }
        }
        catch
        {
            return null;
        }

        // Example output: "- `PORT` = 8080" and a secret-name line, then a blank line and the
        // session heading followed by its lines.
        if (projectLines.Count == 0 && sessionLines.Count == 0)
            return null;

        var sections = new List<string>();
        if (projectLines.Count > 0)
            sections.Add(string.Join("\n", projectLines));
        if (sessionLines.Count > 0)
            sections.Add("### Session variables (this chat only; override project when names collide)\n" + string.Join("\n", sessionLines));

        return string.Join("\n\n", sections);
    }
}
