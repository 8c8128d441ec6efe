/*
 * Declares the JSON request bodies and internal result records that the bundled local runtime uses
 * for key-value mutations, MCP session resolution and resuming code sessions. Request fields are
 * nullable, so properties missing from the incoming JSON bind as null rather than failing.
 * KvMutateBody and StartCodeSessionBody are partial here, so their members are declared elsewhere
 * in the class.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Cli;
using Dramenex.Daemon;
using Dramenex.Daemon.Mcp;
using Dramenex.Extensions.Abstractions;
using Dramenex.Hosting.Abstractions;
using Dramenex.LiteRt;
using Dramenex.Roaming;
using Dramenex.Wire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.WebUtilities;
using ModelContextProtocol.Client;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial record KvMutateBody(
        IReadOnlyList<KvMutateItem>? Mutations);

    /// <summary>
    /// One entry in KvMutateBody.Mutations; Version is nullable, so an entry may carry no version
    /// at all.
    /// </summary>
    private sealed record KvMutateItem(
        string Key,
        string Value,
        int? Version);

    /// <summary>
    /// Outcome of resolving MCP settings: an optional session config, the credential bindings it
    /// needs, and an Error with an optional Detail that defaults to null so callers may leave it
    /// out.
    /// </summary>
    private sealed record SecureMcpResolution(
        McpSessionConfig? Config,
        IReadOnlyList<McpCredentialBinding> CredentialBindings,
        string? Error,
        string? Detail = null);

    /// <summary>
    /// Pairs a provider account id with the capability it is bound to for an MCP session.
    /// </summary>
    private sealed record McpCredentialBinding(
        string ProviderAccountId,
        string Capability);

    /// <summary>
    /// Nested under the workbench_recovery property of ResumeCodeSessionBody; only scope_digest is
    /// read from it.
    /// </summary>
    private sealed record WorkbenchRecoveryReviewBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("scope_digest")] string? ScopeDigest);

    /// <summary>
    /// JsonPropertyName maps each snake_case JSON key onto its property, and mcp stays an unparsed
    /// JsonElement. The last three parameters default to null, so positional construction may omit
    /// them.
    /// </summary>
    private sealed record ResumeCodeSessionBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("cwd")] string? Cwd,
        [property: System.Text.Json.Serialization.JsonPropertyName("model")] string? Model,
        [property: System.Text.Json.Serialization.JsonPropertyName("reasoning_effort")] string? ReasoningEffort,
        [property: System.Text.Json.Serialization.JsonPropertyName("permission_mode")] string? PermissionMode,
        [property: System.Text.Json.Serialization.JsonPropertyName("runtime_mode")] string? RuntimeMode,
        [property: System.Text.Json.Serialization.JsonPropertyName("team_run")] StartCodeSessionTeamRunBody? TeamRun,
        [property: System.Text.Json.Serialization.JsonPropertyName("integration_account_id")] string? IntegrationAccountId,
        [property: System.Text.Json.Serialization.JsonPropertyName("provider_fallback_enabled")] bool? ProviderFallbackEnabled,
        [property: System.Text.Json.Serialization.JsonPropertyName("mcp")] JsonElement? Mcp,
        [property: System.Text.Json.Serialization.JsonPropertyName("session_purpose")] string? SessionPurpose = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("workbench_recovery")] WorkbenchRecoveryReviewBody? WorkbenchRecovery = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("fast_mode")] bool? FastMode = null);

    internal sealed partial record StartCodeSessionBody;
}
