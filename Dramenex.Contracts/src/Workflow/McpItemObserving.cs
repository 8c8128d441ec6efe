/*
 * Builds the catalog of trigger sources that workflows can subscribe to. Build always puts a fixed
 * platform source first, with two native-event collections, and then adds one source per installed
 * MCP server through DescribeMcp. A server that looks like GitHub gets a single pull-request
 * collection observed by snapshot diffs. Any other server gets one collection per tool that looks
 * like a list or search tool, and that tool's input-schema property paths are sorted into bind,
 * cursor and item properties by their last segment. IsSelectableChangeKind then accepts a change
 * kind only if it is supported and the collection's observation is not unsupported.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>One item an MCP server's state currently claims, with just enough shape to diff.</summary>
public sealed record McpObservedItem(
    // The item's stable identity.
    string Identity,
    // What changed relative to the last observation: item_added, item_updated, item_removed,
    // collection_changed.
    string ChangeKind,
    JsonElement Payload,
    // Opaque cursor for resuming from where a page ended; null when the server gives none.
    string? Cursor);

public static class TriggerCatalogBuilder
{
    // The source list: the platform's own events, then one source per installed MCP server.
    public static TriggerCatalogDocument Build(IReadOnlyList<InstalledMcpServer> servers)
    {
        // The platform source is created before the loop, so it is always the first entry, even
        // when no servers are installed.
        List<TriggerSourceDescriptor> sources =
        [
            new TriggerSourceDescriptor(
                "platform",
                "dramenex.events",
                "Dramenex platform events",
                "connected",
                [
                    new TriggerCollectionDescriptor(
                        "workflow.updated", "Workflow updated", "native_event",
                        ["item_added", "item_updated", "collection_changed"],
                        [], ["slug"], ["accountId", "workspaceId"],
                        ["workspaceId", "slug", "revision"], null, null),
                    new TriggerCollectionDescriptor(
                        "custom", "Custom workflow event", "native_event",
                        ["item_added", "collection_changed"],
                        [], ["eventType"], ["eventType"], ["eventType", "payload"], null, null)
                ],
                "platform")
        ];

        // Servers keep their input order, and an empty list yields a catalog holding only the
        // platform source.
        foreach (InstalledMcpServer server in servers)
        {
            sources.Add(DescribeMcp(server));
        }

        // The schedule options are the same on every call and do not depend on the servers.
        return new TriggerCatalogDocument(
            sources,
            new
            {
                catch_up = new[] { "skip", "catch_up", "fire_once" },
                overlap_policies = new[] { "skip", "queue", "replace" },
                timezone = "UTC"
            });
    }

    // Whether a collection can be selected as a trigger with the given change kind.
    public static bool IsSelectableChangeKind(
        TriggerCollectionDescriptor collection, string changeKind) =>
        collection.SupportedChangeKinds.Contains(changeKind, StringComparer.Ordinal) &&
        !string.Equals(collection.Observation, "unsupported", StringComparison.Ordinal);

    private static TriggerSourceDescriptor DescribeMcp(InstalledMcpServer server)
    {
        // GitHub detection runs before the tool heuristics, so a GitHub-like server never gets
        // per-tool collections, even if it has list_ tools.
        if (IsGithub(server))
        {
            return GithubPullRequests(server);
        }

        var collections = new List<TriggerCollectionDescriptor>();
        foreach (InstalledMcpTool tool in server.Tools)
        {
            // A server with no matching tools still yields a source, with an empty collection
            // list.
            if (!LooksLikeCollection(tool))
            {
                continue;
            }

            // A tool without an input schema has no properties, so it ends up with unsupported
            // observation and empty bind and item lists.
            IReadOnlyList<string> properties = tool.InputSchema is { } schema
                ? McpJsonSchemaProperties.Enumerate(schema, 4, 40)
                : Array.Empty<string>();
            bool hasCursor = properties.Any(IsCursorProperty);
            // SupportedChangeKinds is empty here, so IsSelectableChangeKind returns false for
            // every kind on these collections, even with cursor_delta. Each property lands in
            // exactly one of the bind or item lists. For example, properties owner, after and
            // title give bind [owner, after] and item [title].
            collections.Add(new TriggerCollectionDescriptor(
                Id: tool.Name,
                Label: Humanize(tool.Name),
                Observation: hasCursor ? "cursor_delta" : "unsupported",
                SupportedChangeKinds: [],
                SuggestedChangeKinds: [
                    "item_added",
                    "item_updated",
                    "item_removed",
                    "collection_changed"
                ],
                IdentityFields: [],
                BindProperties: properties.Where(
                    path => IsBindProperty(path) || IsCursorProperty(path)).ToArray(),
                ItemProperties: properties.Where(
                    path => !IsBindProperty(path) && !IsCursorProperty(path)).ToArray(),
                ListTool: tool.Name,
                Limitations: hasCursor
                    ? "Tool accepts a cursor or watermark, but this MCP has not declared stable item identity or change kinds. Pages after the cursor are not selectable as item_added."
                    : "Inferred from tool names only. This MCP has not declared a change stream, stable item identity, or cursor. item_added is a suggestion, not a reliable trigger."));
        }

        return new TriggerSourceDescriptor(
            "mcp", server.Id, server.DisplayName, server.Status, collections, "heuristic");
    }

    private static TriggerSourceDescriptor GithubPullRequests(InstalledMcpServer server)
    {
        // This picks the first tool whose name contains pull_request or pulls, ignoring case. If
        // there is none, the list-tool name falls back to list_pull_requests.
        InstalledMcpTool? pullsTool = server.Tools.FirstOrDefault(tool =>
            tool.Name.Contains("pull_request", StringComparison.OrdinalIgnoreCase) ||
            tool.Name.Contains("pulls", StringComparison.OrdinalIgnoreCase));

        // When no pulls tool or schema exists, the fallback parameters owner, repo and state yield
        // the bind list [owner, repo], because state is not a bind property.
        IReadOnlyList<string> parameters = pullsTool?.InputSchema is { } schema
            ? McpJsonSchemaProperties.Enumerate(schema, 4, 40)
            : new[] { "owner", "repo", "state" };
        // Observation is snapshot while the server is connected or connecting, but change kinds
        // are supported only when it is connected. A connecting server therefore shows the
        // collection with no selectable kind. DefaultIfEmpty keeps at least repo as a bind
        // property.
        return new TriggerSourceDescriptor(
            "mcp",
            server.Id,
            server.DisplayName,
            server.Status,
            [
                new TriggerCollectionDescriptor(
                    "pull_requests", "Pull requests",
                    (server.Status == "connected" || server.Status == "connecting")
                        ? "snapshot"
                        : "unsupported",
                    server.Status == "connected"
                        ? "item_added item_updated item_removed collection_changed".Split(' ')
                        : Array.Empty<string>(),
                    ["item_added"],
                    ["id", "number", "repository.name"],
                    parameters.Where(IsBindProperty).DefaultIfEmpty("repo").ToArray(),
                    ["id", "number", "title", "repository.name", "state"],
                    ListTool: pullsTool?.Name ?? "list_pull_requests",
                    Limitations: "GitHub MCP does not expose a native pull-request change stream. New PRs are inferred from snapshot diffs when item identity (id/number) is stable. This is not a webhook.")
            ],
            "github-pull-requests");
    }

    private static bool IsGithub(InstalledMcpServer server)
    {
        // Any one of three case-insensitive checks is enough: the id, the display name, or any
        // tool name containing pull_request.
        return server.Id.Contains("github", StringComparison.OrdinalIgnoreCase) ||
               server.DisplayName.Contains("github", StringComparison.OrdinalIgnoreCase) ||
               server.Tools.Any(tool => tool.Name.Contains("pull_request", StringComparison.OrdinalIgnoreCase));
    }

    private static bool LooksLikeCollection(InstalledMcpTool tool)
    {
        // The name test needs the underscore, so list_issues matches but listing does not. The
        // description test matches list anywhere, including inside words, and a null description
        // counts as no match.
        return Regex.IsMatch(tool.Name, "^(list|search|find|query)_", RegexOptions.IgnoreCase) ||
               (tool.Description?.Contains("list", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private static bool IsCursorProperty(string path)
    {
        // Only the last dotted segment is compared, exactly and case-sensitively, so page.after is
        // a cursor and After is not.
        string[] parts = path.Split('.');
        string last = parts[^1];
        return last is "cursor" or "after" or "since" or "watermark";
    }

    // A property that scopes what a tool lists, collected as bind input rather than as state.
    private static bool IsBindProperty(string path)
    {
        string[] parts = path.Split('.');
        string last = parts[^1];
        // Paging inputs such as limit, page and per_page are also treated as bind properties.
        return last is "owner" or "repo" or "limit" or "page" or "repository" or "org" or "project" or "workspace" or "per_page";
    }

    /// <summary>
    /// Every list_ occurrence is removed, ignoring case, and not just a prefix, before underscores
    /// turn into spaces. So list_open_issues becomes open issues, and search_users becomes search
    /// users.
    /// </summary>
    private static string Humanize(string id) =>
        id.Replace("list_", "", StringComparison.OrdinalIgnoreCase).Replace('_', ' ');
}
