/*
 * Turns the server's list of installed contribution tools into agent tools that each run by
 * calling back to the server. LoadAsync fetches the list once, filters the names, and captures the
 * server client, credentials and session, project and workspace ids in each tool's Execute
 * delegate. GetTools then returns that fixed list. When a tool needs confirmation, invoking it
 * first waits on a session permission request, then forwards the call and returns the server's raw
 * JSON text.
 */
using System.Text.Json;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Tools;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Persistence;

namespace Dramenex.Daemon.Sessions;

/// <summary>Daemon-host tool package for installed contribution tools.
/// The descriptors come from the server and are exposed through the
/// Code Agent tool provider contract.</summary>
public sealed class InstalledContributionToolProvider : ICodeAgentToolProvider
{
    /// <summary>
    /// Built once in LoadAsync and never changed afterwards.
    /// </summary>
    private readonly IReadOnlyList<ToolDefinition> _tools;
    private InstalledContributionToolProvider(IReadOnlyList<ToolDefinition> tools) { _tools = tools; }
    public IReadOnlyList<ToolDefinition> GetTools() => _tools;

    public static async Task<InstalledContributionToolProvider> LoadAsync(ServerApiClient server, Credentials credentials,
        string sessionId, string projectId, string workspaceId, IReadOnlySet<string> reservedToolNames, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(server); ArgumentNullException.ThrowIfNull(credentials); ArgumentNullException.ThrowIfNull(reservedToolNames);
        var tools = await server.ListInstalledContributionToolsAsync(credentials, sessionId, projectId, workspaceId, cancellationToken).ConfigureAwait(false);
        // Seeding the set with the reserved names keeps a server tool from shadowing a built-in
        // one. The ordinal comparer means names that differ only in case both count as distinct.
        var descriptors = new List<ToolDefinition>(); var published = new HashSet<string>(reservedToolNames, StringComparer.Ordinal);
        foreach (var item in tools)
        {
            // Invalid names and repeats are skipped silently, so the first server tool with a
            // given name wins.
            if (!ProjectToolRegistry.IsValidToolName(item.ToolId) || !published.Add(item.ToolId)) continue;
            // Clone gives the schema a lifetime independent of the response document.
            // RequiresConfirmation drives both the read-only flag and the effect kind.
            descriptors.Add(new ToolDefinition { Name = item.ToolId, Description = item.Description,
                ParametersSchema = item.InputSchema.Clone(), ReadOnly = !item.RequiresConfirmation,
                Effect = item.RequiresConfirmation ? ToolEffectKind.WorkspaceWrite : ToolEffectKind.ReadOnly,
                TitleFactory = _ => item.Title,
                Execute = (input, context) => InvokeAsync(server, credentials, item, input, sessionId, projectId, workspaceId, context) });
        }
        return new InstalledContributionToolProvider(descriptors);
    }

    private static async Task<string> InvokeAsync(ServerApiClient server, Credentials credentials,
        InstalledContributionToolDto tool, JsonElement input, string sessionId, string projectId,
        string workspaceId, ToolCallContext context)
    {
        if (tool.RequiresConfirmation)
        {
            // The id joins tool id, turn id (empty when null) and Unix milliseconds, so two calls
            // of one tool in one turn differ only by their timestamp.
            var decision = (await context.Session.WaitPermissionAsync(new PermissionRequest
            {
                Id = $"code:{tool.ToolId}:{context.TurnId ?? string.Empty}:{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
                ToolName = tool.ToolId, Description = tool.Title, Input = ToDictionary(input), AgentId = context.AgentId,
                TurnId = context.TurnId, IsOrchestrated = context.IsOrchestrated
            }, context.CancellationToken).ConfigureAwait(false)).Decision;
            // Only Deny and Abort stop the call; every other decision goes on to the server.
            if (decision is PermissionDecision.Deny or PermissionDecision.Abort) throw new InvalidOperationException("extension tool " + tool.ToolId + " denied");
        }
        var result = await server.InvokeInstalledContributionToolAsync(credentials, tool, input, sessionId, projectId, workspaceId, context.CancellationToken).ConfigureAwait(false);
        return result.GetRawText();
    }

    private static IReadOnlyDictionary<string, object?> ToDictionary(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object) return new Dictionary<string, object?>();
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Integral numbers become long and others double, so 3 maps to 3L and 3.5 to 3.5. Arrays
        // and objects stay as raw JSON text, and a repeated property name keeps its last value.
        foreach (var property in input.EnumerateObject()) result[property.Name] = property.Value.ValueKind switch
        {
            JsonValueKind.String => property.Value.GetString(),
            JsonValueKind.Number => property.Value.TryGetInt64(out var integer) ? integer : property.Value.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => property.Value.GetRawText()
        };
        return result;
    }
}
