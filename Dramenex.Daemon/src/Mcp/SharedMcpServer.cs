/*
 * Wraps one configured MCP server connection for the daemon. It opens a stdio, streamable HTTP or
 * SSE client and keeps a snapshot of the tools listed at connect time. It serves agent turns
 * through tool definitions whose Execute delegate runs CallToolAsync; that method screens model
 * arguments, may ask the session for permission, adds daemon-owned context for the memory server
 * and screens the result before the model sees it. It also serves workflow observation callers
 * with inventory, resource reads, subscriptions and tool pages, and profiled tools are paged under
 * a profile revalidated against the live descriptor. Every public operation first calls
 * EnsureConnectedAsync, which serializes reconnects through one lock and replaces the client and
 * the tool snapshot together.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Globalization;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Runtime;
using Dramenex.CodeAgent.Security;
using Dramenex.Contracts.Workflow;
using Dramenex.Daemon.Api;

namespace Dramenex.Daemon.Mcp;

internal sealed class SharedMcpServer : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads. WhenWritingNull drops
    /// null properties of serialized objects, so an absent structured result or error flag is left
    /// out of payloads rather than written as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// Reserved argument names that carry daemon-supplied context to the memory server.
    /// EnrichDramenexMemoryArguments removes all twelve from the incoming arguments before setting
    /// its own values, so a value a model put under one of these names never reaches the server.
    /// </summary>
    private static readonly string[] DramenexMemoryContextArgumentKeys =
    {
        "__dramenexCwd",
        "__dramenexSessionId",
        "__dramenexTurnId",
        "__dramenexAgentId",
        "__dramenexAccountId",
        "__dramenexWorkspaceId",
        "__dramenexMemoryRoot",
        "__dramenexMemoryRootBindingKind",
        "__dramenexMemoryRootBindingId",
        "__dramenexSharedMemoryServerUrl",
        "__dramenexSharedMemoryBearerToken",
        "__dramenexProjectIntelligenceReadGrantToken",
    };
    private readonly string _name;
    private readonly McpServerConfig _config;
    private readonly ILogger<SharedMcpServer> _logger;
    private readonly ServerAuthTokenSource? _serverTokens;
    private readonly McpHostService? _host;
    /// <summary>
    /// Single-slot lock: only one caller at a time may dispose and recreate the client. Waiters
    /// that arrive while a connect is running recheck the state after acquiring it and return at
    /// once if that connect succeeded.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    /// <summary>
    /// Null whenever no client is open, both before the first connect and after DisposeClientAsync.
    /// Every caller checks it after EnsureConnectedAsync.
    /// </summary>
    private McpClient? _client;
    /// <summary>
    /// An array captured once per successful connect and replaced as a whole, never mutated.
    /// DisposeClientAsync resets it to empty, so a failed reconnect leaves no tools visible.
    /// </summary>
    private IReadOnlyList<McpClientTool> _tools = Array.Empty<McpClientTool>();
    /// <summary>
    /// Holds connecting, connected or error. The fast paths in EnsureConnectedAsync and
    /// GetToolDefinitions treat the server as usable only when this is connected and _client is
    /// non-null.
    /// </summary>
    private string _status = "connecting";
    /// <summary>
    /// Null means no recorded failure. It is set from NormalizeError on connect or call failure and
    /// reported by Status unless the stale-tool message takes its place.
    /// </summary>
    private string _lastError = null!;
    /// <summary>
    /// Label of the step now running in connect or inventory code, read through CurrentPhase and
    /// written into connection-failure warnings so a hang or failure can be placed.
    /// </summary>
    private string _currentPhase = "not_started";
    public string CurrentPhase => _currentPhase;
    /// <summary>
    /// Reduces the configured transport text to four fixed labels for log placeholders. For
    /// example, " SSE " becomes sse and any unknown value becomes other.
    /// </summary>
    public string TransportKind => _config.Transport.Trim().ToLowerInvariant() switch
    {
        "stdio" => "stdio",
        "http" => "http",
        "sse" => "sse",
        _ => "other",
    };

    /// <summary>
    /// Builds an inventory for the workflow source: the connect-time tool snapshot plus a fresh
    /// listing of resources and resource templates, shaped as an anonymous object the caller
    /// serializes.
    /// </summary>
    public async Task<object> ReadWorkflowInventoryAsync(
        WorkflowMcpServerGrant source,
        CancellationToken cancellationToken)
    {
        await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
        if (_client is null)
        {
            throw new InvalidOperationException("mcp_offline");
        }

        _currentPhase = "inventory_resources";
        // Resources and templates are requested only when the server advertises the resources
        // capability; otherwise empty arrays stand in and no list request is sent.
        var resources = _client.ServerCapabilities.Resources is null
            ? Array.Empty<McpClientResource>()
            : (await _client.ListResourcesAsync(cancellationToken: cancellationToken).ConfigureAwait(false)).ToArray();
        _currentPhase = "inventory_resource_templates";
        var templates = _client.ServerCapabilities.Resources is null
            ? Array.Empty<McpClientResourceTemplate>()
            : (await _client.ListResourceTemplatesAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false)).ToArray();
        _currentPhase = "inventory_complete";

        // Subscription support is a server-wide capability, so every listed resource reports the
        // same subscribable value as the top-level flag.
        bool supportsSubscribe = _client.ServerCapabilities.Resources?.Subscribe == true;
        // A tool counts as readOnly only when its read-only hint is true and its destructive hint
        // is not true. Its observationProfile stays null unless exactly one configured binding
        // yields a current profile for it. Bind and cursor property lists are always empty here.
        return new
        {
            sourceId = source.SourceId,
            name = source.Name,
            providerAccountId = source.ProviderAccountId,
            status = "connected",
            tools = _tools.Select(tool => new
            {
                name = tool.Name,
                description = tool.Description,
                inputSchema = tool.JsonSchema,
                outputSchema = tool.ProtocolTool.OutputSchema,
                readOnly = tool.ProtocolTool.Annotations?.ReadOnlyHint == true &&
                    tool.ProtocolTool.Annotations?.DestructiveHint != true,
                observationProfile = TrustedObservationProfileForTool(tool),
            }),
            resources = resources.Select(resource => new
            {
                uri = resource.Uri,
                name = resource.Name,
                mimeType = resource.MimeType,
                bindProperties = Array.Empty<string>(),
                cursorProperties = Array.Empty<string>(),
                subscribable = supportsSubscribe,
            }),
            resourceTemplates = templates.Select(template => new
            {
                uriTemplate = template.UriTemplate,
                name = template.Name,
                bindProperties = Array.Empty<string>(),
            }),
            supportsSubscribe,
        };
    }

    /// <summary>
    /// Calls a tool by exact ordinal name for workflow callers such as the profiled snapshot and
    /// observation page readers. The name must be in the connect-time snapshot, so a tool added by
    /// the server after connect is refused.
    /// </summary>
    public async Task<CallToolResult> CallWorkflowToolAsync(
        string name,
        JsonElement arguments,
        CancellationToken cancellationToken)
    {
        await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
        if (_client is null || !_tools.Any(tool => string.Equals(tool.Name, name, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("mcp_tool_not_available");
        }
        // A JSON null argument deserializes to null and becomes an empty dictionary. A JSON array
        // or scalar makes Deserialize throw JsonException.
        var values = JsonSerializer.Deserialize<Dictionary<string, object?>>(arguments.GetRawText(), Json)
            ?? new Dictionary<string, object?>(StringComparer.Ordinal);
        // WaitAsync ends the wait as soon as the token is cancelled, even if the client call has
        // not yet observed cancellation itself.
        return await _client.CallToolAsync(name, values, cancellationToken: cancellationToken)
            .AsTask()
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a tool's observation profile only when the configuration supplies exactly one for it
    /// and that profile still matches the tool's live descriptor. Otherwise it returns null.
    /// </summary>
    private JsonElement? TrustedObservationProfileForTool(McpClientTool tool)
    {
        bool readableOutput = tool.ProtocolTool.Annotations?.ReadOnlyHint == true &&
            tool.ProtocolTool.Annotations?.DestructiveHint != true;
        // Keeps the profiles of bindings whose profile names this tool. Bindings without a
        // profile, and profiles whose tool cannot be read, drop out here.
        var profiles = _config.ProviderBindings
            .Where(binding =>
                binding.ObservationProfile is not null &&
                WorkflowVNextMcpSources.TryGetProfileTool(
                    binding.ObservationProfile,
                    out var profiledTool) &&
                string.Equals(profiledTool, tool.Name, StringComparison.Ordinal))
            .Select(binding => binding.ObservationProfile)
            .ToArray();
        // Zero matches means no profile; two or more bindings naming the same tool are treated as
        // ambiguous and also yield null, as does a profile that is not a JSON object.
        if (profiles.Length != 1 ||
            profiles[0] is not { ValueKind: JsonValueKind.Object } profile)
        {
            return null;
        }
        // The descriptor carries the live name, description, input and output schemas and the
        // computed readability, so the currency check compares the profile against what the server
        // reports now.
        var descriptor = new WorkflowVNextMcpToolBinding(
            tool.Name,
            tool.Description,
            tool.JsonSchema,
            null,
            false,
            false,
            tool.ProtocolTool.OutputSchema,
            readableOutput,
            profile);
        // Clone detaches the returned element from the binding's backing document so it stays
        // valid on its own.
        return WorkflowVNextMcpSources.IsObservationProfileCurrent(profile, descriptor)
            ? profile.Clone()
            : null;
    }

    /// <summary>
    /// Pages a profiled read-only tool into one snapshot of the form {"pages":[...]}. Each page is
    /// normalized by TryNormalizeProfilePage, and item identities stay unique across all pages of
    /// one call.
    /// </summary>
    private async Task<JsonElement> ReadProfiledSnapshotAsync(
        McpClientTool tool,
        WorkflowVNextMcpCollection collection,
        Dictionary<string, JsonNode?> bindings,
        WorkflowVNextMcpObservationProfile profile,
        CancellationToken cancellationToken)
    {
        var polling = collection.Polling;
        // Polling bounds outside 1 to 200 items per page or 1 to 20 pages per tick are refused
        // before any tool call.
        if (polling.MaxPageSize is < 1 or > 200 ||
            polling.MaxPagesPerTick is < 1 or > 20)
        {
            throw new NotSupportedException();
        }
        // The requested page size is the smaller of the polling limit and the profile's limit. For
        // example, MaxPageSize 100 with PageSizeLimit 50 requests 50 items, and a page returning
        // 51 items is rejected.
        int pageSize = Math.Min(polling.MaxPageSize, profile.PageSizeLimit);
        var pages = new List<JsonElement>(polling.MaxPagesPerTick);
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        var seenIdentities = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null;
        bool hasMore = true;
        // A namespace is always non-empty. Never let an empty prefix collide with
        // a real caller namespace.
        string? scopePrefix = collection.IdentityNamespace;
        if (string.IsNullOrWhiteSpace(scopePrefix))
        {
            throw new NotSupportedException();
        }
        long totalBytes = 0;
        // Stops when the provider reports no more pages or after MaxPagesPerTick pages. In the
        // second case the last stored page still holds hasMore true and its nextCursor.
        while (hasMore && pages.Count < polling.MaxPagesPerTick)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each page gets its own deep copy of the bindings because SetBindingPath writes into
            // nested JsonObject values, and a node already attached to one parent cannot be
            // attached to another.
            var pageBindings = bindings.ToDictionary(
                pair => pair.Key,
                pair => pair.Value?.DeepClone(),
                StringComparer.Ordinal);
            // Writes the page size, the optional cursor-mode flag and, after the first page, the
            // cursor at the profile's input paths, creating intermediate objects as needed.
            SetBindingPath(pageBindings, profile.PageSizeInputPath, JsonValue.Create(pageSize));
            var cursorMode = profile.CursorModeInputPath;
            if (cursorMode is not null)
            {
                SetBindingPath(pageBindings, cursorMode, JsonValue.Create(true));
            }
            if (cursor is not null)
            {
                SetBindingPath(pageBindings, profile.CursorInputPath, JsonValue.Create(cursor));
            }
            var pageArguments = JsonSerializer.SerializeToElement(pageBindings, Json);
            var result = await CallWorkflowToolAsync(
                tool.Name,
                pageArguments,
                cancellationToken).ConfigureAwait(false);
            if (result.IsError == true)
            {
                throw new InvalidOperationException("mcp_tool_failed");
            }
            // Structured content is used when present; otherwise the text blocks are parsed by
            // ParseTextContent.
            var structured = result.StructuredContent.HasValue
                ? JsonSerializer.SerializeToElement(result.StructuredContent, Json)
                : ParseTextContent(result.Content);
            // A single page may be at most 2 MiB of UTF-8 JSON and the whole snapshot at most 8
            // MiB. For example, three pages of 2 MiB each total 6 MiB and pass, and a fourth page
            // of more than 2 MiB fails the page limit first.
            int bytes = Encoding.UTF8.GetByteCount(structured.GetRawText());
            if (bytes > 2 * 1024 * 1024 ||
                totalBytes + bytes > 8 * 1024 * 1024)
            {
                throw new InvalidOperationException("mcp_snapshot_too_large");
            }
            totalBytes += bytes;
            // hasMore is assigned from the normalized page, so the loop condition follows the
            // provider's flag.
            if (!TryNormalizeProfilePage(
                    structured,
                    profile,
                    scopePrefix,
                    pageSize,
                    seenIdentities,
                    out var page,
                    out var nextCursor,
                    out hasMore))
            {
                LogMcpSnapshotShapeRejected(structured, profile);
                throw new InvalidOperationException("mcp_snapshot_invalid");
            }
            pages.Add(page);
            if (!hasMore)
            {
                break;
            }
            // A follow-up cursor must be non-blank, at most 2048 characters, free of control
            // characters and never seen before in this snapshot. A provider returning the same
            // cursor again fails here instead of looping until the page cap.
            if (string.IsNullOrWhiteSpace(nextCursor) ||
                nextCursor.Length > 2048 ||
                nextCursor.Any(char.IsControl) ||
                !seenCursors.Add(nextCursor) ||
                string.Equals(nextCursor, cursor, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("mcp_cursor_invalid");
            }
            cursor = nextCursor;
        }
        if (pages.Count == 0)
        {
            throw new InvalidOperationException("mcp_snapshot_invalid");
        }
        // The snapshot is the ordered list of normalized pages wrapped under pages.
        return JsonSerializer.SerializeToElement(new { pages }, Json);
    }

    /// <summary>
    /// Validates one provider page against the profile paths and rewrites it as {items, hasMore,
    /// nextCursor}. Any single bad field or item rejects the whole page and returns false with
    /// default outputs.
    /// </summary>
    private static bool TryNormalizeProfilePage(
        JsonElement result,
        WorkflowVNextMcpObservationProfile profile,
        string? scopePrefix,
        int pageSize,
        HashSet<string> seenIdentities,
        out JsonElement page,
        out string? nextCursor,
        out bool hasMore)
    {
        page = default;
        nextCursor = null;
        hasMore = false;
        // The result must be an object, items must be an array no longer than pageSize, and
        // hasMore must be a JSON boolean. For example, a page with hasMore "true" as a string is
        // rejected.
        if (result.ValueKind != JsonValueKind.Object ||
            !TryReadPath(result, profile.ItemsPath, out var itemsValue) ||
            itemsValue.ValueKind != JsonValueKind.Array ||
            itemsValue.GetArrayLength() > pageSize ||
            !TryReadPath(result, profile.HasMorePath, out var hasMoreValue) ||
            hasMoreValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }
        hasMore = hasMoreValue.ValueKind == JsonValueKind.True;
        bool hasCursorPath = TryReadPath(
            result,
            profile.NextCursorPath,
            out var cursorValue);
        // Because && binds tighter than ||, this rejects a cursor value that is neither a string
        // nor null, or a missing cursor path while hasMore is true. A missing cursor on the last
        // page is accepted.
        if (hasCursorPath &&
            cursorValue.ValueKind is not (JsonValueKind.String or JsonValueKind.Null) ||
            !hasCursorPath && hasMore)
        {
            return false;
        }
        nextCursor = hasCursorPath && cursorValue.ValueKind == JsonValueKind.String
            ? cursorValue.GetString()
            : null;
        // A string cursor is required to continue. A null or blank cursor with hasMore true
        // rejects the page.
        if (hasMore && string.IsNullOrWhiteSpace(nextCursor))
        {
            return false;
        }
        var items = new JsonArray();
        foreach (var itemValue in itemsValue.EnumerateArray())
        {
            // Each item must be an object with a valid identity at IdentityPath. The identity is
            // prefixed with the namespace and added to the set shared by all pages, so a repeat
            // anywhere in the snapshot rejects the page.
            if (itemValue.ValueKind != JsonValueKind.Object ||
                !TryReadPath(itemValue, profile.IdentityPath, out var keyValue) ||
                !TryReadIdentity(keyValue, profile.IdentityType, out var rawIdentity) ||
                !seenIdentities.Add(scopePrefix + rawIdentity))
            {
                return false;
            }
            // Every required property must exist at its path with the declared type; an unknown
            // type name counts as a mismatch.
            foreach (var required in profile.RequiredItemProperties)
            {
                if (!RuntimeProfileValueMatches(
                        itemValue,
                        required.Key,
                        required.Value))
                {
                    return false;
                }
            }
            // Only validated items are copied, and each item is copied whole, including properties
            // the profile does not mention.
            items.Add(JsonNode.Parse(itemValue.GetRawText()));
        }
        string normalizedText = new JsonObject
        {
            ["items"] = items,
            ["hasMore"] = hasMore,
            ["nextCursor"] = nextCursor is null ? null : JsonValue.Create(nextCursor),
        }.ToJsonString(Json);
        // The normalized text is parsed and cloned so the returned element outlives the disposed
        // document.
        using var normalizedDocument = JsonDocument.Parse(normalizedText);
        page = normalizedDocument.RootElement.Clone();
        return true;
    }

    /// <summary>
    /// Converts an item's identity to text for duplicate detection. The integer type accepts only
    /// numbers that fit in a 64-bit integer, formatted invariantly; any other type, including null,
    /// requires a string of 1 to 128 characters with no control characters.
    /// </summary>
    private static bool TryReadIdentity(
        JsonElement value,
        string? identityType,
        out string identity)
    {
        identity = string.Empty;
        if (identityType == "integer")
        {
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number))
            {
                return false;
            }
            // For example, 42 becomes "42", while 4.5 or a number beyond the 64-bit range fails
            // TryGetInt64 and rejects the item.
            identity = number.ToString(CultureInfo.InvariantCulture);
            return true;
        }
        if (value.ValueKind != JsonValueKind.String ||
            value.GetString() is not { } raw ||
            raw.Length is <= 0 or > 128 ||
            raw.Any(char.IsControl))
        {
            return false;
        }
        identity = raw;
        return true;
    }

    /// <summary>
    /// Checks that the property at path exists and has the expected profile type. A string-array
    /// passes when every element is a string, including an empty array.
    /// </summary>
    private static bool RuntimeProfileValueMatches(
        JsonElement item,
        string path,
        string expectedType)
    {
        if (!TryReadPath(item, path, out var value))
        {
            return false;
        }
        return expectedType switch
        {
            "string" => value.ValueKind == JsonValueKind.String,
            "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
            "number" => value.ValueKind == JsonValueKind.Number,
            "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "string-array" => value.ValueKind == JsonValueKind.Array &&
                value.EnumerateArray().All(element => element.ValueKind == JsonValueKind.String),
            _ => false,
        };
    }

    /// <summary>
    /// Walks a dot-separated path through nested objects. Empty segments are dropped, so an empty
    /// path returns the root itself, and arrays cannot be indexed: items.0 fails at the array.
    /// </summary>
    private static bool TryReadPath(JsonElement root, string path, out JsonElement value)
    {
        value = root;
        foreach (var segment in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(segment, out value))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Records the only structural facts needed to distinguish the recurring
    /// MCP page bug: the bound result had no items even though the provider's
    /// own count proves the target is non-empty. We never log item identifiers,
    /// paths, provider names, or captured values.
    /// </summary>
    private void LogMcpSnapshotShapeRejected(
        JsonElement response,
        WorkflowVNextMcpObservationProfile profile)
    {
        // totalCount is read from a fixed top-level name whatever the profile says; the flag is
        // true only when it is present as an integer equal to zero.
        bool zeroTotal = TryReadPath(response, "totalCount", out var totalElement) &&
            totalElement.ValueKind == JsonValueKind.Number &&
            totalElement.TryGetInt64(out var totalValue) &&
            totalValue == 0;
        // Only JSON kind labels and one boolean are logged, never the values found at those paths.
        _logger.LogWarning(
            "MCP snapshot page rejected by trusted profile; itemsKind={ItemsKind} hasMoreKind={HasMoreKind} nextCursorKind={NextCursorKind} totalCountKind={TotalCountKind} totalCountZero={TotalCountZero}.",
            JsonKindAtPath(response, profile.ItemsPath),
            JsonKindAtPath(response, profile.HasMorePath),
            JsonKindAtPath(response, profile.NextCursorPath),
            JsonKindAtPath(response, "totalCount"),
            zeroTotal);
    }

    /// <summary>
    /// Maps the element at a path to a fixed kind label, or missing when the path cannot be walked.
    /// </summary>
    private static string JsonKindAtPath(JsonElement root, string path)
    {
        if (!TryReadPath(root, path, out var value))
        {
            return "missing";
        }
        return value.ValueKind switch
        {
            JsonValueKind.Object => "object",
            JsonValueKind.Array => "array",
            JsonValueKind.String => "string",
            JsonValueKind.Number => "number",
            JsonValueKind.True or JsonValueKind.False => "boolean",
            JsonValueKind.Null => "null",
            _ => "undefined",
        };
    }

    /// <summary>
    /// Reads the capability of the current client only; it is false while disconnected and does not
    /// attempt to connect.
    /// </summary>
    public bool SupportsResourceSubscription => _client?.ServerCapabilities.Resources?.Subscribe == true;

    /// <summary>
    /// Computes the URI a resource-kind collection would read, without connecting. A plain resource
    /// uses its name as the URI, a template is expanded from the bindings, and other kinds throw.
    /// </summary>
    public string ResolveObservationResourceUri(
        WorkflowVNextMcpCollection collection,
        JsonElement? binding)
    {
        // Bindings are validated even for a plain resource, so a disallowed binding property
        // throws although the URI does not use it.
        var bindings = ReadAllowedBindings(collection, binding);
        return collection.BindingKind switch
        {
            "resource" => collection.BindingName,
            "resource-template" =>
                ExpandResourceTemplate(collection.BindingName, collection.BindProperties, bindings),
            _ => throw new NotSupportedException(),
        };
    }

    /// <summary>
    /// Forwards an MCP resource notification to the provider-neutral workflow,
    /// then returns the exact SDK disposable that owns the bounded subscription.
    /// Callers must serialize disposal with any resubscribe decision.
    /// </summary>
    public async Task<IAsyncDisposable> SubscribeResourceAsync(
        string uri,
        Func<ResourceUpdatedNotificationParams, CancellationToken, ValueTask> handler,
        CancellationToken cancellationToken)
    {
        // Connects first so the capability check sees the current server. A server without
        // subscribe support, or a failed connection leaving no client, throws
        // NotSupportedException.
        await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
        if (_client is null || !SupportsResourceSubscription)
        {
            throw new NotSupportedException();
        }
        return await _client.SubscribeToResourceAsync(
            uri,
            handler,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one resource and converts its contents to JSON via ResourceContentValue.
    /// </summary>
    public async Task<JsonElement> ReadObservationResourceAsync(
        string uri,
        CancellationToken cancellationToken)
    {
        await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
        if (_client is null)
        {
            throw new InvalidOperationException("mcp_offline");
        }

        var contents = (await _client.ReadResourceAsync(uri, cancellationToken: cancellationToken)
                .AsTask()
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false))
            .Contents
            .Select(ResourceContentValue)
            .ToArray();
        // Exactly one content item is returned as is; zero or several are returned as a JSON
        // array. For example, a single text item {"a":1} comes back as that object, while two
        // items come back as a two-element array.
        return contents.Length == 1
            ? contents[0]
            : JsonSerializer.SerializeToElement(contents, Json);
    }

    /// <summary>
    /// Reads one observation page for a collection by its binding kind. Resource kinds return
    /// {value}, tool and query kinds call the tool, and profiled tools are routed to
    /// ReadProfiledSnapshotAsync after live revalidation.
    /// </summary>
    public async Task<JsonElement> ReadObservationPageAsync(
        WorkflowVNextMcpCollection collection,
        JsonElement? binding,
        JsonElement? cursor,
        CancellationToken cancellationToken)
    {
        await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
        if (_client is null)
        {
            throw new InvalidOperationException("mcp_offline");
        }
        // Validates the caller's binding against the collection's allowlist before any branch, so
        // a disallowed property throws NotSupportedException whatever the kind.
        Dictionary<string, JsonNode?> bindings = ReadAllowedBindings(collection, binding);
        switch (collection.BindingKind)
        {
            case "resource":
            {
                string resourceUri = collection.BindingName;
                var value = await ReadObservationResourceAsync(resourceUri, cancellationToken)
                    .ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(new { value }, Json);
            }
            case "resource-template":
            {
                string resourceUri = ExpandResourceTemplate(
                    collection.BindingName,
                    collection.BindProperties,
                    bindings);
                var value = await ReadObservationResourceAsync(resourceUri, cancellationToken)
                    .ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(new { value }, Json);
            }
            case "tool" or "query":
            {
                // The tool must be in the connect-time snapshot by exact ordinal name.
                var tool = _tools.FirstOrDefault(item =>
                    string.Equals(item.Name, collection.BindingName, StringComparison.Ordinal));
                if (tool is null)
                {
                    throw new NotSupportedException();
                }
                if (tool.ProtocolTool.Annotations?.ReadOnlyHint != true ||
                    tool.ProtocolTool.Annotations?.DestructiveHint == true)
                {
                    // The daemon/runtime layers also enforce this. Keeping the
                    // invariant here prevents a future caller from bypassing a
                    // hostile provider's readability metadata.
                    throw new NotSupportedException();
                }
                if (collection.ObservationProfile is not null)
                {
                    // Do not authorize from the persisted copy alone. Revalidate
                    // the currently connected immutable tool descriptor before
                    // reading, and execute from the current value so restart or a
                    // stale design-time observation cannot redirect the provider.
                    var currentProfile = TrustedObservationProfileForTool(tool);
                    if (currentProfile is null ||
                        !WorkflowVNextMcpSources.ObservationProfilesEqual(
                            collection.ObservationProfile,
                            currentProfile) ||
                        !WorkflowVNextMcpSources.TryParseObservationProfile(
                            currentProfile,
                            out var trustedProfile) ||
                        !WorkflowVNextMcpSources.IsObservationProfileCurrent(
                            trustedProfile!,
                            tool.Name,
                            tool.JsonSchema,
                            tool.ProtocolTool.OutputSchema,
                            readOnly: true) ||
                        !WorkflowVNextMcpSources.TryBindObservationIdentityNamespace(
                            collection,
                            binding,
                            out var runtimeBoundCollection) ||
                        !string.Equals(
                            runtimeBoundCollection.IdentityNamespace,
                            collection.IdentityNamespace,
                            StringComparison.Ordinal))
                    {
                        // A stored create/edit snapshot is not an authorization
                        // token. The live descriptor and the daemon-owned binding
                        // identity must both still match the trusted profile.
                        throw new NotSupportedException();
                    }
                    // The trusted profile parsed from the live descriptor drives the read, not the
                    // stored copy, while the stored bindings supply the caller's inputs.
                    return await ReadProfiledSnapshotAsync(
                            tool,
                            collection,
                            bindings,
                            trustedProfile!,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                // For unprofiled tools the input schema decides which property receives the
                // cursor, and the first cursor property it reports is used.
                var inputProperties = WorkflowVNextMcpSources.DeriveBindings(tool.JsonSchema);
                if (collection.Observation == "cursor_delta")
                {
                    // A cursor_delta collection whose tool exposes no cursor property is refused.
                    string cursorProperty = inputProperties.Cursor.FirstOrDefault()
                        ?? throw new NotSupportedException();
                    // A null or absent cursor leaves the cursor input unset, which asks the tool
                    // for its first page.
                    if (cursor is { } cursorValue &&
                        cursorValue.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
                    {
                        var cursorNode = JsonNode.Parse(cursorValue.GetRawText());
                        SetBindingPath(bindings, cursorProperty, cursorNode);
                    }
                }
                var requestArgs = JsonSerializer.SerializeToElement(bindings, Json);
                var result = await CallWorkflowToolAsync(tool.Name, requestArgs, cancellationToken)
                    .ConfigureAwait(false);
                if (result.IsError == true)
                {
                    throw new InvalidOperationException("mcp_tool_failed");
                }
                var structured = result.StructuredContent.HasValue
                    ? JsonSerializer.SerializeToElement(result.StructuredContent, Json)
                    : ParseTextContent(result.Content);
                // Reshapes the tool result into the items-based page form before the cursor check.
                var normalized = NormalizeToolPage(structured, collection.Observation);
                // Only a top-level nextCursor or cursor property counts here; a page lacking both
                // fails for cursor_delta collections.
                if (collection.Observation == "cursor_delta" &&
                    !normalized.TryGetProperty("nextCursor", out _) &&
                    !normalized.TryGetProperty("cursor", out _))
                {
                    throw new InvalidOperationException("mcp_cursor_not_returned");
                }
                return normalized;
            }
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Turns the caller's binding object into a node dictionary keyed by top-level property names.
    /// Any property not allowed by IsAllowedBindingValue throws rather than being dropped.
    /// </summary>
    private static Dictionary<string, JsonNode?> ReadAllowedBindings(
        WorkflowVNextMcpCollection collection,
        JsonElement? binding)
    {
        // The backend contract exposes a JSON object, but bind-properties are
        // persisted as the opaque properties blob.  Treat anything but an object
        // as the no-binding state so HTTP serialisation can never coerce an
        // invalid blob into an ambiguous model input.
        var bindings = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        if (binding is not { ValueKind: JsonValueKind.Object } value)
        {
            return bindings;
        }
        foreach (var property in value.EnumerateObject())
        {
            if (!IsAllowedBindingValue(
                    collection.BindProperties,
                    property.Name,
                    property.Value))
            {
                throw new NotSupportedException();
            }
            // Each value is parsed into a fresh node, so later SetBindingPath writes never touch
            // the caller's element.
            bindings[property.Name] = JsonNode.Parse(property.Value.GetRawText());
        }
        return bindings;
    }

    /// <summary>
    /// Decides whether a value at path may be supplied. An exact allowlist match accepts the whole
    /// value; otherwise the value must be an object whose every nested property is itself allowed
    /// or leads to a deeper allowed path.
    /// </summary>
    private static bool IsAllowedBindingValue(
        IReadOnlyList<string> allowed,
        string path,
        JsonElement value)
    {
        if (allowed.Contains(path, StringComparer.Ordinal))
        {
            // An explicitly allowed object is opaque. Do not also require its
            // descendants to be separately allowed.
            return true;
        }
        // A parent path supplies a value only when every nested value can also
        // supply one. This rejects objects mixing allowed and unapproved leaves.
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        foreach (var property in value.EnumerateObject())
        {
            string nestedPath = path + "." + property.Name;
            // For example, with filter.status allowed, {"filter":{"status":"open"}} passes, while
            // {"filter":{"status":"open","owner":"x"}} fails because no allowed entry equals or
            // starts with filter.owner.
            if (!allowed.Any(item => item == nestedPath ||
                    item.StartsWith(nestedPath + ".", StringComparison.Ordinal)))
            {
                return false;
            }
            if (!IsAllowedBindingValue(allowed, nestedPath, property.Value))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Writes value at a dot path in the bindings, creating missing levels. Any non-object value in
    /// the way is replaced: with {"page":3}, the path page.size turns page into {"size":value}.
    /// </summary>
    private static void SetBindingPath(
        IDictionary<string, JsonNode?> bindings,
        string path,
        JsonNode value)
    {
        var parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // A path with no segments, such as an empty string or only dots, throws.
        if (parts.Length == 0)
        {
            throw new NotSupportedException();
        }
        if (parts.Length == 1)
        {
            bindings[parts[0]] = value;
            return;
        }
        if (!bindings.TryGetValue(parts[0], out var root) || root is not JsonObject current)
        {
            current = new JsonObject();
            bindings[parts[0]] = current;
        }
        for (int index = 1; index < parts.Length - 1; index++)
        {
            if (current[parts[index]] is not JsonObject nested)
            {
                nested = new JsonObject();
                current[parts[index]] = nested;
            }
            current = nested;
        }
        current[parts[^1]] = value;
    }

    /// <summary>
    /// Expands {name} variables in a resource template from the allowed top-level bindings. Forms
    /// outside the simple pattern, such as {+path} or {?q}, are left in the text unchanged.
    /// </summary>
    private static string ExpandResourceTemplate(
        string template,
        IReadOnlyList<string> allowed,
        IReadOnlyDictionary<string, JsonNode?> bindings)
    {
        // URI templates expansion is allowlist driven: no input value can inject
        // additional variables, path segments, or query semantics.
        // A JSON null expands to an empty value; non-string values expand to
        // their JSON text.
        return Regex.Replace(template, @"\{([A-Za-z0-9_]+)\}", match =>
        {
            // A variable that is not allowlisted, or has no binding, aborts the whole expansion
            // with NotSupportedException.
            string name = match.Groups[1].Value;
            if (!allowed.Contains(name, StringComparer.Ordinal) || !bindings.TryGetValue(name, out var value))
            {
                throw new NotSupportedException();
            }
            // String values are used as their text and other values as their JSON text, then
            // percent-escaped. For example, "a/b c" becomes a%2Fb%20c and the number 5 becomes 5.
            string? text = value is JsonValue scalar && scalar.TryGetValue<string>(out var stringValue)
                ? stringValue
                : null;
            text ??= value?.ToJsonString() ?? string.Empty;
            return Uri.EscapeDataString(text);
        });
    }

    /// <summary>
    /// Text content is returned as parsed JSON when it parses, otherwise as a JSON string. Any
    /// other content kind, such as a binary blob, is serialized as the whole content object.
    /// </summary>
    private static JsonElement ResourceContentValue(ResourceContents content)
    {
        if (content is TextResourceContents text)
        {
            try
            {
                using var document = JsonDocument.Parse(text.Text);
                return document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return JsonSerializer.SerializeToElement(text.Text, Json);
            }
        }
        return JsonSerializer.SerializeToElement(content, Json);
    }

    /// <summary>
    /// Only text blocks count. One block is parsed as JSON, falling back to a JSON string; zero or
    /// several blocks become a JSON array of their texts, so no text at all yields an empty array.
    /// </summary>
    private static JsonElement ParseTextContent(IEnumerable<ContentBlock> content)
    {
        var texts = content.OfType<TextContentBlock>().Select(block => block.Text).ToArray();
        if (texts.Length == 1)
        {
            try
            {
                using var document = JsonDocument.Parse(texts[0]);
                return document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return JsonSerializer.SerializeToElement(texts[0], Json);
            }
        }
        return JsonSerializer.SerializeToElement(texts, Json);
    }

    /// <summary>
    /// Gives tool output a common page shape. An array becomes {items}, a scalar becomes {value},
    /// an object with an items array is kept as is, and an object with a list under results, data
    /// or records is rewritten with that list as items.
    /// </summary>
    private static JsonElement NormalizeToolPage(JsonElement result, string observation)
    {
        if (result.ValueKind == JsonValueKind.Array)
        {
            return JsonSerializer.SerializeToElement(new { items = result }, Json);
        }
        if (result.ValueKind != JsonValueKind.Object)
        {
            return JsonSerializer.SerializeToElement(new { value = result }, Json);
        }
        if (result.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            return result.Clone();
        }
        // The first listed name holding an array wins. Any of the four known cursor names and
        // hasMore are copied alongside it, and all other properties are dropped.
        foreach (string name in new[] { "results", "data", "records", "items" })
        {
            if (result.TryGetProperty(name, out var page) && page.ValueKind == JsonValueKind.Array)
            {
                var normalized = new JsonObject { ["items"] = JsonNode.Parse(page.GetRawText())! };
                string[] cursorNames = { "nextCursor", "cursor", "nextPageToken", "pageToken" };
                foreach (string cursorName in cursorNames)
                {
                    if (result.TryGetProperty(cursorName, out var cursor))
                    {
                        normalized[cursorName] = JsonNode.Parse(cursor.GetRawText());
                    }
                }
                if (result.TryGetProperty("hasMore", out var hasMore))
                {
                    normalized["hasMore"] = JsonNode.Parse(hasMore.GetRawText());
                }
                return JsonSerializer.SerializeToElement(normalized, Json);
            }
        }
        // An object with no recognized list is a single value for hash observation and a one-item
        // list otherwise.
        return observation == "hash"
            ? JsonSerializer.SerializeToElement(new { value = result }, Json)
            : JsonSerializer.SerializeToElement(new { items = new[] { result } }, Json);
    }

    /// <summary>
    /// Identifier supplied by the creator of this instance; it is stored unchanged and not used
    /// inside this class.
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// Only stores dependencies; no connection is made until the first EnsureConnectedAsync.
    /// Without serverTokens the memory token comes from the call context, and without host no
    /// project read grant is added.
    /// </summary>
    public SharedMcpServer(
        string name,
        McpServerConfig config,
        ILogger<SharedMcpServer> logger,
        string key,
        ServerAuthTokenSource? serverTokens = null,
        McpHostService? host = null)
    {
        _name = name;
        _config = config;
        _logger = logger;
        _serverTokens = serverTokens;
        _host = host;
        Key = key;
    }

    /// <summary>
    /// Connects the MCP client and refreshes its immutable tool inventory.
    /// </summary>
    public async Task EnsureConnectedAsync(CancellationToken ct)
    {
        // Lock-free fast path for the common connected case; the same check is repeated under the
        // lock for callers that waited behind another connect.
        if (_client is not null && _status == "connected")
        {
            return;
        }
        _currentPhase = "wait_connect_lock";
        await _connectLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_client is not null && _status == "connected")
            {
                return;
            }
            _status = "connecting";
            _lastError = null!;
            Exception? last = null;
            // Each of up to three attempts disposes the previous client and clears the tool
            // snapshot before building a new transport, so a failed attempt never leaves the old
            // client or tools in place.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    _currentPhase = "dispose_previous_client";
                    await DisposeClientAsync().ConfigureAwait(false);
                    _currentPhase = "create_transport";
                    IClientTransport transport = CreateTransport();
                    _currentPhase = "initialize_client";
                    // Client creation performs the MCP initialize handshake; its token lets
                    // cancellation abort a slow handshake.
                    _client = await McpClient.CreateAsync(transport, cancellationToken: ct).ConfigureAwait(false);
                    _currentPhase = "list_tools";
                    // Tools are trusted only from their own immutable descriptors. The client
                    // object also retains mutable metadata, and a normal post-initialize list
                    // notification can replace it; do not take a live reference to that object.
                    _tools = _client.ServerCapabilities.Tools is null
                        ? Array.Empty<McpClientTool>()
                        : (await _client.ListToolsAsync(cancellationToken: ct).ConfigureAwait(false)).ToArray();
                    _status = "connected";
                    _lastError = null!;
                    _currentPhase = "connected";
                    return;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    last = ex;
                    _status = "error";
                    // LogDebug was discarded by the default production logger and therefore
                    // hid MCP startup failures.  Warning records only
                    // the exception type and daemon-defined phase; neither can contain PATs,
                    // headers, child environment values, Vault refs, or token hashes.
                    // Its cost is attempt-bounded, so administrators can see every failed
                    // endpoint mode without polluting high-volume per-tool request logs.
                    _logger.LogWarning(
                        "MCP server connection attempt {Attempt} failed during {Phase} using {Transport} transport ({ExceptionType}, {FailureCode}).",
                        attempt + 1,
                        _currentPhase,
                        TransportKind,
                        SafeExceptionType(ex),
                        SafeFailureCode(ex));
                    _lastError = 
                        NormalizeError(ex);
                    // Backoff runs only between attempts: 250 ms after the first failure and 500
                    // ms after the second, with no delay after the third.
                    if (attempt < 2)
                    {
                        _status = "connecting";
                        _currentPhase = "retry_delay";
                        await Task.Delay(TimeSpan.FromMilliseconds(250 * Math.Pow(2, attempt)), ct).ConfigureAwait(false);
                    }
                }
            }
            // After three failures the last exception is rethrown, leaving status as error and the
            // normalized message in _lastError.
            throw last!;
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>
    /// Exposes the connected tools as agent tool definitions and returns none unless connected.
    /// Each definition's Execute runs CallToolAsync with the spec captured here, not with a live
    /// SDK object.
    /// </summary>
    public IReadOnlyList<ToolDefinition> GetToolDefinitions(string exposedServerName)
    {
        if (_status != "connected" || _client is null)
        {
            return Array.Empty<ToolDefinition>();
        }
        // Capture descriptor metadata before crossing into async tool execution.
        var toolSpecs = _tools.Select(tool => new McpToolSpec(
            tool.Name,
            string.IsNullOrWhiteSpace(tool.Description) ? $"MCP tool {tool.Name}." : tool.Description,
            tool.JsonSchema,
            tool.ProtocolTool.Annotations?.ReadOnlyHint == true,
            tool.ProtocolTool.Annotations?.DestructiveHint != false,
            tool.ProtocolTool.Annotations?.IdempotentHint,
            tool.ProtocolTool.Annotations?.OpenWorldHint)).ToArray();
        // Read-only annotations are trusted only from the first-party memory server.
        bool trustReadOnlyAnnotation = string.Equals(
            _name,
            "lanvedor-mcp-memory",
            StringComparison.OrdinalIgnoreCase);
        // Names follow mcp__server__tool: exposed name docs with tool search gives
        // mcp__docs__search. ReadOnly holds only for the memory server with a true hint, and an
        // absent destructive hint counts as destructive.
        return toolSpecs
            .Select(tool => new ToolDefinition
            {
                Name = "mcp__" + exposedServerName + "__" + tool.Name,
                Description = tool.Description,
                ParametersSchema = tool.JsonSchema,
                ReadOnly = trustReadOnlyAnnotation && tool.ReadOnly,
                TitleFactory = _ => "MCP: " + exposedServerName + " " + tool.Name,
                Execute = async (args, ctx) => await CallToolAsync(tool, args, ctx).ConfigureAwait(false),
            })
            .ToArray();
    }

    /// <summary>
    /// Reports connection state and tool capabilities without connecting. A snapshot smaller than
    /// the expected count marks the server stale; for example, 3 tools when 5 are expected gives
    /// stale server (only 3/5 tools) in place of the last error.
    /// </summary>
    public McpServerStatus Status(string exposedServerName, int? expectedToolCount = null)
    {
        int actual = _tools.Count;
        bool stale = expectedToolCount.HasValue && actual < expectedToolCount.Value;
        string? error = stale ? $"stale server (only {actual}/{expectedToolCount} tools)" : _lastError;
        bool annotationsTrusted = string.Equals(_name, "lanvedor-mcp-memory", StringComparison.OrdinalIgnoreCase);
        // Annotation trust is per server: the annotation hints are reported as given, and trusted
        // read-only is true only for the memory server's tools with a true read-only hint.
        var capabilities = ToolSpecs().Select(tool => new McpToolCapability(
            tool.Name,
            tool.Description,
            tool.ReadOnly,
            tool.Destructive,
            tool.Idempotent,
            tool.OpenWorld,
            annotationsTrusted,
            annotationsTrusted && tool.ReadOnly)).ToArray();
        return new McpServerStatus(
            exposedServerName,
            _config.Transport,
            _status,
            actual,
            error,
            stale,
            expectedToolCount,
            capabilities);
    }

    /// <summary>
    /// Maps the current tool snapshot to specs with the same description fallback and hint defaults
    /// as GetToolDefinitions.
    /// </summary>
    private IReadOnlyList<McpToolSpec> ToolSpecs()
    {
        return _tools.Select(tool => new McpToolSpec(
            tool.Name,
            string.IsNullOrWhiteSpace(tool.Description) ? $"MCP tool {tool.Name}." : tool.Description,
            tool.JsonSchema,
            tool.ProtocolTool.Annotations?.ReadOnlyHint == true,
            tool.ProtocolTool.Annotations?.DestructiveHint != false,
            tool.ProtocolTool.Annotations?.IdempotentHint,
            tool.ProtocolTool.Annotations?.OpenWorldHint)).ToArray();
    }

    /// <summary>
    /// Runs one agent tool call. The steps are connect, convert the arguments, inspect them, ask
    /// for lifecycle permission, fetch the memory token, add daemon context, call, then guard the
    /// result for the model. A call that goes out but returns an error result marks the turn's
    /// error sink.
    /// </summary>
    private async Task<string> CallToolAsync(McpToolSpec tool, JsonElement args, ToolCallContext ctx)
    {
        var ct = ctx.CancellationToken;
        // The outer WaitAsync lets a call blocked on another caller's reconnect give up when the
        // turn is cancelled.
        await EnsureConnectedAsync(ct).WaitAsync(ct).ConfigureAwait(false);
        if (_client is null)
        {
            throw new InvalidOperationException("MCP client is not connected");
        }
        // Model arguments arrive as JSON, so their values become JsonElement instances in this
        // dictionary.
        var arguments = ToDictionary(args);
        // Inspect model-supplied arguments before trusted context is added.
        EnsureModelArgumentsSafe(arguments);
        // For memory-server lifecycle tools this blocks until the user answers and throws on deny
        // or abort; every other tool returns immediately.
        await RequireFirstPartyLifecyclePermissionAsync(tool, arguments, ctx, ct).ConfigureAwait(false);
        // A token is fetched only for the memory server; other servers receive no daemon
        // credential.
        string? currentMemoryToken = string.Equals(_name, "lanvedor-mcp-memory", StringComparison.OrdinalIgnoreCase)
            ? await GetCurrentServerTokenAsync(ctx, ct).ConfigureAwait(false)
            : null;
        EnrichDramenexMemoryArguments(arguments, ctx, currentMemoryToken);
        try
        {
            // Non-cancellation failures record a normalized _lastError that Status will show and
            // then propagate unchanged to the caller.
            var result2 = await _client.CallToolAsync(tool.Name, arguments, cancellationToken: ct).AsTask().WaitAsync(ct).ConfigureAwait(false);
            if (result2.IsError == true)
            {
                ctx.ErrorSink.IsError = true;
            }
            // Convention is to return the first text content if there's exactly one; otherwise the whole result.
            return GuardToolResultForModel(SerializeToolResultForModel(result2), ctx);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _lastError = NormalizeError(ex);
            throw;
        }
    }

    /// <summary>
    /// A single non-empty text block is returned as plain text, prefixed with failed: when the call
    /// reported an error. Anything else is serialized as a JSON object of content, structured
    /// content and the error flag, with null parts omitted.
    /// </summary>
    private static string SerializeToolResultForModel(CallToolResult result)
    {
        if (result.Content.Count == 1 && result.Content[0] is TextContentBlock text && !string.IsNullOrEmpty(text.Text))
        {
            return result.IsError == true ? $"failed: {text.Text}" : text.Text;
        }
        return JsonSerializer.Serialize(new
        {
            content = result.Content,
            structured = result.StructuredContent,
            isError = result.IsError,
        }, Json);
    }

    /// <summary>
    /// Builds the SDK transport named by the configured kind, matched after trimming and
    /// lower-casing, so " HTTP " selects http. Each kind requires its own setting: a command for
    /// stdio, a URL for http and sse.
    /// </summary>
    private IClientTransport CreateTransport()
    {
        string transport = _config.Transport.Trim().ToLowerInvariant();
        switch (transport)
        {
            case "stdio":
            {
                string command = _config.Command ?? throw new InvalidOperationException("stdio MCP server requires command");
                // The child's stderr lines are logged at debug level only after redaction, tagged
                // with the server name.
                var stdio = new StdioClientTransport(McpChildEnvironment.CreateOptions(
                    _name,
                    command,
                    _config.Args,
                    _config.Env,
                    line => _logger.LogDebug(
                        "MCP {Server} stderr: {Line}",
                        _name,
                        SensitiveEgressInspector.RedactTextOrJson(line))));
                return stdio;
            }
            case "http":
            {
                string url = _config.Url ?? throw new InvalidOperationException("http MCP server requires url");
                // Headers are checked by NormaliseHeaders before use, and the handshake must
                // connect within 15 seconds.
                var options = new HttpClientTransportOptions
                {
                    Name = _name,
                    Endpoint = new Uri(url),
                    TransportMode = HttpTransportMode.StreamableHttp,
                    AdditionalHeaders = NormaliseHeaders(_config.Headers),
                    ConnectionTimeout = TimeSpan.FromSeconds(15),
                };
                // The HttpClient created for the configured URL is handed to the transport with
                // ownership, so disposing the transport disposes that client too.
                return new HttpClientTransport(
                    options,
                    PinnedMcpHttpClient.Create(new Uri(_config.Url!)),
                    ownsHttpClient: true);
            }
            case "sse":
            {
                string url = _config.Url ?? throw new InvalidOperationException("sse MCP server requires url");
                // SSE additionally retries a dropped stream up to three times, one second apart.
                var options = new HttpClientTransportOptions
                {
                    Name = _name,
                    Endpoint = new Uri(url),
                    TransportMode = HttpTransportMode.Sse,
                    AdditionalHeaders = NormaliseHeaders(_config.Headers),
                    ConnectionTimeout = TimeSpan.FromSeconds(15),
                    MaxReconnectionAttempts = 3,
                    DefaultReconnectionInterval = TimeSpan.FromSeconds(1),
                };
                return new HttpClientTransport(
                    options,
                    PinnedMcpHttpClient.Create(new Uri(_config.Url!)),
                    ownsHttpClient: true);
            }
            default:
                throw new InvalidOperationException($"Unsupported MCP transport '{_config.Transport}'");
        }
    }

    /// <summary>
    /// Trims each header value and refuses any character above ASCII 127, naming the header, code
    /// point and index. For example, a pasted non-breaking space U+00A0 at index 0 fails. A null
    /// value becomes empty, and names differing only in case collapse to the last one written.
    /// </summary>
    private static Dictionary<string, string> NormaliseHeaders(IReadOnlyDictionary<string, string> raw)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in raw)
        {
            var trimmed = (value ?? string.Empty).Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                if (trimmed[i] > 127)
                {
                    throw new InvalidOperationException(
                        $"Header '{name}' contains a non-ASCII character (U+{(int)trimmed[i]:X4}) at index {i}. " +
                        "PATs and other HTTP header values must be plain ASCII — re-enter the value without copy-paste artefacts.");
                }
            }
            result[name] = trimmed;
        }
        return result;
    }

    /// <summary>
    /// Prefers a token from the server token source and falls back to the session's shared-memory
    /// token when there is no source or the source returns null.
    /// </summary>
    private async Task<string?> GetCurrentServerTokenAsync(
        ToolCallContext ctx,
        CancellationToken ct)
    {
        if (_serverTokens is null)
        {
            return ctx.SharedMemoryBearerToken;
        }
        return await _serverTokens.GetTokenAsync(ct).ConfigureAwait(false)
            ?? ctx.SharedMemoryBearerToken;
    }

    /// <summary>
    /// Adds daemon-owned context arguments for the memory server only. Values that are null or
    /// blank are skipped, so the server sees each reserved key either with a real value or not at
    /// all.
    /// </summary>
    private void EnrichDramenexMemoryArguments(
        Dictionary<string, object?> arguments,
        ToolCallContext ctx,
        string? currentServerToken)
    {
        if (!string.Equals(_name, "lanvedor-mcp-memory", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // Removing every reserved key first means only the values set below can arrive under those
        // names.
        foreach (string key in DramenexMemoryContextArgumentKeys)
        {
            arguments.Remove(key);
        }
        // Store the workspace identity proved by the daemon, never a path
        // supplied by the model. A mismatched cwd must not silently address an
        // unrelated local cache.
        SetIfPresent(arguments, "__dramenexCwd", ctx.WorkingDirectory);
        SetIfPresent(arguments, "__dramenexSessionId", ctx.SessionId);
        SetIfPresent(arguments, "__dramenexTurnId", ctx.TurnId);
        SetIfPresent(arguments, "__dramenexAgentId", ctx.AgentId);
        SetIfPresent(arguments, "__dramenexAccountId", ctx.AccountId);
        SetIfPresent(arguments, "__dramenexWorkspaceId", ctx.WorkspaceId);
        SetIfPresent(
            arguments,
            "__dramenexMemoryRoot",
            ctx.MemoryPack?.Root.Root);
        // The binding kind and id are added only when the call context carries a memory pack.
        var workspaceRoot = ctx.MemoryPack?.Root;
        if (workspaceRoot is not null)
        {
            // The repository root is the nearest ancestor of the working directory holding .git,
            // or the working directory itself when none is found.
            string repositoryRoot = FindRepositoryRoot(ctx.WorkingDirectory);
            string repositoryDramenexRoot = Path.GetFullPath(Path.Combine(
                repositoryRoot,
                ".dramenex"));
            // Trailing separators are trimmed so /repo/.dramenex and /repo/.dramenex/ compare
            // equal.
            bool repositoryLocal = string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(workspaceRoot.Root)),
                Path.TrimEndingDirectorySeparator(repositoryDramenexRoot),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            // A repository root named like a project/default location must remain
            // a single repository binding.
            bool projectLocal = workspaceRoot.Kind ==
                    WorkspaceMemoryRootKind.ProjectShared &&
                workspaceRoot.RawValue is { } raw &&
                raw.StartsWith("project:", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(
                    raw["project:".Length..]);
            // Repository takes precedence over project, and workspace is the fallback. The
            // repository case applies only when the memory root is exactly <repository>/.dramenex,
            // compared case-insensitively on Windows.
            string bindingKind = repositoryLocal
                ? "repository"
                : projectLocal
                    ? "project"
                    : "workspace";
            // Ids follow the kind: a SHA-256 of the repository root, the text after project: (for
            // example project:alpha gives alpha), or the workspace id. A null workspace id leaves
            // the binding id unset.
            string bindingId = repositoryLocal
                ? StableRepositoryBindingId(repositoryRoot)
                : projectLocal
                    ? workspaceRoot.RawValue![
                        "project:".Length..]
                    : ctx.WorkspaceId;
            SetIfPresent(
                arguments,
                "__dramenexMemoryRootBindingKind",
                bindingKind);
            SetIfPresent(
                arguments,
                "__dramenexMemoryRootBindingId",
                bindingId);
        }
        SetIfPresent(
            arguments,
            "__dramenexSharedMemoryServerUrl",
            ctx.SharedMemoryServerUrl);
        // The loopback memory MCP server receives a per-call daemon
        // credential only. It deliberately never receives a deployment bearer.
        SetIfPresent(
            arguments,
            "__dramenexSharedMemoryBearerToken",
            currentServerToken);
        // A project read grant is looked up only when the context has a session id and a host was
        // supplied; a missing grant adds nothing.
        var projectGrant = ctx.SessionId is { } projectSessionId
            ? _host?.GetProjectIntelligenceGrant(projectSessionId)
            : null;
        // This explicit token is an already-authorized exported-read grant.
        // It deliberately is not the session's general shared-memory token.
        SetIfPresent(
            arguments,
            "__dramenexProjectIntelligenceReadGrantToken",
            projectGrant?.Token);
    }

    /// <summary>
    /// Upper-cases the root on Windows so case variants of one path give the same id, then returns
    /// the SHA-256 of its UTF-8 bytes as 64 lowercase hex characters.
    /// </summary>
    internal static string StableRepositoryBindingId(string repositoryRoot)
    {
        var text = OperatingSystem.IsWindows()
            ? repositoryRoot.ToUpperInvariant()
            : repositoryRoot;
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>
    /// Walks upward from the full working directory path. A .git directory or a .git file, as git
    /// uses for worktrees and submodules, marks the root.
    /// </summary>
    internal static string FindRepositoryRoot(string workingDirectory)
    {
        for (var candidate = new DirectoryInfo(Path.GetFullPath(workingDirectory));
             candidate is not null;
             candidate = candidate.Parent)
        {
            if (Directory.Exists(Path.Combine(candidate.FullName, ".git")) ||
                File.Exists(Path.Combine(candidate.FullName, ".git")))
            {
                return candidate.FullName;
            }
        }
        return Path.GetFullPath(workingDirectory);
    }

    /// <summary>
    /// Asks the session user to approve the three execution-environment lifecycle tools of the
    /// memory server before they are called. It returns without prompting for any other server or
    /// tool.
    /// </summary>
    internal async Task RequireFirstPartyLifecyclePermissionAsync(
        McpToolSpec tool,
        IReadOnlyDictionary<string, object?> arguments,
        ToolCallContext ctx,
        CancellationToken ct)
    {
        if (!string.Equals(_name, "lanvedor-mcp-memory", StringComparison.OrdinalIgnoreCase) ||
            tool.Name is not (
                "createExecutionEnvironment" or
                "stopExecutionEnvironment" or
                "destroyExecutionEnvironment"))
        {
            return;
        }
        // The description names the environment from the environmentId argument when present;
        // otherwise it uses a generic phrase.
        string target = ReadArgumentString(arguments, "environmentId")
            ?? "the current workspace environment";
        string description = tool.Name switch
        {
            "createExecutionEnvironment" =>
                "Create and provision a managed sandbox on this session's machine.",
            "stopExecutionEnvironment" =>
                $"Stop execution environment {target}. Active work remains protected.",
            _ =>
                $"Permanently destroy execution environment {target}. Force is disabled; attached workspaces and active work remain protected.",
        };
        // The request id adds a fresh GUID, so repeated calls in the same turn never share an id.
        // The input is copied into a new dictionary so the request holds its own map of the
        // arguments.
        var answer = await ctx.Session.WaitPermissionAsync(new PermissionRequest
        {
            Id = "mcp:lifecycle:" + tool.Name + ":" + (ctx.TurnId ?? string.Empty) + ":" + Guid.NewGuid().ToString("N"),
            ToolName = "mcp__lanvedor-mcp-memory__" + tool.Name,
            Description = description,
            Input = new Dictionary<string, object?>(arguments, StringComparer.Ordinal),
            AgentId = ctx.AgentId,
            TurnId = ctx.TurnId,
            IsOrchestrated = ctx.IsOrchestrated,
        }, ct).ConfigureAwait(false);
        // Any decision other than Deny or Abort lets the call proceed.
        if (answer.Decision is PermissionDecision.Deny or PermissionDecision.Abort)
        {
            // A refusal marks the turn's error sink and throws, so the MCP call is never made.
            ctx.ErrorSink.IsError = true;
            throw new InvalidOperationException(
                $"Execution-environment lifecycle action denied by user{(answer.Reason is null ? "." : $": {answer.Reason}")}");
        }
    }

    /// <summary>
    /// Reads a trimmed non-blank string argument, accepting either a CLR string or a JSON string
    /// element; any other value, missing key or blank text gives null.
    /// </summary>
    private static string? ReadArgumentString(
        IReadOnlyDictionary<string, object?> arguments,
        string key)
    {
        if (!arguments.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }
        return value switch
        {
            string text when !string.IsNullOrWhiteSpace(text) => text.Trim(),
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString()?.Trim() is { Length: > 0 } text ? text : null,
            _ => null,
        };
    }

    /// <summary>
    /// Only non-blank values are written, so an unset context value never overwrites or adds an
    /// entry.
    /// </summary>
    private static void SetIfPresent(Dictionary<string, object?> arguments, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            arguments[key] = value;
        }
    }

    /// <summary>
    /// Undefined or null arguments become an empty ordinal dictionary. A JSON array or scalar makes
    /// Deserialize throw.
    /// </summary>
    private static Dictionary<string, object?> ToDictionary(JsonElement args)
    {
        if (args.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return new Dictionary<string, object?>(StringComparer.Ordinal);
        }
        return JsonSerializer.Deserialize<Dictionary<string, object?>>(args.GetRawText(), Json)
               ?? new Dictionary<string, object?>(StringComparer.Ordinal);
    }

    /// <summary>
    /// If the inspector finds sensitive kinds in the exception, only their names are reported.
    /// Otherwise the redacted message is returned, prefixed with auth failed: when it mentions 401
    /// or Unauthorized; for example, a redacted message containing 401 Unauthorized becomes auth
    /// failed: followed by that message.
    /// </summary>
    internal static string NormalizeError(Exception ex)
    {
        var kinds = SensitiveEgressInspector.FindExceptionKinds(ex);
        if (kinds.Count > 0)
        {
            return "Sensitive error details were blocked (" + string.Join(',', kinds) + ").";
        }
        string raw = SensitiveEgressInspector.RedactTextOrJson(ex.Message);
        return raw.Contains("401", StringComparison.OrdinalIgnoreCase) || raw.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
            ? "auth failed: " + raw
            : raw;
    }

    /// <summary>
    /// Maps an exception to a fixed type label for logs. Order matters: SocketException precedes
    /// its base Win32Exception, and the file, directory and end-of-stream exceptions precede their
    /// base IOException. Subclasses of listed types, such as ObjectDisposedException under
    /// InvalidOperationException, take the label of the first matching base.
    /// </summary>
    internal static string SafeExceptionType(Exception exception) =>
        exception switch
        {
            SocketException => nameof(SocketException),
            System.ComponentModel.Win32Exception => nameof(System.ComponentModel.Win32Exception),
            System.Net.Http.HttpRequestException => nameof(System.Net.Http.HttpRequestException),
            FileNotFoundException => nameof(FileNotFoundException),
            DirectoryNotFoundException => nameof(DirectoryNotFoundException),
            UnauthorizedAccessException => nameof(UnauthorizedAccessException),
            EndOfStreamException => nameof(EndOfStreamException),
            TimeoutException => nameof(TimeoutException),
            OperationCanceledException => nameof(OperationCanceledException),
            IOException => nameof(IOException),
            InvalidOperationException => nameof(InvalidOperationException),
            _ => "OtherException",
        };

    /// <summary>
    /// Gives a numeric or fixed failure code without any message text. For example, an
    /// HttpRequestException carrying status 404 gives http_404, and one without a status gives
    /// http.
    /// </summary>
    internal static string SafeFailureCode(Exception exception) =>
        exception switch
        {
            SocketException socket => "socket_" + ((int)socket.SocketErrorCode).ToString(CultureInfo.InvariantCulture),
            System.ComponentModel.Win32Exception win32 => "win32_" + win32.NativeErrorCode.ToString(CultureInfo.InvariantCulture),
            System.Net.Http.HttpRequestException http =>
                http.StatusCode is { } status
                    ? "http_" + ((int)status).ToString(CultureInfo.InvariantCulture)
                    : "http",
            FileNotFoundException => "file_not_found",
            DirectoryNotFoundException => "directory_not_found",
            UnauthorizedAccessException => "access_denied",
            EndOfStreamException => "end_of_stream",
            TimeoutException => "timeout",
            OperationCanceledException => "canceled",
            IOException => "io",
            InvalidOperationException => "invalid_operation",
            _ => "other",
        };

    /// <summary>
    /// Throws SensitiveValueBlockedException when the inspector finds any sensitive kind in the
    /// model's arguments. This runs before enrichment, so the daemon's own tokens are never part of
    /// what is inspected here.
    /// </summary>
    internal void EnsureModelArgumentsSafe(IReadOnlyDictionary<string, object?> arguments)
    {
        var kinds = SensitiveEgressInspector.FindKinds(arguments);
        if (kinds.Count == 0)
        {
            return;
        }
        _logger.LogWarning(
            "MCP request blocked before trusted context enrichment: server={Server} kinds={Kinds}.",
            _name,
            string.Join(',', kinds));
        // Report {kinds} but never the sensitive argument content.
        throw new SensitiveValueBlockedException();
    }

    /// <summary>
    /// Replaces a whole result containing any sensitive kind with a fixed message and marks the
    /// turn's error sink. Otherwise the result passes through unchanged.
    /// </summary>
    internal string GuardToolResultForModel(string result, ToolCallContext ctx)
    {
        var kinds = SensitiveEgressInspector.FindKinds(result);
        if (kinds.Count == 0)
        {
            return result;
        }
        ctx.ErrorSink.IsError = true;
        _logger.LogWarning(
            "MCP result blocked before transcript/model delivery: server={Server} kinds={Kinds}.",
            _name,
            string.Join(',', kinds));
        return "Sensitive content was blocked at the tool boundary. Use a named vault reference or an authorized credential lease.";
    }

    /// <summary>
    /// Disposes the client and then the connect lock. Any later call that needs to connect fails on
    /// the disposed lock.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisposeClientAsync().ConfigureAwait(false);
        _connectLock.Dispose();
    }

    /// <summary>
    /// The tool snapshot is cleared even when no client exists, so callers never see tools from a
    /// closed connection.
    /// </summary>
    private async ValueTask DisposeClientAsync()
    {
        if (_client is not null)
        {
            await _client.DisposeAsync().ConfigureAwait(false);
            _client = null;
        }
        _tools = Array.Empty<McpClientTool>();
    }

}
