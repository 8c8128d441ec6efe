/*
 * Defines two immutable records: a view of an MCP server with its source, launch details, consent
 * and settings, and a workflow grant pairing a daemon server config with its provider account and
 * revision.
 */
using System.Collections.Generic;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// Record equality compares the list and dictionary members by reference, so two views holding
/// equal contents in separate collections are not equal.
/// </summary>
internal sealed record McpServerView(
    string Id,
    string Name,
    string Source,
    string SourceName,
    string SourceVersion,
    string SourceDigest,
    string ProposalDigest,
    string Transport,
    string? Command,
    IReadOnlyList<string> Args,
    string? Url,
    IReadOnlyList<string> ConfiguredEnv,
    bool Enabled,
    int Revision,
    string ConsentedBy,
    long ConsentedAt,
    long? DisabledAt)
{
    /// <summary>
    /// These init-only collections default to empty rather than null, so callers that omit them can
    /// enumerate without null checks.
    /// </summary>
    public IReadOnlyList<string> ConfiguredHeaders { get; init; } = [];
    public IReadOnlyList<McpServerSetting> EnvironmentSettings { get; init; } = [];
    public IReadOnlyList<McpServerSetting> HeaderSettings { get; init; } = [];
    public IReadOnlyList<McpProviderResourceBinding> ProviderBindings { get; init; } = [];
    public IReadOnlyDictionary<string, string> ProviderAccounts { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<McpServerArgumentSetting> ArgumentSettings { get; init; } = [];
}

internal sealed record WorkflowMcpServerGrant(
    string SourceId,
    string ProviderAccountId,
    string Name,
    Dramenex.Daemon.Mcp.McpServerConfig Config,
    string ProposalDigest,
    int Revision);
