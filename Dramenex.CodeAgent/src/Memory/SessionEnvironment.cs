using System.Text.RegularExpressions;

namespace Dramenex.CodeAgent.Memory;

/// <summary>
/// Maps an agent <em>session</em> to its persistent environment: a <see cref="WorkspaceEnvironmentStore"/>
/// and a <see cref="ProjectSecretsVault"/> rooted under the Dramenex home, both keyed by the
/// session id rather than the repo scope.
/// </summary>
public static class SessionEnvironment
{
    /// <summary>
    /// Each run of disallowed characters becomes a single '_', e.g. "a  //b" becomes "a_b".
    /// </summary>
    private static readonly Regex SessionIdSanitize = new(@"[^A-Za-z0-9._-]+", RegexOptions.Compiled);

    /// <summary>The secrets-vault scope id for a session: <c>session.{sanitized-id}</c>.</summary>
    public static string VaultScopeId(string sessionId) => $"session.{SanitizeSessionId(sessionId)}";

    /// <summary>
    /// The session's environment directory: <c>{dramenexHomeDir}/session-env/{sanitized-id}</c>.
    /// </summary>
    public static string EnvironmentDir(string dramenexHomeDir, string sessionId)
    {
        var home = Path.GetFullPath(dramenexHomeDir);
        var sanitized = SanitizeSessionId(sessionId);
        return Path.Combine(home, "session-env", sanitized);
    }

    /// <summary>
    /// Session ids get path-unsafe chars squashed. The <c>session.</c> vault-scope prefix keeps
    /// session scopes apart from other scope ids; caller-supplied session ids that collide
    /// post-sanitization share one store.
    /// </summary>
    public static string SanitizeSessionId(string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        // Trimming first keeps surrounding whitespace from turning into leading or trailing
        // underscores.
        var s = SessionIdSanitize.Replace(sessionId.Trim(), "_");
        // Cap the length to avoid Windows path-length issues.
        s = s.Length <= 120 ? s : s[..120];
        // A name made only of dots would resolve to a parent directory, not a session folder.
        if (string.IsNullOrWhiteSpace(s) || s.Trim('.').Length == 0)
        {
            throw new ArgumentException("sessionId sanitizes to empty.", nameof(sessionId));
        }

        return s;
    }

    /// <summary>
    /// Builds the session's <see cref="WorkspaceEnvironmentStore"/>, or <c>null</c> when there is
    /// no usable Dramenex home (nothing safe to persist under).
    /// </summary>
    public static WorkspaceEnvironmentStore? TryCreateStore(string? dramenexHomeDir, string? sessionId)
    {
        var home = ResolveHome(dramenexHomeDir);
        // A blank session id returns null here instead of letting SanitizeSessionId throw.
        if (home is null || string.IsNullOrWhiteSpace(sessionId))
        {
            return null;
        }

        return new WorkspaceEnvironmentStore(EnvironmentDir(home, sessionId));
    }

    /// <summary>
    /// Builds the session's <see cref="ProjectSecretsVault"/>, or <c>null</c> when there is no
    /// usable Dramenex home.
    /// </summary>
    public static ProjectSecretsVault? TryCreateVault(string? dramenexHomeDir, string? sessionId)
    {
        var home = ResolveHome(dramenexHomeDir);
        if (home is null || string.IsNullOrWhiteSpace(sessionId))
        {
            return null;
        }

        return new ProjectSecretsVault(home, VaultScopeId(sessionId));
    }

    /// <summary>
    /// Loads the session's persisted non-secret values (empty when unavailable).
    /// </summary>
    public static IReadOnlyDictionary<string, string> LoadValues(string? dramenexHomeDir, string? sessionId)
    {
        var store = TryCreateStore(dramenexHomeDir, sessionId);
        // The fallback dictionary ignores case, matching the session overlay's key comparison.
        return store?.LoadValues(out _)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private static string? ResolveHome(string? dramenexHomeDir)
    {
        if (string.IsNullOrWhiteSpace(dramenexHomeDir))
        {
            return null;
        }
        try
        {
            // GetFullPath throws on malformed paths; any failure becomes "no home", so callers get
            // null instead of an exception.
            return Path.GetFullPath(dramenexHomeDir.Trim());
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Session-scoped injected-environment overlay: a per-<em>session</em> sibling of
/// <see cref="InjectedToolEnvironment"/>. Session tools (the file tools and the orchestrator)
/// merge <see cref="Snapshot"/> after the shell's inherited environment so a session-scoped env
/// reaches every tool without changing the shell API.
///
/// Distinct from <see cref="InjectedToolEnvironment"/> — never mixes session env into the
/// repo-scoped overlay. Thread-safe: concurrent tool invocations share the overlay.
/// </summary>
public sealed class SessionToolEnvironment
{
    /// <summary>
    /// Names are case-insensitive, so "Path" and "PATH" are one entry.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string>
        _injected =
            new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Injects or replaces an environment variable for session tools and the orchestrator.</summary>
    public void Inject(string name, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(value);
        // Names are trimmed, so " FOO " replaces "FOO". Values are kept as given, and empty is
        // allowed.
        _injected[name.Trim()] = value;
    }

    /// <summary>Returns <c>true</c> when <paramref name="name"/> is currently injected.</summary>
    public bool Contains(string name) =>
        !string.IsNullOrWhiteSpace(name) && _injected.ContainsKey(name.Trim());

    /// <summary>Current overlay as a defensive copy (safe to enumerate while others inject).</summary>
    public IReadOnlyDictionary<string, string> Snapshot() =>
        new Dictionary<string, string>(_injected, StringComparer.OrdinalIgnoreCase);

    /// <summary>Names currently injected (for diagnostics).</summary>
    public IReadOnlyCollection<string> Names => _injected.Keys.ToArray();
}
