/*
 * Wraps the server's session, project and workspace REST endpoints behind one shared HttpClient,
 * attaching the caller's credentials to every request and throwing on any non-success status.
 * Opening or importing a session first calls ResolveKey for a fresh content key and its wrapped
 * copy. It then builds a metadata JSON element, encrypts it under that key, and posts it
 * base64-encoded beside the wrapped key. The import path lists existing import tags, reads the
 * project and workspace catalog, ensures a project, then posts a session with each message
 * encrypted under its own session key. Every request body and parsed response goes through
 * PostJson, which camel-cases names and drops nulls.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Tools;
using Dramenex.Contracts.Workflow;
using Dramenex.Crypto;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Daemon.Import;
using Dramenex.Daemon.Mcp;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Opens and finds agent sessions for this machine.
///
/// A session is the daemon's presence on this machine. It lives and dies with the process
/// that opened it — an agent run in one `dramenex run` shares no id with another, even of the
/// same project. The coordinates (project, working directory) go into the encrypted metadata
/// on every open.
///
/// Encryption is on the wire only, end to end: each open mints a fresh random content key and
/// encrypts it under the user's own public key (data-key credentials), so the daemon — which
/// holds that public half — can mint keys but never read them back. The content key is opaque
/// to the server and encrypts this session's messages.
/// </summary>
public sealed class SessionApiClient
{
    /// <summary>
    /// Requests and responses are created and disposed per call, but this client is never disposed
    /// here; whoever supplies it owns its lifetime.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Read through .Value on every call, so each request builds its URL from EffectiveServerUrl at
    /// that moment rather than a value captured in the constructor.
    /// </summary>
    private readonly IOptions<DramenexOptions> _options;
    private readonly Microsoft.Extensions.Logging.ILogger<SessionApiClient> _logger;

    public SessionApiClient(
        HttpClient http,
        IOptions<DramenexOptions> options,
        Microsoft.Extensions.Logging.ILogger<SessionApiClient> logger)
    {
        _http = http;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Flips a session's active flag with a POST of {"active": true|false} and returns nothing; a
    /// non-success status surfaces as HttpRequestException from EnsureSuccessStatusCode.
    /// </summary>
    public async Task SetActiveAsync(
        Credentials credentials,
        string sessionId,
        bool active,
        CancellationToken ct)
    {
        // A null or empty id fails here, before any network traffic.
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        var url = _options.Value.EffectiveServerUrl.TrimEnd('/') + "/v1/sessions/"
            + Uri.EscapeDataString(sessionId) + "/active";
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new { active }),
        };
        req.AddDramenexAuthorization(credentials);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Opens a session for this machine/project/workspace and returns its id, sequence and content key.
    /// Each call mints a fresh random content key. <paramref name="tag"/> is the row key the server
    /// deduplicates on; a blank <paramref name="reservedTag"/> gets a random one. The machine's name
    /// is not in the tag; it rides in the metadata instead, next to the project and directory.
    ///
    /// <paramref name="teamRun"/> names the parent when this is a Team member session;
    /// every regular open passes <c>null</c>.
    /// </summary>
    public async Task<SessionDescriptor> GetOrCreateAsync(
        Credentials credentials,
        string workingDirectory,
        string machineId,
        string providerBaseUrl,
        string providerApiKey,
        string providerModel,
        string reasoningEffort,
        string runtimeMode,
        IReadOnlyList<ProjectToolInventoryItem> toolInventory,
        IReadOnlyList<string> toolDiagnostics,
        JsonElement? environmentContext,
        string workspaceId,
        string projectId,
        string integrationAccountId,
        string reservedTag,
        CancellationToken ct,
        TeamRunSpawnSpec teamRun = null,
        bool providerFallbackEnabled = true,
        string sessionPurpose = null,
        CodeAgentProjectIntelligenceReadGrant projectIntelligenceReadGrant = null,
        CodeAgentProjectIntelligenceExecutionGrant projectIntelligenceExecutionGrant = null,
        bool? projectIntelligenceEnabled = null,
        bool? fastMode = null,
        long? selectedWorkItemRevision = null,
        string workbenchTaskTitle = null,
        string permissionMode = null)
    {
        // Runs first, so credentials without data-key material throw before any metadata is built
        // or any request is sent.
        var (encryptionKey, wrappedKey) = ResolveKey(credentials);

        // A null, empty or whitespace tag becomes a 32-hex-digit Guid in "N" format. Otherwise the
        // tag is trimmed, so " abc " and "abc" address the same server row.
        var tag = string.IsNullOrWhiteSpace(reservedTag)
            ? Guid.NewGuid().ToString("N")
            : reservedTag.Trim();

        // Initial models cache: empty list, so the session open does not wait on provider availability.
        IReadOnlyList<string> servedModels = Array.Empty<string>();

        // The empty servedModels list goes into modelsCache through ServedModels.BuildOptions
        // together with providerModel.
        var metadata = BuildSessionMetadata(
            _options.Value, workingDirectory, machineId,
            providerBaseUrl, providerModel, reasoningEffort, runtimeMode,
            toolInventory, toolDiagnostics,
            environmentContext, workspaceId,
            servedModels, integrationAccountId, teamRun, providerFallbackEnabled,
            sessionPurpose, projectIntelligenceReadGrant, projectIntelligenceExecutionGrant,
            projectIntelligenceEnabled, fastMode, selectedWorkItemRevision,
            workbenchTaskTitle, permissionMode);
        // Only this ciphertext leaves the machine; the plaintext metadata element is not sent.
        var encryptedMetadata = Convert.ToBase64String(NaClCrypto.EncryptWithDataKey(metadata, encryptionKey));

        var url = _options.Value.EffectiveServerUrl.TrimEnd('/') + "/v1/sessions";
        // PostJson drops null values, so metadataVersion is never on the wire, and a null
        // workspaceId or projectId is omitted rather than sent as null.
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new
            {
                tag,
                metadata = encryptedMetadata,
                metadataVersion = (string)null,
                dataEncryptionKey = Convert.ToBase64String(wrappedKey),
                workspaceId,
                projectId,
            }, options: PostJson),
        };
        req.AddDramenexAuthorization(credentials);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // A literal JSON null body deserializes to null and is turned into an
        // InvalidOperationException instead of a null dereference below.
        var body = await resp.Content.ReadFromJsonAsync<CreateSessionResponse>(PostJson, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("/v1/sessions returned an empty body");
        _logger.LogInformation("Session {SessionId} created.", body.Session.Id);
        // The descriptor carries the raw content key, not the wrapped one. Callers need it to
        // encrypt this session's messages, because the wrapped copy cannot be opened with the
        // public key alone.
        return new SessionDescriptor(body.Session.Id, body.Session.Seq, encryptionKey);
    }

    /// <summary>
    /// Tags of this user's sessions that already carry an <c>import:*</c> tag, so the import worker
    /// can skip those sources up front. One list call.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetImportedSessionTagsAsync(Credentials credentials, CancellationToken ct)
    {
        // A single GET with no paging parameters; only the rows returned in this one "items" array
        // are considered.
        var url = _options.Value.EffectiveServerUrl.TrimEnd('/') + "/v1/sessions";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.AddDramenexAuthorization(credentials);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<SessionListResponse>(PostJson, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("/v1/sessions returned an empty body");
        // Keeps only non-null tags with the case-sensitive prefix "import:". For example,
        // "import:codex:abc" stays and "Import:codex:abc" is dropped. The ordinal set collapses
        // duplicates and matches the exact strings ImportTag produces.
        return body.Sessions
            .Select(s => s.Tag)
            .Where(tag => tag is not null && tag.StartsWith("import:", StringComparison.Ordinal))
            .Select(tag => tag!)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Issues two GETs in sequence, projects then workspaces; a failing status on the first throws
    /// before the second is sent.
    /// </summary>
    public async Task<ImportProjectCatalog> GetImportProjectCatalogAsync(
        Credentials credentials,
        CancellationToken ct)
    {
        var root = _options.Value.EffectiveServerUrl.TrimEnd('/');

        using var projectReq = new HttpRequestMessage(HttpMethod.Get, root + "/v1/projects");
        projectReq.AddDramenexAuthorization(credentials);
        using var projectResp = await _http.SendAsync(projectReq, ct).ConfigureAwait(false);
        projectResp.EnsureSuccessStatusCode();
        // Projects come wrapped in an object (items), and an empty body becomes an empty catalog list.
        var projects = (await projectResp.Content.ReadFromJsonAsync<ProjectListResponse>(PostJson, ct)
            .ConfigureAwait(false))?.Projects ?? Array.Empty<ProjectListItem>();

        using var workspaceReq = new HttpRequestMessage(HttpMethod.Get, root + "/v1/workspaces");
        workspaceReq.AddDramenexAuthorization(credentials);
        using var workspaceResp = await _http.SendAsync(workspaceReq, ct).ConfigureAwait(false);
        workspaceResp.EnsureSuccessStatusCode();
        // Workspaces come wrapped in an object (items), and an empty body becomes an empty list.
        var workspaces = await workspaceResp.Content.ReadFromJsonAsync<WorkspaceListResponse>(PostJson, ct)
            .ConfigureAwait(false) ?? new WorkspaceListResponse(Array.Empty<WorkspaceListItem>());

        // Maps the wire rows field by field into the import catalog types, preserving server
        // order.
        return new ImportProjectCatalog(
            projects.Select(project => new ImportExistingProject(
                    project.Id,
                    project.Title,
                    project.Origin,
                    project.ImportSourceKey))
                .ToArray(),
            workspaces.Workspaces.Select(workspace => new ImportExistingWorkspace(
                    workspace.Id,
                    workspace.ProjectId,
                    workspace.Title,
                    workspace.Cwd))
                .ToArray());
    }

    /// <summary>
    /// Sends the import decision's source key, title, paths, tools and size counts. The server's
    /// answer says which project to use and whether it was just created; null fields are omitted
    /// from the body.
    /// </summary>
    public async Task<ImportProjectEnsureResult> EnsureImportedProjectAsync(
        Credentials credentials,
        ImportProjectDecision decision,
        CancellationToken ct)
    {
        var url = _options.Value.EffectiveServerUrl.TrimEnd('/') + "/v1/projects/import/ensure";
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new
            {
                sourceKey = decision.SourceKey,
                title = decision.Title,
                repositoryUrl = decision.RepositoryUrl,
                observedPaths = decision.ObservedPaths,
                sourceTools = decision.SourceTools,
                sessionCount = decision.SessionCount,
                messageCount = decision.MessageCount,
                approxBytes = decision.ApproxBytes,
            }, options: PostJson),
        };
        req.AddDramenexAuthorization(credentials);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // A JSON null body throws rather than returning a null result to the caller.
        return await resp.Content.ReadFromJsonAsync<ImportProjectEnsureResult>(PostJson, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("/v1/projects/import/ensure returned an empty body");
    }

    /// <summary>
    /// Imports one normalized third-party session into this account (POST /v1/sessions/import): the
    /// metadata and every message are encrypted client-side under one fresh per-session content key,
    /// and the server stores plain ciphertext. The result carries the session's id and whether the
    /// server created it (false when the source was already imported).
    /// </summary>
    public async Task<(string SessionId, bool Created)> ImportSessionAsync(
        Credentials credentials,
        NormalizedSession session,
        ImportCaps caps,
        string machineId,
        string? workspaceId,
        string projectId,
        CancellationToken ct)
    {
        // Each imported session gets its own freshly minted content key, exactly as a live open
        // does.
        var (encryptionKey, wrappedKey) = ResolveKey(credentials);
        var flavor = ImportFlavor(session.Tool);
        // The tag depends only on tool and source id. Re-importing the same source therefore sends
        // the same tag, which is what lets the server report Created = false.
        var tag = ImportTag(session.Tool, session.SourceId);
        var encryptedMetadata = Convert.ToBase64String(NaClCrypto.EncryptWithDataKey(
            BuildImportMetadata(session, flavor, machineId, workspaceId), encryptionKey));
        // The wire list is sized to the mapped messages, which are what get sent; caps are applied
        // inside the mapper.
        var mapped = ImportMessageMapper.Map(session.Messages, caps);
        var wire = new List<object>(mapped.Count);
        for (var i = 0; i < mapped.Count; i++)
        {
            var m = mapped[i];
            // Each message is encrypted separately under the same session content key that
            // encrypted the metadata.
            var enc = Convert.ToBase64String(NaClCrypto.EncryptWithDataKey(m.Content, encryptionKey));
            // A message timestamp of zero or below falls back to the session's own creation time.
            // For example, CreatedAtMs 0 with a session time of 1700 yields createdAt 1700.
            var createdAt = m.CreatedAtMs > 0 ? m.CreatedAtMs : session.CreatedAtMs;
            // Sequence numbers and local ids are 1-based and follow mapped order: the first
            // message is seq 1, "imp_1".
            wire.Add(new { seq = i + 1, localId = $"imp_{i + 1}", content = enc, createdAt });
        }
        var url = _options.Value.EffectiveServerUrl.TrimEnd('/') + "/v1/sessions/import";
        // The state is fixed at "imported". A null workspaceId is dropped from the body by
        // PostJson.
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new
            {
                tag,
                state = "imported",
                metadata = encryptedMetadata,
                dataEncryptionKey = Convert.ToBase64String(wrappedKey),
                workspaceId,
                projectId,
                messages = wire,
            }, options: PostJson),
        };
        req.AddDramenexAuthorization(credentials);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<ImportSessionResponse>(PostJson, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("/v1/sessions/import returned an empty body");
        return (body.SessionId, body.Created);
    }

    /// <summary>
    /// Any enum value not listed, including ones added later, maps to "imported".
    /// </summary>
    internal static string ImportFlavor(ImportSourceTool tool) => tool switch
    {
        ImportSourceTool.Claude => "claude",
        ImportSourceTool.Codex => "codex",
        ImportSourceTool.Cursor => "cursor",
        _ => "imported",
    };

    /// <summary>
    /// For example, Claude with source id "abc" gives "import:claude:abc", the prefix
    /// GetImportedSessionTagsAsync filters on.
    /// </summary>
    internal static string ImportTag(ImportSourceTool tool, string sourceId)
        => $"import:{ImportFlavor(tool)}:{sourceId}";

    /// <summary>
    /// A blank or whitespace source title becomes, for example, "Imported codex session". The
    /// machine field is this host's name, not the source's, and a null workspaceId is omitted both
    /// at top level and under redaction.
    /// </summary>
    private static JsonElement BuildImportMetadata(
        NormalizedSession session, string flavor, string machineId, string? workspaceId)
    {
        var title = string.IsNullOrWhiteSpace(session.Title)
            ? $"Imported {flavor} session"
            : session.Title;
        return JsonSerializer.SerializeToElement(new
        {
            title,
            cwd = session.Cwd,
            machine = Environment.MachineName,
            flavor,
            imported = true,
            source = flavor,
            sourceSessionId = session.SourceId,
            workspaceId,
            machineId,
            fileSource = "import",
            redaction = new
            {
                sensitiveFilePaths = session.Cwd,
                machineIds = machineId,
                workspaceIds = workspaceId,
            },
        }, PostJson);
    }

    /// <summary>
    /// Builds a session metadata JSON element.
    /// </summary>
    internal static JsonElement BuildSessionMetadata(
        DramenexOptions options,
        string workingDirectory,
        string machineId,
        string providerBaseUrl,
        string providerModel,
        string reasoningEffort,
        string runtimeMode,
        IReadOnlyList<ProjectToolInventoryItem> toolInventory,
        IReadOnlyList<string> toolDiagnostics,
        JsonElement? environmentContext = null,
        string? workspaceId = null,
        IReadOnlyList<string>? servedModels = null,
        string? integrationAccountId = null,
        TeamRunSpawnSpec? teamRun = null,
        bool providerFallbackEnabled = true,
        string? sessionPurpose = null,
        CodeAgentProjectIntelligenceReadGrant projectIntelligenceReadGrant = null,
        CodeAgentProjectIntelligenceExecutionGrant projectIntelligenceExecutionGrant = null,
        bool? projectIntelligenceEnabled = null,
        bool? fastMode = null,
        long? selectedWorkItemRevision = null,
        string workbenchTaskTitle = null,
        string permissionMode = null)
    {
        // Only options is null-checked; the other arguments are used as given.
        ArgumentNullException.ThrowIfNull(options);

        // A permission mode survives only if it is non-blank and the router can normalize it;
        // otherwise it stays null and PostJson leaves it out of the metadata.
        string validatedPermissionMode = null;
        if (!string.IsNullOrWhiteSpace(permissionMode)
            && CodeAgentTurnRouter.TryNormalizePermissionMode(permissionMode, out var normalizedPermissionMode))
        {
            validatedPermissionMode = normalizedPermissionMode;
        }

        // Exact, case-sensitive match: "Plain-Chat" does not count as plain chat.
        var isPlainChat = string.Equals(runtimeMode, "plain-chat", StringComparison.Ordinal);
        var isProjectTriage = ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(sessionPurpose);
        var isWorkflowStage = WorkflowVNextSessionTurnPolicy.TryParseSessionPurpose(
            sessionPurpose, out var workflowSessionPurpose);
        // Plain chat and project triage both strip tool inventory, tool diagnostics and teamRun
        // from the integration block below.
        var developerTool = isPlainChat || isProjectTriage;
        // For a parsed workflow-stage purpose, the inventory is narrowed to tools that purpose
        // allows; otherwise it is passed through unchanged.
        var metadataToolInventory = isWorkflowStage
            ? (IReadOnlyList<ProjectToolInventoryItem>)toolInventory.Where(
                item => WorkflowSessionPurposeToolProvider.AllowsTool(item.Name, workflowSessionPurpose)).ToArray()
            : toolInventory;

        // Plain Chat carries no workspace id.
        var metadataWorkspaceId = isPlainChat ? null : workspaceId;
        // Falls back to the last directory segment. For example, "/home/u/repo/" is trimmed to
        // "/home/u/repo", so the title is "Code: repo". Without the trim, GetFileName would return
        // "" and the title would be "Code: ".
        var workbenchTitle = NormalizeWorkbenchTaskTitle(workbenchTaskTitle)
            ?? $"Code: {Path.GetFileName(workingDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))}";
        // Triage always records the constant "project-triage", a workflow stage records the
        // caller's raw purpose string, and every other session records null, so the key is
        // omitted.
        var metadataSessionPurpose = isProjectTriage
            ? "project-triage"
            : isWorkflowStage ? sessionPurpose : null;
        // Several values appear both at top level and inside integrationManagement, so a change to
        // one copy usually needs the other. Plain chat reports effectiveRuntimeMode "none" while
        // runtimeMode stays raw. The mcp default config is built only when the session is neither
        // plain chat, triage nor a workflow stage. childProcesses is always 1. Grants are copied
        // property by property and camel-cased, so Token becomes "token"; a null grant leaves no
        // key at all.
        return JsonSerializer.SerializeToElement(new
        {
            title = workbenchTitle,
            directory = workingDirectory,
            machine = Environment.MachineName,
            flavor = "dramenex-code",
            workspaceId = metadataWorkspaceId,
            machineId,
            providerModel,
            permissionMode = validatedPermissionMode,
            providerModelTag = reasoningEffort,
            modelsCache = ServedModels.BuildOptions(providerModel, servedModels),
            fileSource = "daemon",
            sessionPurpose = metadataSessionPurpose,
            capabilities = isProjectTriage ? new[] { "triage" } : Array.Empty<string>(),
            // The relay's own environment summary, omitted for Plain Chat.
            environmentContext = isPlainChat ? null : (environmentContext is { } ec ? (JsonElement?)ec : null),
            integrationManagement = new
            {
                mode = "extension-provider",
                accountId = integrationAccountId,
                providerFallbackEnabled,
                sessionPurpose = metadataSessionPurpose,
                projectIntelligenceEnabled,
                workItemId = projectIntelligenceExecutionGrant?.WorkItemId,
                selectedWorkItemRevision,
                fastMode,
                projectIntelligenceReadGrant = projectIntelligenceReadGrant is null ? null : new
                {
                    projectIntelligenceReadGrant.GrantId,
                    projectIntelligenceReadGrant.Token,
                    projectIntelligenceReadGrant.ExpiresAtUnixMs,
                    projectIntelligenceReadGrant.ProjectId,
                    projectIntelligenceReadGrant.SessionId,
                    projectIntelligenceReadGrant.WorkspaceId,
                    projectIntelligenceReadGrant.AllowsChildSessions,
                },
                projectIntelligenceExecutionGrant = projectIntelligenceExecutionGrant is null ? null : new
                {
                    projectIntelligenceExecutionGrant.GrantId,
                    projectIntelligenceExecutionGrant.Token,
                    projectIntelligenceExecutionGrant.ExpiresAtUnixMs,
                    projectIntelligenceExecutionGrant.ProjectId,
                    projectIntelligenceExecutionGrant.SessionId,
                    projectIntelligenceExecutionGrant.WorkspaceId,
                    projectIntelligenceExecutionGrant.ExecutionEnvironmentId,
                    projectIntelligenceExecutionGrant.WorkItemId,
                },
                workspaceId = metadataWorkspaceId,
                effectiveRuntimeMode = isPlainChat ? "none" : runtimeMode,
                workingDirectory,
                machineId,
                providerBaseUrl,
                providerModel,
                reasoningEffort,
                runtimeMode,
                teamRun = developerTool ? null : teamRun,
                environmentContext = isPlainChat ? null : environmentContext,
                childProcesses = 1,
                toolInventory = developerTool ? Array.Empty<ProjectToolInventoryItem>() : metadataToolInventory,
                toolDiagnostics = developerTool ? Array.Empty<string>() : toolDiagnostics,
                mcp = isPlainChat || isProjectTriage || isWorkflowStage
                    ? null
                    : LanvedorMcpDefaults.BuildDefaultSessionConfig(options, DramenexPaths.Resolve().HomeDir),
            },
        }, PostJson);
    }

    /// <summary>
    /// Resolves the content key + wrapped payload for this open, from the credential type.
    /// </summary>
    private static (byte[] Key, byte[] Wrapped) ResolveKey(Credentials credentials)
    {
        // Only data-key credentials can supply a content key; every other credential type reaches
        // the throw below.
        if (credentials.IsDataKey)
        {
            // Data-key: mint a fresh random content key and wrap it to the user's public key.
            var publicKey = credentials.PublicKey;
            // The content key is 32 random bytes, generated anew on every call.
            var contentKey = NaClCrypto.RandomBytes(32);
            // Sealed to the user's public key; holding only the public half, this side can produce
            // the sealed copy but cannot open it.
            var sealed_ = NaClCrypto.EncryptForPublicKey(contentKey, publicKey);
            // The wrapped payload is one byte longer than the sealed box: a single zero byte
            // followed by the sealed bytes, in that order.
            var wrapped = new byte[sealed_.Length + 1];
            wrapped[0] = 0;
            Buffer.BlockCopy(sealed_, 0, wrapped, 1, sealed_.Length);
            return (contentKey, wrapped);
        }

        throw new InvalidOperationException("Auth V3 machine credentials are missing content-key material.");
    }

    /// <summary>
    /// Splitting with a null separator breaks on any whitespace and drops empty pieces, so "  Fix
    /// the\tbug " becomes "Fix the bug". A null, empty or all-whitespace title returns null so the
    /// caller picks the directory-based fallback.
    /// </summary>
    private static string? NormalizeWorkbenchTaskTitle(string? title)
    {
        var collapsed = string.Join(' ', (title ?? string.Empty).Split(
            (char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (collapsed.Length == 0)
        {
            return null;
        }

        // Titles over 80 characters are cut to 80, then trailing spaces are removed, so a cut
        // landing just after a word can leave 79 or fewer characters.
        return collapsed.Length <= 80
            ? collapsed
            : collapsed[..80].TrimEnd();
    }

    /// <summary>
    /// Used for both request bodies and response parsing. Response records name their fields
    /// explicitly, so the camel-case policy mainly affects outgoing anonymous objects, and
    /// WhenWritingNull applies only when writing.
    /// </summary>
    private static readonly JsonSerializerOptions PostJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// POST /v1/sessions/import's per-session result.
    /// </summary>
    private sealed record ImportSessionResponse(
        [property: JsonPropertyName("sessionId")] string SessionId,
        [property: JsonPropertyName("created")] bool Created);
    /// <summary>
    /// The list endpoint wraps rows in "items"; only each row's tag is read.
    /// </summary>
    private sealed record SessionListResponse(
        [property: JsonPropertyName("items")] IReadOnlyList<SessionListRow> Sessions);
    private sealed record SessionListRow(
        [property: JsonPropertyName("tag")] string Tag);

    /// <summary>
    /// Public because the public EnsureImportedProjectAsync returns it directly to callers.
    /// </summary>
    public sealed record ImportProjectEnsureResult(
        [property: JsonPropertyName("projectId")] string ProjectId,
        [property: JsonPropertyName("created")] bool Created);

    /// <summary>
    /// If "items" is absent, Projects deserializes as null, and the catalog method turns that into
    /// an empty list.
    /// </summary>
    private sealed record ProjectListResponse(
        [property: JsonPropertyName("items")] ProjectListItem[] Projects);
    private sealed record ProjectListItem(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("origin")] string Origin,
        [property: JsonPropertyName("importSourceKey")] string? ImportSourceKey);

    /// <summary>
    /// The workspace list is read from the same "items" wrapper shape as projects.
    /// </summary>
    private sealed record WorkspaceListResponse(
        [property: JsonPropertyName("items")] WorkspaceListItem[] Workspaces);
    private sealed record WorkspaceListItem(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("projectId")] string ProjectId,
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("cwd")] string Cwd);

    /// <summary>
    /// Only the new session's id and sequence are read from the create response; any other fields
    /// are ignored.
    /// </summary>
    private sealed record CreateSessionResponse(
        [property: JsonPropertyName("session")] SessionRow Session);
    /// <summary>
    /// Seq is passed unchanged into the returned SessionDescriptor.
    /// </summary>
    private sealed record SessionRow(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("seq")] int Seq
    );
}
