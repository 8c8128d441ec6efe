/*
 * Builds the browser tools for one account, machine and agent session. Each tool is a
 * ToolDefinition whose Execute delegate reads its JSON arguments, checks that the call's session
 * matches the constructor's session, and forwards to BrowserSessionManager with the three scope
 * identifiers. browser_open first obtains a control grant, either reusing one the manager already
 * holds or asking the user through a permission request and registering a time-limited grant.
 * browser_screenshot writes the image under a per-session folder named by a SHA-256 hash, adds it
 * to the call's artifacts, then prunes that folder by count and age.
 */
using System.Text.Json;
using Dramenex.Daemon.Browser;
using Dramenex.CodeAgent;

namespace Dramenex.Daemon.Sessions;

/// <summary>Exposes host-owned browser runtime controls as ordinary agent tools.</summary>
public sealed class BrowserToolProvider
{
    /// <summary>
    /// PruneArtifacts keeps only the 50 most recently written screenshot files in each session
    /// folder and deletes the rest.
    /// </summary>
    private const int MaxBrowserArtifactsPerSession = 50;
    /// <summary>
    /// Files last written more than seven days ago are deleted even when the folder holds fewer
    /// than 50.
    /// </summary>
    private static readonly TimeSpan BrowserArtifactRetention = TimeSpan.FromDays(7);

    private readonly BrowserSessionManager _manager;
    private readonly string _accountId;
    private readonly string _machineId;
    /// <summary>
    /// Tool calls are rejected unless the call context's session id equals this value. Its hash
    /// also names the screenshot folder.
    /// </summary>
    private readonly string _dramenexSessionId;

    /// <summary>
    /// The three identifiers are trimmed and must not be blank. The manager is stored without a
    /// null check.
    /// </summary>
    public BrowserToolProvider(BrowserSessionManager manager, string accountId, string machineId, string dramenexSessionId)
    {
        _manager = manager;
        // For example, " acct1 " is stored as "acct1", while "   " throws an ArgumentException
        // whose parameter name is accountId.
        _accountId = RequireIdentifier(accountId, nameof(accountId));
        _machineId = RequireIdentifier(machineId, nameof(machineId));
        _dramenexSessionId = RequireIdentifier(dramenexSessionId, nameof(dramenexSessionId));
    }

    /// <summary>
    /// Each call returns a new provider with thirteen tool definitions. Every tool gets the same
    /// property schema; only the required list differs between tools.
    /// </summary>
    public ICodeAgentToolProvider Build() => new StaticCodeAgentToolProvider(
    [
        Tool("browser_list_sessions", "List Dramenex-owned browser sessions for this agent session.", readOnly: true, Schema("browser_list_sessions"),
            async (_, ctx) =>
            {
                // ListSessions may return sessions from any scope, so the results are filtered
                // down to entries whose account, machine and session ids all match ordinally.
                EnsureSession(ctx);
                return JsonSerializer.Serialize(_manager.ListSessions().Where(IsScoped));
            }),
        Tool("browser_open", "Open a host-owned isolated browser session. kind defaults to 'dramenex'; use 'managed-chrome' for a separate persistent Chrome profile.", readOnly: false, Schema("browser_open"), async (args, ctx) =>
        {
            EnsureSession(ctx);
            // A missing kind means "dramenex", and matching ignores case. Any other value throws
            // before the user is prompted.
            var kind = (GetOptionalString(args, "kind") ?? "dramenex").ToLowerInvariant() switch
            {
                "dramenex" => BrowserSessionKind.Dramenex,
                "managed-chrome" => BrowserSessionKind.ManagedChrome,
                _ => throw new ArgumentException("Browser argument 'kind' must be 'dramenex' or 'managed-chrome'.")
            };
            // The grant is obtained before creation, so a denied or aborted permission throws and
            // CreateAsync is never reached.
            var grant = await EnsureControlGrantAsync(kind, ctx).ConfigureAwait(false);
            var info = await _manager.CreateAsync(new BrowserSessionRequest(
                    _accountId,
                    _machineId,
                    _dramenexSessionId,
                    kind,
                    grant,
                    GetOptionalString(args, "initialUrl")),
                ctx.CancellationToken).ConfigureAwait(false);
            return JsonSerializer.Serialize(info);
        }),
        Tool("browser_tabs", "List tabs in an owned browser session.", readOnly: true, Schema("browser_tabs", ["browserSessionId"]), async (args, ctx) =>
            JsonSerializer.Serialize(await _manager.ListTabsAsync(SessionId(args, ctx), _accountId, _machineId, _dramenexSessionId, ctx.CancellationToken).ConfigureAwait(false))),
        // Tab/navigation/input controls mutate an authorized browser rather than only observe it.
        Tool("browser_new_tab", "Create a tab in an owned browser session.", readOnly: false, Schema("browser_new_tab", ["browserSessionId"]), async (args, ctx) =>
            JsonSerializer.Serialize(await _manager.NewTabAsync(SessionId(args, ctx), _accountId, _machineId, _dramenexSessionId, GetOptionalString(args, "url"), ctx.CancellationToken, BrowserControlOwner.Agent).ConfigureAwait(false))),
        Tool("browser_close_tab", "Close one tab in an owned browser session.", readOnly: false, Schema("browser_close_tab", ["browserSessionId", "tabId"]), async (args, ctx) =>
        {
            // A tabId that is missing, not a string or blank throws before the manager is called.
            await _manager.CloseTabAsync(SessionId(args, ctx), _accountId, _machineId, _dramenexSessionId, GetString(args, "tabId"), ctx.CancellationToken, BrowserControlOwner.Agent).ConfigureAwait(false);
            return "Tab closed.";
        }),
        Tool("browser_navigate", "Navigate an owned tab to an allowed URL.", readOnly: false, Schema("browser_navigate", ["browserSessionId", "tabId", "url"]), async (args, ctx) =>
        {
            await _manager.NavigateAsync(SessionId(args, ctx), _accountId, _machineId, _dramenexSessionId, GetString(args, "tabId"), GetString(args, "url"), ctx.CancellationToken, BrowserControlOwner.Agent).ConfigureAwait(false);
            return "Navigation completed.";
        }),
        Tool("browser_snapshot", "Semantic-first browser observation. mode=auto uses a compact CDP accessibility tree and falls back to bounded text; use text for plain text, and browser_screenshot when visual layout, canvas, or poor accessibility requires vision.", readOnly: true, Schema("browser_snapshot", ["browserSessionId", "tabId"]), async (args, ctx) =>
            JsonSerializer.Serialize(await _manager.SnapshotAsync(SessionId(args, ctx), _accountId, _machineId, _dramenexSessionId, GetString(args, "tabId"), ctx.CancellationToken, GetOptionalString(args, "mode") ?? "auto").ConfigureAwait(false))),
        Tool("browser_screenshot", "Capture a bounded PNG artifact from an owned tab. The result is also attached to the next vision-capable model call.", readOnly: true, Schema("browser_screenshot", ["browserSessionId", "tabId"]), async (args, ctx) =>
        {
            // SessionId checks the call's session first, so a mismatched context throws before any
            // capture takes place.
            var image = await _manager.ScreenshotAsync(SessionId(args, ctx), _accountId, _machineId, _dramenexSessionId, GetString(args, "tabId"), ctx.CancellationToken).ConfigureAwait(false);
            // With no home directory, artifacts go under a "dramenex" folder in the system temp
            // path.
            var home = ctx.DramenexHomeDir ?? Path.Combine(Path.GetTempPath(), "dramenex");
            // Hashing the session id gives a folder name of 64 lowercase hex characters, so path
            // separators or dots in the id cannot change where files land.
            var directory = Path.Combine(home, "browser-artifacts", SafePathPart(_dramenexSessionId));
            Directory.CreateDirectory(directory);
            // Any media type other than image/jpeg, compared without regard to case, is saved with
            // a .png extension.
            var extension = image.MediaType.Equals("image/jpeg", StringComparison.OrdinalIgnoreCase) ? ".jpg" : ".png";
            // A millisecond timestamp plus a 32-digit GUID keeps file names from colliding when
            // captures run close together. The browser-screenshot- prefix is the pattern
            // PruneArtifacts matches.
            var path = Path.Combine(directory, $"browser-screenshot-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}{extension}");
            await File.WriteAllBytesAsync(path, image.Bytes, ctx.CancellationToken).ConfigureAwait(false);
            var extension2 = image.MediaType.Equals("image/jpeg", StringComparison.OrdinalIgnoreCase) ? ".jpg" : ".png";
            // The display name defaults to browser-screenshot-{tabId} plus the extension. A
            // supplied name only labels the artifact; the file on disk keeps the generated path.
            var fileName = ResolveArtifactName(GetOptionalString(args, "name"), image.MediaType, $"browser-screenshot-{image.TabId}{extension2}");
            ctx.Artifacts.Add(new CodeAgentToolArtifact(path, image.MediaType, fileName, image.Width, image.Height));
            // Pruning runs after the write, so the new file is the newest and is never removed by
            // the count limit.
            PruneArtifacts(directory);
            return JsonSerializer.Serialize(new { path, mediaType = image.MediaType, width = image.Width, height = image.Height, tabId = image.TabId });
        }),
        Tool("browser_click", "Click an owned-tab locator. Use CSS selectors or the semantic selector hint emitted by browser_snapshot, such as role=button[name=\"Submit\"].", readOnly: false, Schema("browser_click", ["browserSessionId", "tabId", "selector"]), async (args, ctx) =>
        {
            await _manager.ClickAsync(SessionId(args, ctx), _accountId, _machineId, _dramenexSessionId, GetString(args, "tabId"), GetString(args, "selector"), ctx.CancellationToken, BrowserControlOwner.Agent).ConfigureAwait(false);
            return "Click completed.";
        }),
        Tool("browser_fill", "Fill an owned-tab locator. Use CSS selectors or a browser_snapshot semantic selector hint such as role=textbox[name=\"Email\"].", readOnly: false, Schema("browser_fill", ["browserSessionId", "tabId", "selector", "value"]), async (args, ctx) =>
        {
            await _manager.FillAsync(SessionId(args, ctx), _accountId, _machineId, _dramenexSessionId, GetString(args, "tabId"), GetString(args, "selector"), GetString(args, "value"), ctx.CancellationToken, BrowserControlOwner.Agent).ConfigureAwait(false);
            return "Fill completed.";
        }),
        Tool("browser_press", "Press a key on an owned-tab locator. Use CSS selectors or a browser_snapshot semantic selector hint such as role=textbox[name=\"Search\"].", readOnly: false, Schema("browser_press", ["browserSessionId", "tabId", "selector", "key"]), async (args, ctx) =>
        {
            await _manager.PressAsync(SessionId(args, ctx), _accountId, _machineId, _dramenexSessionId, GetString(args, "tabId"), GetString(args, "selector"), GetString(args, "key"), ctx.CancellationToken, BrowserControlOwner.Agent).ConfigureAwait(false);
            return "Key press completed.";
        }),
        Tool("browser_scroll", "Scroll an owned tab using page-scoped virtual input.", readOnly: false, Schema("browser_scroll", ["browserSessionId", "tabId", "deltaX", "deltaY"]), async (args, ctx) =>
        {
            // Both deltas are required and must be JSON numbers that fit in an Int32.
            await _manager.ScrollAsync(SessionId(args, ctx), _accountId, _machineId, _dramenexSessionId, GetString(args, "tabId"), GetInt(args, "deltaX"), GetInt(args, "deltaY"), ctx.CancellationToken, BrowserControlOwner.Agent).ConfigureAwait(false);
            return "Scroll completed.";
        }),
        Tool("browser_close", "Close an owned browser session and its process lease.", readOnly: false, Schema("browser_close", ["browserSessionId"]), async (args, ctx) =>
        {
            // Closing goes through the manager with the agent as owner, the same as every other
            // mutating tool here.
            await _manager.CloseAsync(SessionId(args, ctx), _accountId, _machineId, _dramenexSessionId, ctx.CancellationToken, BrowserControlOwner.Agent).ConfigureAwait(false);
            return "Browser session closed.";
        })
    ]);

    /// <summary>
    /// Grants agent-initiated browser creation only after a human permission decision.
    /// The grant is short-lived and only covers the current Dramenex agent/session.
    /// </summary>
    private async Task<BrowserGrant> EnsureControlGrantAsync(BrowserSessionKind kind, ToolCallContext ctx)
    {
        // An existing grant is reused only if it allows control and its Kind equals the requested
        // kind. Otherwise the user is prompted again.
        var existing = _manager.GetGrant(_accountId, _machineId, _dramenexSessionId, kind);
        if (existing is not null && existing.CanControl && existing.Kind == kind)
        {
            return existing;
        }

        // The request id joins the session id and the current Unix time in milliseconds. The Input
        // map tells the user that both view and control are being requested.
        var answer = await ctx.Session.WaitPermissionAsync(new PermissionRequest
        {
            Id = $"browser:open:{_dramenexSessionId}:{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
            ToolName = "browser_open",
            Description = kind == BrowserSessionKind.ManagedChrome
                ? "Open and control a separate Dramenex-managed Chrome profile"
                : "Open and control an isolated Dramenex Browser session",
            Input = new Dictionary<string, object?>
            {
                ["kind"] = kind == BrowserSessionKind.ManagedChrome ? "managed-chrome" : "dramenex",
                ["view"] = true,
                ["control"] = true
            },
            AgentId = ctx.AgentId,
            TurnId = ctx.TurnId,
            IsOrchestrated = ctx.IsOrchestrated
        }, ctx.CancellationToken).ConfigureAwait(false);

        // Deny and Abort both throw. For example, a reason of "not now" gives "browser_open
        // denied: not now.", and a null reason gives "browser_open denied by user."
        if (answer.Decision is PermissionDecision.Deny or PermissionDecision.Abort)
        {
            throw new InvalidOperationException("browser_open denied" + (answer.Reason is null ? " by user." : $": {answer.Reason}."));
        }

        // AllowForSession gives a 12-hour grant, and any other allowing decision gives 5 minutes.
        // For example, a grant issued at 10:00 with a single allow expires at 10:05.
        var duration = answer.Decision == PermissionDecision.AllowForSession ? TimeSpan.FromHours(12) : TimeSpan.FromMinutes(5);
        var grant = new BrowserGrant(_accountId, _machineId, _dramenexSessionId, DateTimeOffset.UtcNow.Add(duration), CanView: true, CanControl: true, Kind: kind);
        // Registering the grant lets later browser_open calls of the same kind skip the prompt for
        // as long as GetGrant keeps returning it with control allowed.
        _manager.RegisterGrant(grant);
        return grant;
    }

    private void EnsureSession(ToolCallContext ctx)
    {
        // The match is exact and ordinal, so a different case, extra whitespace or a null context
        // session id all fail.
        if (!string.Equals(ctx.SessionId, _dramenexSessionId, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("Browser tool session does not match the trusted agent session.");
        }
    }

    /// <summary>
    /// Every tool that takes a browserSessionId goes through this method, so the session check
    /// always runs before the id is read.
    /// </summary>
    private string SessionId(JsonElement args, ToolCallContext ctx)
    {
        EnsureSession(ctx);
        return GetString(args, "browserSessionId"); // runtime id is not identity; manager revalidates it.
    }

    /// <summary>
    /// All three fields must match exactly, by ordinal comparison, for a session to be listed.
    /// </summary>
    private bool IsScoped(BrowserSessionInfo info) =>
        string.Equals(info.AccountId, _accountId, StringComparison.Ordinal)
        && string.Equals(info.MachineId, _machineId, StringComparison.Ordinal)
        && string.Equals(info.DramenexSessionId, _dramenexSessionId, StringComparison.Ordinal);

    private static ToolDefinition Tool(string name, string description, bool readOnly, JsonElement schema, Func<JsonElement, ToolCallContext, Task<string>> execute) =>
        new()
        {
            Name = name,
            Description = description,
            ReadOnly = readOnly,
            ParametersSchema = schema,
            Execute = execute
        };

    /// <summary>
    /// additionalProperties false tells schema validators to reject keys outside the shared list.
    /// The default values for kind and mode are advertised here, but the handlers apply their own
    /// fallbacks.
    /// </summary>
    private static JsonElement Schema(string name, IReadOnlyList<string>? required = null) => JsonSerializer.SerializeToElement(new
    {
        type = "object",
        additionalProperties = false,
        properties = new Dictionary<string, object?>
        {
            ["browserSessionId"] = new { type = "string" },
            ["tabId"] = new { type = "string" },
            ["name"] = new { type = "string", maxLength = 128, description = "Optional image artifact filename, such as before.png or after.png. Must match the captured image format." },
            ["url"] = new { type = "string" },
            ["initialUrl"] = new { type = "string" },
            ["kind"] = new { type = "string", @enum = new[] { "dramenex", "managed-chrome" }, @default = "dramenex" },
            ["mode"] = new { type = "string", @enum = new[] { "auto", "cdp", "text" }, @default = "auto" },
            ["selector"] = new { type = "string", description = "CSS selector or semantic selector emitted by browser_snapshot, e.g. role=button[name=\"Submit\"]" },
            ["value"] = new { type = "string" },
            ["key"] = new { type = "string" },
            ["deltaX"] = new { type = "integer" },
            ["deltaY"] = new { type = "integer" }
        },
        required = required ?? []
    });

    private static string GetString(JsonElement args, string name)
    {
        // Missing, non-string, empty and whitespace-only values all throw. A valid value is
        // returned as is, without trimming.
        if (!args.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new ArgumentException($"Browser argument '{name}' is required.");
        }

        return value.GetString()!;
    }

    /// <summary>
    /// Non-string values such as numbers or JSON null yield null instead of throwing. An empty
    /// string is returned unchanged, so kind "" lowercases to "" and hits the throwing switch arm.
    /// </summary>
    private static string? GetOptionalString(JsonElement args, string name) =>
        args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static int GetInt(JsonElement args, string name)
    {
        // A number with a fraction or outside the Int32 range fails TryGetInt32 and throws
        // ArgumentException.
        if (!args.TryGetProperty(name, out var value) || !value.TryGetInt32(out var result))
        {
            throw new ArgumentException($"Browser argument '{name}' is required.");
        }

        return result;
    }


    private static string RequireIdentifier(string value, string name) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A trusted browser scope identifier is required.", name) : value.Trim();

    internal static string ResolveArtifactName(string? name, string mediaType, string fallback)
    {
        // A null name returns the fallback unchanged, while an empty string fails the length check
        // below.
        if (name is null) return fallback;
        // Only ASCII letters, digits, '-', '.' and '_' are allowed, with no leading dot and no
        // "..". For example, "before.png" passes and "../x.png" throws.
        if (name.Length is < 1 or > 128 || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_') || name.StartsWith('.') || name.Contains("..", StringComparison.Ordinal))
            throw new ArgumentException("Image artifact name must be a bounded filename.");
        // The extension is lowercased before mapping, so "shot.JPEG" maps to image/jpeg. An
        // unknown extension maps to null, which never equals a non-null media type.
        var expected = Path.GetExtension(name).ToLowerInvariant() switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", _ => null };
        // This comparison is ordinal and case-sensitive, so "after.png" with media type
        // "image/PNG" throws.
        if (expected != mediaType) throw new ArgumentException("Image artifact name must match the captured media type.");
        return name;
    }

    /// <summary>
    /// The value is UTF-8 encoded, hashed with SHA-256 and lowercased, so equal ids always map to
    /// the same folder.
    /// </summary>
    private static string SafePathPart(string value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    internal static void PruneArtifacts(string directory)
    {
        // The cutoff is compared against each file's UTC last-write time.
        var cutoff = DateTime.UtcNow - BrowserArtifactRetention;
        // Only top-level files with the screenshot prefix are considered, ordered from newest to
        // oldest.
        var files = new DirectoryInfo(directory).EnumerateFiles("browser-screenshot-*", SearchOption.TopDirectoryOnly).OrderByDescending(file => file.LastWriteTimeUtc).ToArray();
        // Files after the first 50 and files older than the cutoff are both deleted, and failures
        // are ignored. For example, with 60 files of which 3 of the newest 50 are stale, 10 plus 3
        // files are deleted.
        foreach (var file in files.Skip(MaxBrowserArtifactsPerSession).Concat(files.Where(file => file.LastWriteTimeUtc < cutoff)))
            try { file.Delete(); } catch { /* best-effort bounded cache */ }
    }
}
