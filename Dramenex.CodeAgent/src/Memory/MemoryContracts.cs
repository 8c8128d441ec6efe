namespace Dramenex.CodeAgent.Memory;

/// <summary>
/// Discriminates what kind of entity an entity-canonical digest candidate
/// refers to.
/// </summary>
public static class SessionDigestEntityTypes
{
    /// <summary>
    /// These values are kebab-case, unlike the snake_case of SessionDigestTiers and
    /// TurnMemorySkipReasons; each set keeps its own spelling.
    /// </summary>
    public const string SessionFact = "session-fact";
    public const string CodeNote = "code-note";
}

/// <summary>
/// Operator review state on entity-canonical digest candidates.
/// </summary>
public static class SessionDigestCandidateStatuses
{
    /// <summary>
    /// These are stored as plain strings, so nothing in the type keeps a value to these three.
    /// </summary>
    public const string Proposed = "proposed";
    public const string Accepted = "accepted";
    public const string Rejected = "rejected";
}

/// <summary>
/// Reasons the per-turn memory selector short-circuited or failed without
/// running a hybrid search. Surfaced verbatim so operator drill-in can tell
/// "we intentionally skipped" from "we tried and got nothing".
/// </summary>
public static class TurnMemorySkipReasons
{
    /// <summary>
    /// The submission was a queued continuation (steering drain) rather than
    /// an explicit user prompt. The original turn already ran the selector;
    /// re-running it here would either duplicate the in-context packs or
    /// pull in fresh RAG hits the model is not ready to process.
    /// </summary>
    public const string Continuation = "continuation";

    /// <summary>The user prompt was blank or whitespace.</summary>
    public const string EmptyQuery = "empty_query";

    /// <summary>The selector ran but the hybrid-memory feature is disabled
    /// in this host.</summary>
    public const string RagDisabled = "rag_disabled";

    /// <summary>Hybrid search returned no items.</summary>
    public const string NoHits = "no_hits";

    /// <summary>The selector or the underlying hybrid search threw.</summary>
    public const string Error = "error";
}

/// <summary>
/// Stable string constants for the <c>kind</c> field on each in-context
/// memory entry surfaced on <see cref="CodeAgentAppendInContextMemoryPayload"/>
/// and on the persisted bubble list. Operator drill-in UIs filter on these
/// values to pick out RAG hits vs. memory packs vs. extension skills.
/// </summary>
public static class InContextMemoryKinds
{
    /// <summary>
    /// Structured memory pack from a memory extension or the Code Agent memory file.
    /// Payload: { Content, Slug?, Source? }.
    /// </summary>
    public const string MemoryPack = "memory_pack";

    /// <summary>
    /// A file from the project's .dramenex/rules or .dramenex/skills directories that the
    /// Code Agent loaded into context. Payload: { Path, Category }.
    /// </summary>
    public const string ProjectFile = "project_file";

    /// <summary>
    /// Hydrated content from an extension skill (addendum).
    /// Payload: { ExtensionId, SkillId, ContentLength, TokenCountEstimate }.
    /// </summary>
    public const string ExtensionSkill = "extension_skill";

    /// <summary>
    /// A single hybrid-search hit. Payload: { SourceKind, Title, Snippet,
    /// ItemId, RawScore }.
    /// </summary>
    public const string RagHit = "rag_hit";
}

/// <summary>
/// Coarse presence classification of a detected memory item. Used by
/// in-context memory surfaces to show a missing/empty/present chip.
/// </summary>
public enum MemoryItemState
{
    /// <summary>The item exists and has non-blank content.</summary>
    Present = 0,
    /// <summary>The item was found but carries no usable content.</summary>
    Empty = 1,
    /// <summary>The item is expected (or was referenced) but not on disk.</summary>
    Missing = 2,
}

/// <summary>
/// Which atomic scope an agent-authored memory entry targets. Routes to a
/// distinct RAG surface so per-turn recall can filter by reach.
/// </summary>
public enum AgentMemoryScope
{
    /// <summary>Preferences and habits broadly applicable to this user.</summary>
    User = 0,
    /// <summary>This specific project (one workspace).</summary>
    Workspace = 1,
    /// <summary>A portfolio of related workspaces the user works on together.</summary>
    Project = 2,
    /// <summary>This conversation only — auto-clearable on session archive.</summary>
    Session = 3,
}

/// <summary>
/// Where a resolved workspace-memory file landed during precedence walking.
/// Diagnostics surface tells the operator which root won each slot and why,
/// without re-running resolution against the kernel.
/// </summary>
public enum WorkspaceMemoryRootKind
{
    /// <summary><c>/memories/codeAgent/&lt;workspaceId&gt;/</c> on the
    /// repo-local virtual filesystem (default per-workspace override).</summary>
    RepoDefault = 0,

    /// <summary><c>/memories/codeAgent/_default_/</c> on the repo-local
    /// virtual filesystem — the lowest-priority workspace fallback.</summary>
    UserFallback = 1,

    /// <summary><c>/memories/codeAgent/&lt;workspaceId&gt;/</c> on the
    /// codeAgent-data per-workspace override tree.</summary>
    RepoOverride = 2,

    /// <summary><c>/memories/codeAgent/_default_/</c> on the codeAgent-data
    /// fallback tree.</summary>
    UserOverride = 3,

    /// <summary>Operator-configured absolute path resolved on the host
    /// filesystem with no virtual counterpart.</summary>
    UserPath = 4,

    /// <summary>Project-shared memory: when discovered, REPLACES all of the
    /// other slots above for this turn. The exclusivity invariant is what
    /// makes "one folder per project knowledge" deterministic.</summary>
    ProjectShared = 5,
}

/// <summary>
/// These statuses describe a digest, while SessionDigestCandidateStatuses describes a candidate's
/// review; the two sets are separate.
/// </summary>
public static class SessionDigestStatuses
{
    public const string Draft = "draft";
    public const string Idle = "idle";
}

/// <summary>
/// Durable facts and the per-session summary are separate tiers; the values are snake_case.
/// </summary>
public static class SessionDigestTiers
{
    public const string DurableFact = "durable_fact";
    public const string SessionSummary = "session_summary";
}
