/*
 * Converts agent and workflow runtime events into session and JSON shapes, prunes and journals
 * workflow runs, and reads or writes files under a workspace memory root for the loopback API.
 * Memory access goes through LoadMemoryPack, which needs stored credentials and a resolved account
 * id, and registers the root before it returns a pack. BuildMemoryStatus builds on it and flattens
 * the pack status into an anonymous object for serialization. The path helpers join
 * caller-supplied names to a base directory and reject any result that lands outside it. Request
 * bodies arrive as JsonElement and are parsed leniently: malformed entries are skipped rather than
 * failing the request.
 */
using System.Collections.Immutable;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Memory.Workflows;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Crypto;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Hosting;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions;
using Dramenex.Wire;
using System.Text.Encodings.Web;

namespace Dramenex.Daemon.Http;

using Dramenex.Daemon.Auth;
public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    /// <summary>
    /// Maps an agent runtime event to the session event shape, or returns null for kinds with no
    /// session form. Command events already carry a session event in State and pass through. A tool
    /// result puts its content in Result, where a bare tool end passes a null Result.
    /// </summary>
    static SessionEvent? TryWorkflowAgentEventToSessionEvent(CodeAgentRuntimeEvent inner) => inner switch
    {
        CodeAgentTextEvent text => new SessionTextEvent(text.Text),
        CodeAgentServiceEvent service => new SessionServiceEvent(service.Text, service.Presentation, service.Code, service.Summary),
        CodeAgentCommandRuntimeEvent command => command.State,
        CodeAgentSessionNotificationEvent notification => new SessionNotificationEvent(notification.Category, notification.Title, notification.Body, notification.Kind, notification.Urgency, notification.DeepLink, notification.CollapseId, notification.ThreadId, notification.NativeMode, notification.TargetOs, notification.RequestId, notification.WorkflowRunId),
        CodeAgentToolStartEvent start => new SessionToolCallStartEvent(start.Call, start.Name, start.Title, start.Description, start.Args),
        CodeAgentToolEndEvent end => new SessionToolCallEndEvent(end.Call, Permissions: null, Result: null, IsError: null),
        CodeAgentToolResultEvent result => new SessionToolCallEndEvent(result.ToolCallId, Permissions: null, Result: result.Content, IsError: result.IsError),
        CodeAgentProviderUsageLimitStatusEvent status => new SessionProviderUsageLimitStatusEvent(status.Status),
        _ => null,
    };

    /// <summary>
    /// Walks _workflowRuns and touches only runs that are not running. Every such run is marked
    /// finished in the active run registry on each sweep. Only runs started before the seven-day
    /// cutoff are also removed from the map and the journal and then disposed.
    /// </summary>
    void CleanupWorkflowRuns()
    {
        // Cutoff in Unix milliseconds, compared with StartedAt. A finished run started eight days
        // ago falls below it and is evicted, while one started yesterday is kept.
        long cutoffUnixMs = DateTimeOffset.UtcNow.AddDays(-7).ToUnixTimeMilliseconds();
        foreach (KeyValuePair<string, WorkflowRunState> entry in _workflowRuns)
        {
            string runId = entry.Key;
            WorkflowRunState state = entry.Value;
            // Running entries are skipped entirely, however old they are.
            if (!state.Running)
            {
                // This also runs for finished runs that are kept because they are newer than the
                // cutoff, so it repeats on every sweep.
                _activeRunRegistry.MarkFinished(runId);
                // Journal removal and Dispose happen only after a successful TryRemove, so a run
                // that was already removed from the map is not cleaned up again here.
                if (state.StartedAt < cutoffUnixMs && _workflowRuns.TryRemove(runId, out _))
                {
                    _workflowRunJournal.Remove(runId);
                    state.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Writes the run's current snapshot to the journal, replacing the stored entry for that run if
    /// one exists.
    /// </summary>
    void PersistWorkflowRun(WorkflowRunState state)
        => _workflowRunJournal.Upsert(state.ToSnapshot());

    /// <summary>
    /// Resolves the root, requires stored credentials and an account id derived from their token,
    /// and registers the root for that account before returning the pack. It blocks on the async
    /// calls, so it runs synchronously for its caller. It throws InvalidOperationException when
    /// credentials are absent or no account id resolves.
    /// </summary>
    WorkspaceMemoryPack LoadMemoryPack(string? workspaceId, string? cwd, string? memoryRoot)
    {
        WorkspaceMemoryRoot root = WorkspaceMemoryRoot.Resolve(workspaceId, cwd, memoryRoot, _paths.HomeDir);
        Credentials credentials = _credentialsStore.ReadAsync(CancellationToken.None).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("Authenticated account credentials are required to access local memory roots.");
        string? accountId = _accountContext.ResolveMemoryAccountId(CoreAuthTokenContextParser.ParseToken(credentials.Token));
        if (string.IsNullOrWhiteSpace(accountId))
        {
            throw new InvalidOperationException("A trusted account identity is required to access local memory roots.");
        }

        // When cwd is blank, the resolved root directory stands in as the working directory.
        // Persisted memory agent env is not allowed here, unlike in WriteProjectToolsConfigAsync.
        ExtensionStateMemoryRootRegistrationService.RegisterAsync(accountId, workspaceId, root, string.IsNullOrWhiteSpace(cwd) ? root.Root : cwd, _paths.HomeDir, allowPersistedMemoryAgentEnvDac: false, CancellationToken.None).GetAwaiter().GetResult();
        return new WorkspaceMemoryPack(root);
    }

    /// <summary>
    /// Returns null in three cases: the body is not an object, it lacks a declaredSections array,
    /// or the array yields no usable entry. An empty list is never returned.
    /// </summary>
    static IReadOnlyList<DeclaredMemorySection>? ParseDeclaredSections(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!body.TryGetProperty("declaredSections", out JsonElement array) || array.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        List<DeclaredMemorySection> sections = new(array.GetArrayLength());
        foreach (JsonElement entry in array.EnumerateArray())
        {
            // An entry is skipped silently if it is not an object or if its slug is missing, not a
            // string, or blank.
            if (entry.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            if (!entry.TryGetProperty("slug", out JsonElement slugProperty) || slugProperty.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            string? slug = slugProperty.GetString();
            if (string.IsNullOrWhiteSpace(slug))
            {
                continue;
            }

            // required defaults to true when the property is absent. When present, only a JSON
            // true counts, so {"slug":"a"} gives true but {"slug":"a","required":"yes"} or a
            // required of 1 gives false.
            bool required = entry.TryGetProperty("required", out JsonElement requiredProperty)
                ? requiredProperty.ValueKind == JsonValueKind.True
                : true;
            sections.Add(new DeclaredMemorySection(slug, required));
        }

        return sections.Count > 0 ? sections : null;
    }

    /// <summary>
    /// Loads the pack through LoadMemoryPack, so its credential checks apply. It then reads the
    /// status against the optional declared sections and adds project secret names when a vault can
    /// be created for the workspace or cwd.
    /// </summary>
    object BuildMemoryStatus(string? workspaceId, string? cwd, string? memoryRoot, IReadOnlyList<DeclaredMemorySection>? declaredSections = null)
    {
        WorkspaceMemoryPack pack = LoadMemoryPack(workspaceId, cwd, memoryRoot);
        MemoryPackStatus status = pack.ReadStatus(declaredSections);
        ProjectSecretsVault? projectSecrets = ProjectSecretsVault.TryCreate(_paths.HomeDir, workspaceId, cwd);
        string[] projectSecretNames = [];
        if (projectSecrets is not null)
        {
            // Migration runs before the names are listed, so any names migrated into the vault are
            // included. A null cwd is passed as an empty string.
            ProjectEnvironmentMigration.EnsureMigrated(cwd ?? string.Empty, pack.Environment, projectSecrets);
            projectSecretNames = projectSecrets.ListNames().ToArray();
        }

        // hasMemory is always true here because every failure above throws first. Enum states are
        // lowercased and timestamps become Unix milliseconds or null. Workflows expose their
        // FileName as dir, while agents, teams, skills and environment use file.
        return new
        {
            hasMemory = true,
            root = status.Root,
            rootKind = status.RootKind.ToString(),
            rootRawValue = status.RootRawValue,
            rootWritable = status.RootWritable,
            sections = status.Sections.Select(s => new
            {
                slug = s.Slug,
                title = s.Title,
                required = s.Required,
                state = s.State.ToString().ToLowerInvariant(),
                bytes = s.Bytes,
                lastModified = s.LastModified?.ToUnixTimeMilliseconds(),
                unresolvedReferences = s.UnresolvedReferences,
            }).ToArray(),
            agents = status.Agents.Select(a => new
            {
                slug = a.Slug,
                file = a.FileName,
                state = a.State.ToString().ToLowerInvariant(),
                bytes = a.Bytes,
                lastModified = a.LastModified?.ToUnixTimeMilliseconds(),
                unresolvedReferences = a.UnresolvedReferences,
            }).ToArray(),
            workflows = status.Workflows.Select(w => new
            {
                slug = w.Slug,
                dir = w.FileName,
                state = w.State.ToString().ToLowerInvariant(),
                bytes = w.Bytes,
                lastModified = w.LastModified?.ToUnixTimeMilliseconds(),
                unresolvedReferences = w.UnresolvedReferences,
            }).ToArray(),
            teams = status.Teams.Select(t => new
            {
                slug = t.Slug,
                file = t.FileName,
                state = t.State.ToString().ToLowerInvariant(),
                bytes = t.Bytes,
                lastModified = t.LastModified?.ToUnixTimeMilliseconds(),
                unresolvedReferences = t.UnresolvedReferences,
            }).ToArray(),
            skills = status.Skills.Select(s => new
            {
                slug = s.Slug,
                file = s.FileName,
                state = s.State.ToString().ToLowerInvariant(),
                bytes = s.Bytes,
                lastModified = s.LastModified?.ToUnixTimeMilliseconds(),
                unresolvedReferences = s.UnresolvedReferences,
            }).ToArray(),
            environment = new
            {
                slug = status.EnvironmentFile.Slug,
                file = status.EnvironmentFile.FileName,
                state = status.EnvironmentFile.State.ToString().ToLowerInvariant(),
                bytes = status.EnvironmentFile.Bytes,
                lastModified = status.EnvironmentFile.LastModified?.ToUnixTimeMilliseconds(),
            },
            unresolvedReferences = status.UnresolvedReferences,
            projectSecretNames,
        };
    }

    /// <summary>Resolves a <c>(kind, slug)</c> pair to an absolute file path; throws when the kind is unknown.</summary>
    static string ResolveMemoryPath(WorkspaceMemoryRoot root, string kind, string slug)
    {
        // Only the environment kind goes through the containment check. A slug without a dot gets
        // .md appended, so "notes" becomes notes.md while "vars.env" is used as given.
        return kind.ToLowerInvariant() switch
        {
            "memory" => root.MemoryFile(slug),
            "agent" => root.AgentFile(slug),
            "workflow" => root.WorkflowFile(slug),
            "team" => root.TeamFile(slug),
            "skill" => root.SkillFile(slug),
            "environment" => ResolveEnvironmentPath(root.EnvironmentDir, slug + (slug.Contains('.') ? string.Empty : ".md")),
            _ => throw new ArgumentException($"Unknown kind '{kind}'."),
        };
    }

    /// <summary>
    /// Normalizes both paths and rejects the result when its relative form is rooted, is the base
    /// directory itself, or starts with "..". For example, "../x.md" gives a relative path
    /// beginning with ".." plus a separator and throws, while "sub/x.md" is returned as a full
    /// path.
    /// </summary>
    static string ResolveEnvironmentPath(string environmentDir, string fileName)
    {
        string baseDir = Path.GetFullPath(environmentDir);
        // Path.Combine returns fileName alone when it is absolute, so an absolute name is caught
        // by the relative check below.
        string path = Path.GetFullPath(Path.Combine(baseDir, fileName));
        string relative = Path.GetRelativePath(baseDir, path);
        if (Path.IsPathRooted(relative)
            || relative.Equals(".", StringComparison.Ordinal)
            || relative.Equals("..", StringComparison.Ordinal)
            || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
            || relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new ArgumentException("Environment path escapes the environment directory.");
        }

        return path;
    }

    /// <summary>
    /// Builds cwd/.dramenex/tools.json from a fixed suffix and checks it stays under cwd, throwing
    /// UnauthorizedAccessException rather than ArgumentException if it does not.
    /// </summary>
    static string ResolveProjectToolsPath(string cwd)
    {
        string root = Path.GetFullPath(cwd);
        string path = Path.GetFullPath(Path.Combine(root, ".dramenex", "tools.json"));
        string relative = Path.GetRelativePath(root, path);
        if (Path.IsPathRooted(relative)
            || relative.Equals("..", StringComparison.Ordinal)
            || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("Project tools path escapes the workspace root.");
        }

        return path;
    }

    /// <summary>
    /// Registers the working directory for the account, with persisted memory agent env allowed,
    /// before touching the file. It then writes the content to a temp file in the same directory
    /// and moves it over tools.json, so the target is replaced only once the full content has been
    /// written.
    /// </summary>
    internal static async Task WriteProjectToolsConfigAsync(
        string accountId,
        DramenexPaths paths,
        string workingDirectory,
        string content,
        CancellationToken cancellationToken)
    {
        // Null or whitespace arguments throw before registration or any file access happens.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);

        await ExtensionStateMemoryRootRegistrationService.RegisterAsync(
            accountId,
            workspaceId: null,
            memoryRoot: null,
            workingDirectory,
            paths.HomeDir,
            allowPersistedMemoryAgentEnvDac: true,
            cancellationToken).ConfigureAwait(false);
        string path = ResolveProjectToolsPath(workingDirectory);
        string directory = Path.GetDirectoryName(path)!;
        // Creates .dramenex when it does not exist yet; an existing directory is left as is.
        Directory.CreateDirectory(directory);
        // A GUID in N format makes each temp name unique, so concurrent writers never share a temp
        // file.
        string temporaryPath = Path.Combine(directory, $".tools.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporaryPath, content, cancellationToken).ConfigureAwait(false);
            // overwrite: true replaces an existing tools.json instead of throwing.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only removes leftovers from a
            // failed or cancelled write or move.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }


    /// <summary>Reads a JSON object property as a string→string map; non-string scalars are stringified.</summary>
    static Dictionary<string, string> ParseStringMap(JsonElement body, string property)
    {
        // Keys compare case-insensitively. For {"A":"1","a":"2"} only one entry remains: it keeps
        // the first spelling "A" and takes the later value "2".
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
        // A missing or non-object property yields an empty map, never null.
        if (!body.TryGetProperty(property, out JsonElement obj) || obj.ValueKind != JsonValueKind.Object)
        {
            return map;
        }

        foreach (JsonProperty prop in obj.EnumerateObject())
        {
            // Numbers keep their raw JSON text, so 1.50 stays "1.50". Null becomes an empty
            // string, and arrays or objects fall through to their raw JSON text.
            map[prop.Name] = prop.Value.ValueKind switch
            {
                JsonValueKind.String => prop.Value.GetString() ?? string.Empty,
                JsonValueKind.Number => prop.Value.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => string.Empty,
                _ => prop.Value.GetRawText(),
            };
        }

        // Callers always receive a map, possibly empty, with every value non-null.
        return map;
    }

    /// <summary>Serializes one workflow runtime event to its JSON shape.</summary>
    static object SerializeWorkflowEvent(WorkflowRuntimeEvent evt) => evt switch
    {
        WorkflowStepStartedEvent s => new { type = "step_started", stepId = s.StepId, stepPath = s.StepPath, kind = s.Kind.ToString(), agentSlug = s.AgentSlug, subWorkflowSlug = s.SubWorkflowSlug, label = s.Label, phase = s.Phase, viewMode = s.ViewMode, risk = s.Risk, effect = s.Effect, requires = s.Requires },
        WorkflowStepCompletedEvent c => new { type = "step_completed", stepId = c.StepId, stepPath = c.StepPath, output = c.Output, success = c.Success, error = c.Error },
        WorkflowStepSkippedEvent k => new { type = "step_skipped", stepId = k.StepId, stepPath = k.StepPath, reason = k.Reason },
        WorkflowGateRequestedEvent gr => new { type = "gate_requested", stepId = gr.StepId, stepPath = gr.StepPath, label = gr.Label, correlationId = gr.CorrelationId, risk = gr.Risk, effect = gr.Effect },
        WorkflowGateAnsweredEvent ga => new { type = "gate_answered", stepId = ga.StepId, stepPath = ga.StepPath, correlationId = ga.CorrelationId, approved = ga.Approved, note = ga.Note },
        WorkflowFinishedEvent f => new { type = "finished", stepId = f.StepId, stepPath = f.StepPath, outcome = f.Outcome },
        WorkflowRunFailedEvent r => new { type = "run_failed", stepId = r.StepId, stepPath = r.StepPath, diagnostic = r.Diagnostic },
        WorkflowAgentEvent ag => SerializeWorkflowAgentEvent(ag),
        WorkflowUserMessageReceivedEvent u => new { type = "user_message", stepId = u.StepId, stepPath = u.StepPath, text = u.Text, at = u.At.ToUnixTimeMilliseconds() },
        _ => new { type = evt.GetType().Name, stepId = evt.StepId, stepPath = evt.StepPath },
    };

}
