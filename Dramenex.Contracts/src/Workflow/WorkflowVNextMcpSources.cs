/*
 * Describes MCP servers and the platform event feed as a catalog of observable collections,
 * validates whether a collection can be enabled and how it is bound, and runs the polling observer
 * that turns fetched pages into change events. BuildCatalog feeds each server through
 * DescribeServer, which uses DescribeResource, DescribeTemplate and DescribeInvocation to pick an
 * observation mode (native_event, cursor_delta, snapshot, hash or unsupported) from tool schemas
 * and an optional observation profile. Observe takes a collection, its stored checkpoint and
 * either a page or a transport error. It sends each page to the observer for that mode, and
 * Finalize then filters by change kind, deduplicates through the store and persists the
 * checkpoint. All checkpoint state passes through ReadCheckpoint and WriteCheckpoint, which bound
 * its size and strip secret-shaped values, so each observer works on a CheckpointState copy and
 * returns a freshly written document.
 */
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Every member is static. The only changing state is the checkpoint JSON handed in and returned,
/// plus the optional observation store passed to Observe.
/// </summary>
public static class WorkflowVNextMcpSources
{
    /// <summary>
    /// Whole-collection change kind. It is the only kind offered when identity is not stable, and
    /// when it is requested Finalize lets events of every kind through.
    /// </summary>
    public const string ChangedOnly = "collection_changed";

    /// <summary>
    /// Observation modes known to the validators and to ReadCheckpoint. A stored checkpoint naming
    /// any other mode reads back with a null observation.
    /// </summary>
    public static readonly IReadOnlyList<string> Observations =
    [
        "native_event", "cursor_delta", "snapshot", "hash", "unsupported",
    ];

    /// <summary>
    /// Every change kind a trigger may request; ValidateSourceEnablement reports
    /// unknown_change_kind for anything else.
    /// </summary>
    public static readonly IReadOnlyList<string> ChangeKinds =
    [
        "item_added", "item_updated", "item_removed", ChangedOnly,
    ];

    /// <summary>
    /// Per-item kinds. They need a stable identity both to pass enablement and to be emitted by
    /// ObserveNative.
    /// </summary>
    public static readonly IReadOnlyList<string> ItemChangeKinds =
    [
        "item_added", "item_updated", "item_removed",
    ];

    /// <summary>
    /// The binding kinds that DescribeResource, DescribeTemplate and DescribeInvocation assign to
    /// catalog collections.
    /// </summary>
    public static readonly IReadOnlyList<string> BindingKinds =
    [
        "resource", "resource-template", "tool", "query",
    ];

    /// <summary>
    /// Source statuses under which change kinds are selectable and SupportedKinds returns anything;
    /// every other status yields no kinds.
    /// </summary>
    public static readonly IReadOnlyList<string> LiveStatuses = ["connected", "connecting"];

    /// <summary>
    /// Input leaves that DeriveBindings classifies as cursor or watermark inputs. They are matched
    /// against the last dot segment of a path, case-sensitively.
    /// </summary>
    private static readonly HashSet<string> CursorLeaves = new(StringComparer.Ordinal)
    {
        "cursor", "after", "since", "watermark", "pageToken", "nextPageToken",
    };

    /// <summary>
    /// Leaves used as the last-resort identity in ResolveIdentityFields, and only for top-level
    /// readable properties.
    /// </summary>
    private static readonly HashSet<string> ConservativeIdentityLeaves = new(StringComparer.Ordinal)
    {
        "id", "uuid", "uri",
    };

    /// <summary>
    /// Input leaves that DeriveBindings offers as operator-bound values, such as repository
    /// coordinates and paging size.
    /// </summary>
    private static readonly HashSet<string> BindLeaves = new(StringComparer.Ordinal)
    {
        "owner", "repo", "repository", "org", "project", "workspace", "account",
        "page", "per_page", "limit", "state",
    };

    /// <summary>
    /// Keys dropped by RedactNode and Canonical at every depth. Items that differ only in, say,
    /// observedAt hash identically and therefore produce no item_updated.
    /// </summary>
    private static readonly HashSet<string> VolatileLeaves = new(StringComparer.Ordinal)
    {
        "observedAt", "polledAt", "fetchedAt", "now", "random", "nonce",
    };

    /// <summary>
    /// Shape required of a non-platform providerAccountId: the acct_ prefix followed by one or more
    /// letters, digits, dots, underscores, colons or hyphens, and nothing else.
    /// </summary>
    private static readonly Regex AccountHandle = new(
        "^acct_[A-Za-z0-9._:-]+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex TemplateVar = new(
        "\\{([A-Za-z0-9_]+)\\}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Profile path syntax: one to eight dot-separated segments, each starting with a letter or
    /// underscore. 'data.items' matches; 'a..b' and '1x' do not. \z rejects a trailing newline that
    /// $ would accept.
    /// </summary>
    private static readonly Regex ObservationProfilePath = new(
        @"^[A-Za-z_][A-Za-z0-9_-]*(?:\.[A-Za-z_][A-Za-z0-9_-]*){0,7}\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The closed set of profile keys. TryParseObservationProfile rejects any key outside it and
    /// requires all of them except cursorModeInputPath.
    /// </summary>
    private static readonly HashSet<string> ObservationProfileFields = new(StringComparer.Ordinal)
    {
        "contract", "contractVersion", "tool", "itemsPath", "identityPath",
        "identityType", "scopePaths", "scopeSeparator", "identitySeparator",
        "cursorInputPath", "pageSizeInputPath", "pageSizeLimit", "cursorModeInputPath",
        "nextCursorPath", "hasMorePath", "requiredItemProperties",
    };

    // The credential-handling tripwire uses a non-secret-pattern canary because the
    // platform output scanner intentionally redacts every secret-shaped value.
    public const string SecretCanary = "sk_live_dramenex2015canaryNEVER";

    /// <summary>
    /// Polling defaults. DefaultPollingLimits falls back to them when a server supplies no positive
    /// override.
    /// </summary>
    public const int DefaultMinIntervalMs = 15_000;
    public const int DefaultMaxIntervalMs = 300_000;
    public const int DefaultMaxPageSize = 100;
    public const int DefaultMaxPagesPerTick = 5;
    /// <summary>
    /// Wait applied after a malformed page, an incomplete or nondeterministic snapshot, an outage
    /// or a provider error. It is also the rate-limit wait when no retryAfter is given.
    /// </summary>
    public const int DefaultBackoffMs = 30_000;
    /// <summary>
    /// Ceiling on any rate-limit backoff, counted from the current tick's now.
    /// </summary>
    public const int MaxBackoffMs = 300_000;
    /// <summary>
    /// Lower bound for both interval limits in ValidatePollingLimits; the upper bound is
    /// DefaultMaxIntervalMs.
    /// </summary>
    public const int MinPollIntervalMs = 5_000;
    /// <summary>
    /// Character cap for a serialized checkpoint. WriteCheckpoint gives up the snapshot map when
    /// the cap is exceeded.
    /// </summary>
    public const int MaxCheckpointChars = 3_500;

    /// <summary>
    /// Each field falls back to its default unless the override is positive. Overrides with
    /// MinIntervalMs 0 and MaxPageSize 50 give 15000 and 50, and null overrides give all four
    /// defaults. Ranges are not checked here; ValidatePollingLimits does that.
    /// </summary>
    public static WorkflowVNextMcpPollingLimits DefaultPollingLimits(
        WorkflowVNextMcpPollingLimits? overrides = null) => new(
            overrides?.MinIntervalMs is > 0 ? overrides.MinIntervalMs : DefaultMinIntervalMs,
            overrides?.MaxIntervalMs is > 0 ? overrides.MaxIntervalMs : DefaultMaxIntervalMs,
            overrides?.MaxPageSize is > 0 ? overrides.MaxPageSize : DefaultMaxPageSize,
            overrides?.MaxPagesPerTick is > 0 ? overrides.MaxPagesPerTick : DefaultMaxPagesPerTick);

    /// <summary>
    /// Parses a strict paginated-snapshot profile and returns false at the first broken rule,
    /// leaving profile null. Every other profile method, and DescribeInvocation, goes through this
    /// parser, so a profile either passes whole or is treated as unusable.
    /// </summary>
    public static bool TryParseObservationProfile(
        JsonElement? value,
        out WorkflowVNextMcpObservationProfile? profile)
    {
        profile = null;
        if (value is not { ValueKind: JsonValueKind.Object } source)
        {
            return false;
        }
        // Tracks names already seen. A document that repeats a key, which EnumerateObject still
        // reports twice, is rejected just like an unknown key.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in source.EnumerateObject())
        {
            if (!ObservationProfileFields.Contains(property.Name) || !names.Add(property.Name))
            {
                return false;
            }
        }
        // Every key but cursorModeInputPath must be present; their values are checked further
        // down.
        if (ObservationProfileFields.Where(name => name != "cursorModeInputPath")
            .Any(name => !names.Contains(name)))
        {
            return false;
        }
        var contract = StringProp(source, "contract");
        // A missing, non-numeric or non-Int32 version reads as 0, which then fails the version 1
        // check. pageSizeLimit is read the same way and fails its 1..1000 range.
        var version = source.TryGetProperty("contractVersion", out var versionElement)
            && versionElement.ValueKind == JsonValueKind.Number
            && versionElement.TryGetInt32(out var parsedVersion)
                ? parsedVersion
                : 0;
        var tool = StringProp(source, "tool");
        var itemsPath = StringProp(source, "itemsPath");
        var identityPath = StringProp(source, "identityPath");
        var identityType = StringProp(source, "identityType");
        var scopeSeparator = StringProp(source, "scopeSeparator");
        var identitySeparator = StringProp(source, "identitySeparator");
        var cursorInputPath = StringProp(source, "cursorInputPath");
        var pageSizeInputPath = StringProp(source, "pageSizeInputPath");
        var pageSizeLimit = source.TryGetProperty("pageSizeLimit", out var limitElement)
            && limitElement.ValueKind == JsonValueKind.Number
            && limitElement.TryGetInt32(out var parsedLimit)
                ? parsedLimit
                : 0;
        var cursorModeInputPath = StringProp(source, "cursorModeInputPath");
        var nextCursorPath = StringProp(source, "nextCursorPath");
        var hasMorePath = StringProp(source, "hasMorePath");

        // One combined gate: the fixed contract name and version 1, path syntax for every path
        // field, identityType integer or string, separators of one to eight punctuation
        // characters, pageSizeLimit in 1..1000, scopePaths an array and requiredItemProperties an
        // object. The optional cursor mode path is only checked when its key is present.
        if (contract != "dramenex.mcp.observation.paginated-snapshot" || version != 1 ||
            !IsObservationPath(tool) || !IsObservationPath(itemsPath) || !IsObservationPath(identityPath) ||
            identityType is not ("integer" or "string") ||
            !source.TryGetProperty("scopePaths", out var scopePathsElement) ||
            scopePathsElement.ValueKind != JsonValueKind.Array ||
            !IsObservationMetadata(scopeSeparator) || !IsObservationMetadata(identitySeparator) ||
            !IsObservationPath(cursorInputPath) || !IsObservationPath(pageSizeInputPath) ||
            pageSizeLimit is < 1 or > 1000 ||
            (names.Contains("cursorModeInputPath") && !IsObservationPath(cursorModeInputPath)) ||
            !IsObservationPath(nextCursorPath) || !IsObservationPath(hasMorePath) ||
            !source.TryGetProperty("requiredItemProperties", out var requiredElement) ||
            requiredElement.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var scopeCount = scopePathsElement.GetArrayLength();
        // One to four scope values make up the identity namespace that
        // TryBindObservationIdentityNamespace builds later.
        if (scopeCount is < 1 or > 4)
        {
            return false;
        }
        var scopePaths = new List<string>();
        var seenScopePaths = new HashSet<string>(StringComparer.Ordinal);
        // Each scope path must be a string with valid path syntax and must not repeat. Order is
        // kept because it fixes the order of parts in the namespace.
        foreach (var path in scopePathsElement.EnumerateArray())
        {
            if (path.ValueKind != JsonValueKind.String ||
                path.GetString() is not { } scopePath ||
                !IsObservationPath(scopePath) || !seenScopePaths.Add(scopePath))
            {
                return false;
            }
            scopePaths.Add(scopePath);
        }
        var requiredProperties = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys are item paths and values one of five type names. TryAdd catches a key that appears
        // twice in the JSON.
        foreach (var property in requiredElement.EnumerateObject())
        {
            if (!IsObservationPath(property.Name) ||
                property.Value.ValueKind != JsonValueKind.String ||
                property.Value.GetString() is not ("string" or "integer" or "string-array" or "boolean" or "number") ||
                !requiredProperties.TryAdd(property.Name, property.Value.GetString()!))
            {
                return false;
            }
        }
        // At most sixteen required properties, and neither the items path nor the identity path
        // may double as a scope input.
        if (requiredProperties.Count > 16 ||
            scopePaths.Contains(itemsPath, StringComparer.Ordinal) ||
            scopePaths.Contains(identityPath, StringComparer.Ordinal))
        {
            return false;
        }
        // Item paths checked together: the required properties plus the identity path,
        // deduplicated.
        var itemPaths = requiredProperties.Keys.Append(identityPath).Distinct(StringComparer.Ordinal).ToArray();
        // Rejects any item path whose leaf looks like a credential, an identity path listed with a
        // type other than identityType, and overlapping paths where one is a dotted prefix of the
        // other, such as 'user' and 'user.login', which would describe the same value twice.
        if (itemPaths.Any(path => IsSensitivePropertyName(Leaf(path))) ||
            (requiredProperties.TryGetValue(identityPath, out var requiredIdentityType) &&
             !string.Equals(requiredIdentityType, identityType, StringComparison.Ordinal)) ||
            itemPaths.Any(path => itemPaths.Any(other => !string.Equals(path, other, StringComparison.Ordinal) &&
                (path.StartsWith(other + ".", StringComparison.Ordinal) ||
                 other.StartsWith(path + ".", StringComparison.Ordinal)))))
        {
            return false;
        }

        // The non-null assertions hold because each of those fields passed IsObservationPath,
        // which fails on null.
        profile = new WorkflowVNextMcpObservationProfile(
            contract, version, tool!, itemsPath!, identityPath!, identityType!,
            scopePaths, scopeSeparator!, identitySeparator!, cursorInputPath!,
            pageSizeInputPath!, pageSizeLimit, cursorModeInputPath, nextCursorPath!,
            hasMorePath!, requiredProperties);
        return true;
    }

    /// <summary>
    /// Null and strings over 128 characters fail before the regex runs.
    /// </summary>
    private static bool IsObservationPath(string? text) =>
        text is { Length: <= 128 } && ObservationProfilePath.IsMatch(text);
    /// <summary>
    /// Separator text: one to eight characters, none a letter, digit or control character. '/' and
    /// '::' pass; 'a' and the empty string fail.
    /// </summary>
    private static bool IsObservationMetadata(string? text) =>
        text is { Length: >= 1 and <= 8 } &&
        text.All(character => !char.IsLetterOrDigit(character) && !char.IsControl(character));

    /// <summary>
    /// Convenience overload that reads name, schemas and read-only flag from a tool binding. An
    /// unparsable profile is never current.
    /// </summary>
    public static bool IsObservationProfileCurrent(
        JsonElement? value,
        WorkflowVNextMcpToolBinding tool) =>
        TryParseObservationProfile(value, out var profile) &&
        IsObservationProfileCurrent(profile!, tool.Name, tool.InputSchema,
            tool.OutputSchema, tool.ReadOnly);

    /// <summary>
    /// Checks a parsed profile against a tool's live shape. Input checks always run. Output checks
    /// run only when an output schema is present; a missing or null output schema counts as
    /// current, and returned pages are then validated against the profile instead.
    /// </summary>
    public static bool IsObservationProfileCurrent(
        WorkflowVNextMcpObservationProfile profile,
        string toolName,
        JsonElement? inputSchema,
        JsonElement? outputSchema,
        bool readOnly)
    {
        // Input requirements: a read-only tool with the profiled name and an object input schema.
        // Every scope path must be a required string, the cursor input a string that may be null,
        // the page size numeric (integer also passes), and the cursor mode input boolean when the
        // profile names one.
        if (!readOnly || !string.Equals(profile.Tool, toolName, StringComparison.Ordinal) ||
            inputSchema is not { ValueKind: JsonValueKind.Object } inputSchemaElement ||
            !SchemaTypeIs(inputSchemaElement, "", "object") ||
            profile.ScopePaths.Any(path => !SchemaTypeIs(inputSchemaElement, path, "string") ||
                !SchemaPathIsRequired(inputSchemaElement, path)) ||
            !SchemaTypeIs(inputSchemaElement, profile.CursorInputPath, "string", true) ||
            !SchemaTypeIs(inputSchemaElement, profile.PageSizeInputPath, "number") ||
            profile.CursorModeInputPath is { } cursorModePath &&
                !SchemaTypeIs(inputSchemaElement, cursorModePath, "boolean"))
        {
            return false;
        }
        // The page size schema is resolved once more to read its numeric bounds.
        if (!TryResolveSchemaPath(inputSchemaElement, profile.PageSizeInputPath,
                out var pageSizeSchema))
        {
            return false;
        }
        // A declared maximum must be a finite number of at least 1 and not below the profile's
        // limit. Maximum 100 with pageSizeLimit 200 fails; maximum 500 passes.
        if (pageSizeSchema.TryGetProperty("maximum", out var maximumElement) &&
            (maximumElement.ValueKind != JsonValueKind.Number ||
             !maximumElement.TryGetDouble(out var maximumValue) ||
             !double.IsFinite(maximumValue) || maximumValue < 1 ||
             profile.PageSizeLimit > maximumValue))
        {
            return false;
        }
        // A declared minimum must not exceed the profile's limit, so the observer can always ask
        // for pageSizeLimit items.
        if (pageSizeSchema.TryGetProperty("minimum", out var minimumElement) &&
            (minimumElement.ValueKind != JsonValueKind.Number ||
             !minimumElement.TryGetDouble(out var minimumValue) ||
             !double.IsFinite(minimumValue) || minimumValue > profile.PageSizeLimit))
        {
            return false;
        }
        // Optional pagination inputs are only safe if every advertised authorized value
        // keeps an explicit first-page request from overriding a cursor omitted by the client.
        // Conservatively require an unconstrained numeric field rather than reasoning over arbitrary JSON Schema.
        if (pageSizeSchema.TryGetProperty("enum", out _) ||
            pageSizeSchema.TryGetProperty("const", out _) ||
            pageSizeSchema.TryGetProperty("exclusiveMinimum", out _) ||
            pageSizeSchema.TryGetProperty("exclusiveMaximum", out _) ||
            pageSizeSchema.TryGetProperty("multipleOf", out _))
        {
            return false;
        }

        // A non-object output schema fails. An absent, undefined or null one ends the check as
        // current.
        if (outputSchema.HasValue &&
            outputSchema.Value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
        {
            if (outputSchema.Value.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
        }
        else
        {
            return true;
        }
        // Output requirements: an object schema whose items path resolves to an array of object
        // items, each carrying the identity typed as identityType (nullable allowed) and every
        // required property at its declared type. There must also be a nullable string next cursor
        // and a boolean hasMore, and items, next cursor and hasMore must be required along their
        // full paths.
        return SchemaTypeIs(outputSchema.Value, "", "object") &&
               TryResolveSchemaPath(outputSchema.Value, profile.ItemsPath, out var itemsSchema) &&
               SchemaTypeIs(itemsSchema, "", "array") &&
               itemsSchema.TryGetProperty("items", out var itemSchemaElement) &&
               ResolveSchemaReference(outputSchema.Value, itemSchemaElement,
                   depth: 0) is { ValueKind: JsonValueKind.Object } itemSchema &&
               SchemaTypeIs(itemSchema, "", "object") &&
               SchemaTypeIs(itemSchema, profile.IdentityPath, profile.IdentityType, true) &&
               SchemaTypeIs(outputSchema.Value, profile.NextCursorPath, "string", true) &&
               SchemaTypeIs(outputSchema.Value, profile.HasMorePath, "boolean") &&
               SchemaPathIsRequired(outputSchema.Value, profile.ItemsPath) &&
               SchemaPathIsRequired(outputSchema.Value, profile.NextCursorPath) &&
               SchemaPathIsRequired(outputSchema.Value, profile.HasMorePath) &&
               profile.RequiredItemProperties.All(pair => SchemaTypeIs(itemSchema, pair.Key, pair.Value, true));
    }

    public static bool TryBindObservationIdentityNamespace(
        WorkflowVNextMcpCollection collection,
        JsonElement? binding,
        out WorkflowVNextMcpCollection bound)
    {
        // The namespace is built only from the caller-selected scope values.
        // `IdentityPath` is the item's own field; it never becomes a namespace.
        bound = collection with { IdentityNamespace = null };
        // Without a parsable profile the namespace stays null. That counts as success only when no
        // profile was declared at all; a declared but broken profile fails.
        if (!TryParseObservationProfile(collection.ObservationProfile, out var profile))
        {
            return collection.ObservationProfile is null or { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined };
        }
        // A profiled collection needs an object binding to read its scope values from.
        if (binding is not { ValueKind: JsonValueKind.Object } bindingValue)
        {
            return false;
        }
        var parts = new List<string>(profile.ScopePaths.Count);
        foreach (var path in profile.ScopePaths)
        {
            // Each scope path must be an allowed bind property, and its bound value a non-empty
            // string of at most 128 characters drawn from ASCII letters, digits, '-', '.' and '_'.
            if (!collection.BindProperties.Contains(path, StringComparer.Ordinal) ||
                !TryReadProfileValue(bindingValue, path, out var scope) ||
                scope.ValueKind != JsonValueKind.String ||
                scope.GetString() is not { } text || text.Length is 0 or > 128 ||
                text.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                    character is not ('-' or '.' or '_')))
            {
                return false;
            }
            parts.Add(text);
        }
        // Parts are joined by the scope separator and closed by the identity separator. Scopes
        // owner 'o' and repo 'r' with separators '/' and '#' give 'o/r#', to which ProjectIdentity
        // prepends nothing more than this prefix before each item's identity, as in 'o/r#42'.
        var identityNamespace = string.Join(profile.ScopeSeparator, parts) +
            profile.IdentitySeparator;
        bound = collection with { IdentityNamespace = identityNamespace };
        return true;
    }

    /// <summary>
    /// Walks a dotted path through nested objects only. Arrays are not indexed, and an empty path
    /// returns the root itself.
    /// </summary>
    private static bool TryReadProfileValue(
        JsonElement root,
        string path,
        out JsonElement value)
    {
        value = root;
        foreach (var segment in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (value.ValueKind != JsonValueKind.Object ||
                !value.TryGetProperty(segment, out var child))
            {
                return false;
            }
            value = child;
        }
        return true;
    }

    /// <summary>
    /// Reads the profiled tool name. On any profile failure toolName is empty and the result is
    /// false.
    /// </summary>
    public static bool TryGetProfileTool(JsonElement? value, out string toolName)
    {
        if (TryParseObservationProfile(value, out var profile))
        {
            toolName = profile!.Tool;
            return true;
        }
        toolName = "";
        return false;
    }

    /// <summary>
    /// Two absent profiles are equal; one absent, or either unparsable, is unequal. A JSON null
    /// element is not absence here: it fails to parse and so compares unequal. Otherwise every
    /// parsed field is compared ordinally, scope paths in order and required properties as an
    /// unordered map.
    /// </summary>
    public static bool ObservationProfilesEqual(JsonElement? left, JsonElement? right)
    {
        if (left is null || right is null)
        {
            return left is null && right is null;
        }
        if (!TryParseObservationProfile(left, out var leftProfile) ||
            !TryParseObservationProfile(right, out var rightProfile))
        {
            return false;
        }
        return leftProfile!.Contract == rightProfile!.Contract &&
               leftProfile.ContractVersion == rightProfile.ContractVersion &&
               leftProfile.Tool == rightProfile.Tool &&
               leftProfile.ItemsPath == rightProfile.ItemsPath &&
               leftProfile.IdentityPath == rightProfile.IdentityPath &&
               leftProfile.IdentityType == rightProfile.IdentityType &&
               leftProfile.ScopePaths.SequenceEqual(rightProfile.ScopePaths, StringComparer.Ordinal) &&
               leftProfile.ScopeSeparator == rightProfile.ScopeSeparator &&
               leftProfile.IdentitySeparator == rightProfile.IdentitySeparator &&
               leftProfile.CursorInputPath == rightProfile.CursorInputPath &&
               leftProfile.PageSizeInputPath == rightProfile.PageSizeInputPath &&
               leftProfile.PageSizeLimit == rightProfile.PageSizeLimit &&
               leftProfile.CursorModeInputPath == rightProfile.CursorModeInputPath &&
               leftProfile.NextCursorPath == rightProfile.NextCursorPath &&
               leftProfile.HasMorePath == rightProfile.HasMorePath &&
               leftProfile.RequiredItemProperties.Count == rightProfile.RequiredItemProperties.Count &&
               leftProfile.RequiredItemProperties.All(pair =>
                   rightProfile.RequiredItemProperties.TryGetValue(pair.Key, out var rightType) &&
                   string.Equals(pair.Value, rightType, StringComparison.Ordinal));
    }

    /// <summary>
    /// Checks a schema node's declared type. The type keyword may be one string or an array; a node
    /// without it declares nothing and fails every check. 'number' also accepts 'integer'. Unless
    /// allowNull is set, a declared 'null' alternative fails, so ['string','null'] passes only with
    /// allowNull.
    /// </summary>
    private static bool SchemaTypeIs(
        JsonElement root,
        string path,
        string expected,
        bool allowNull = false)
    {
        var element = path.Length == 0
            ? root
            : TryResolveProfileSchemaPath(root, path, out var resolved) ? resolved : default;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var declared = new HashSet<string>(StringComparer.Ordinal);
        if (element.TryGetProperty("type", out var typeElement))
        {
            if (typeElement.ValueKind == JsonValueKind.String)
            {
                declared.Add(typeElement.GetString() ?? "");
            }
            else if (typeElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in typeElement.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        declared.Add(item.GetString() ?? "");
                    }
                }
            }
        }
        // A string-array needs an array type and an items schema typed string. The recursion
        // reaches that node through an 'items' segment, which TryResolveProfileSchemaPath treats
        // as the array element schema.
        if (expected == "string-array")
        {
            return declared.Contains("array") && (allowNull || !declared.Contains("null")) &&
                   element.TryGetProperty("items", out _) &&
                   SchemaTypeIs(root, path.Length == 0 ? "items" : path + ".items", "string");
        }
        // For every other expected type the name must be declared outright, and a declared null is
        // tolerated only when allowNull is set.
        return (expected == "number" ? declared.Contains("number") || declared.Contains("integer") : declared.Contains(expected)) &&
               (allowNull || !declared.Contains("null"));
    }

    /// <summary>
    /// Like TryResolveSchemaPath, except that a segment named 'items' steps into the array element
    /// schema instead of a property. 'data.items.name' therefore means the name field of each
    /// element of data. $ref is resolved before each step and on the final node.
    /// </summary>
    private static bool TryResolveProfileSchemaPath(
        JsonElement root,
        string path,
        out JsonElement resolved)
    {
        resolved = default;
        var current = root;
        foreach (var segment in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            current = ResolveSchemaReference(root, current, depth: 0);
            if (current.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            if (segment == "items")
            {
                if (!current.TryGetProperty("items", out current))
                {
                    return false;
                }
            }
            else if (!current.TryGetProperty("properties", out var properties) ||
                     properties.ValueKind != JsonValueKind.Object ||
                     !properties.TryGetProperty(segment, out current))
            {
                return false;
            }
        }
        resolved = ResolveSchemaReference(root, current, depth: 0);
        return resolved.ValueKind == JsonValueKind.Object;
    }

    /// <summary>
    /// True only when every segment is listed in its parent's required array and present under
    /// properties, resolving $ref at each level. An empty path is trivially required. Unlike the
    /// profile resolver, 'items' is an ordinary property name here.
    /// </summary>
    private static bool SchemaPathIsRequired(JsonElement root, string path)
    {
        var current = root;
        foreach (var segment in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            current = ResolveSchemaReference(root, current, depth: 0);
            if (current.ValueKind != JsonValueKind.Object ||
                !current.TryGetProperty("required", out var required) ||
                required.ValueKind != JsonValueKind.Array ||
                !required.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String &&
                    item.GetString() == segment) ||
                !current.TryGetProperty("properties", out var properties) ||
                properties.ValueKind != JsonValueKind.Object ||
                !properties.TryGetProperty(segment, out current))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Adds the canary check to the log-level secret detector. Null and empty values are never
    /// secret.
    /// </summary>
    public static bool ContainsSecret(string? value) =>
        !string.IsNullOrEmpty(value) &&
        (value.Contains(SecretCanary, StringComparison.Ordinal) ||
         WorkflowVNextLogs.ContainsSecret(value));

    /// <summary>
    /// Lists dotted property paths of a schema, keeping only paths that resolve through properties
    /// and whose leaf name or schema flags do not mark them secret. A non-object schema gives an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<string> EnumerateSchemaProperties(JsonElement? schema)
    {
        if (schema is not { ValueKind: JsonValueKind.Object } value)
        {
            return Array.Empty<string>();
        }
        return McpJsonSchemaProperties.Enumerate(value, 4, 40)
            .Where(path =>
                TryResolveSchemaPath(value, path, out var resolved) &&
                !IsSecretProperty(path, resolved))
            .ToArray();
    }

    /// <summary>
    /// Splits schema paths by their last segment into bindable, identity-like and cursor inputs.
    /// Other is every path that is neither bindable nor a cursor, so identity-like paths appear
    /// there too. Example: 'repo.owner' goes to Bind, 'id' to ConservativeIdentity and Other,
    /// 'cursor' to Cursor.
    /// </summary>
    public static (
        IReadOnlyList<string> Bind,
        IReadOnlyList<string> ConservativeIdentity,
        IReadOnlyList<string> Cursor,
        IReadOnlyList<string> Other) DeriveBindings(JsonElement? schema)
    {
        var paths = EnumerateSchemaProperties(schema);
        return (
            Bind: paths.Where(path => BindLeaves.Contains(Leaf(path))).ToArray(),
            ConservativeIdentity: paths.Where(path => ConservativeIdentityLeaves.Contains(Leaf(path))).ToArray(),
            Cursor: paths.Where(path => CursorLeaves.Contains(Leaf(path))).ToArray(),
            Other: paths.Where(path => !BindLeaves.Contains(Leaf(path)) && !CursorLeaves.Contains(Leaf(path))).ToArray());
    }

    /// Projects item identity from the declared identity fields.
    /// Without identityFields, no identity is projected.
    public static string? ProjectIdentity(
        JsonElement item,
        IReadOnlyList<string> identityFields,
        string? identityNamespace = null)
    {
        // Null when the item is not an object or no identity fields are given.
        if (item.ValueKind != JsonValueKind.Object || identityFields is not { Count: > 0 })
        {
            return null;
        }
        var parts = new List<string>(identityFields.Count);
        foreach (var field in identityFields)
        {
            // Every field must resolve to a scalar. A missing, null, object or array value aborts
            // the whole identity rather than leaving a gap in it.
            if (WorkflowValues.ReadPath(item, field) is not { } value ||
                value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null or JsonValueKind.Object or JsonValueKind.Array)
            {
                return null;
            }
            // Strings contribute their text; numbers and booleans their JSON text, so 7 gives '7'
            // and true gives 'true'. Blank text aborts as well.
            var text = value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : value.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            parts.Add(text.Trim());
        }
        // Trimmed parts are joined with '|'. Fields owner and number on {owner:' a ', number:7}
        // give 'a|7', and with namespace 'o/r#' the result is 'o/r#a|7'.
        var identity = string.Join('|', parts);
        return identityNamespace is null ? identity : identityNamespace + identity;
    }

    /// <summary>
    /// Uses the collection's own status, so a caller checking a proposed status substitutes it
    /// first, as ValidateSourceEnablement does with a with-expression.
    /// </summary>
    public static bool IsSelectableChangeKind(WorkflowVNextMcpCollection collection, string changeKind) =>
        // Heuristics cannot emit events. Capability is source-specific: an item source
        // cannot also select its synthesized whole-collection heuristic fallback.
        collection.Observation != "unsupported" &&
        LiveStatuses.Contains(collection.SourceStatus) &&
        collection.SupportedChangeKinds.Contains(changeKind, StringComparer.Ordinal);

    /// <summary>
    /// True when ValidateSourceEnablement reports nothing. The optional arguments stand for a
    /// requested observation, change kind, status, account and polling limits.
    /// </summary>
    public static bool CanEnableSource(
        WorkflowVNextMcpCollection? collection,
        string? observation = null,
        string? changeKind = null,
        string? status = null,
        string? providerAccountId = null,
        WorkflowVNextMcpPollingLimits? polling = null) =>
        ValidateSourceEnablement(collection, observation, changeKind, status, providerAccountId, polling).Count == 0;

    /// <summary>
    /// Collects every applicable diagnostic instead of stopping at the first. Observe disables a
    /// collection with the first code in this list, so the order of these checks decides the
    /// reported reason.
    /// </summary>
    public static List<WorkflowDiagnostic> ValidateSourceEnablement(
        WorkflowVNextMcpCollection? collection,
        string? observation = null,
        string? changeKind = null,
        string? status = null,
        string? providerAccountId = null,
        WorkflowVNextMcpPollingLimits? polling = null,
        string path = "/trigger/source")
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        if (collection is null)
        {
            diagnostics.Add(Error("missing_mcp_source", "An MCP source collection is required.", path));
            return diagnostics;
        }
        // A passed status takes precedence over the catalogued one for every status check below,
        // including change-kind selectability.
        var sourceStatus = status ?? collection.SourceStatus;
        // An unknown mode on either side is reported under /observation. An unknown requested mode
        // can also add observation_mismatch and unknown_observation further down.
        if (!Observations.Contains(collection.Observation, StringComparer.Ordinal) ||
            (observation is not null && !Observations.Contains(observation, StringComparer.Ordinal)))
        {
            diagnostics.Add(Error(
                "unsupported_observation",
                "This MCP observation mode has no supported catalog protocol.",
                path + "/observation"));
        }
        if (collection.Observation == "unsupported" || observation == "unsupported")
        {
            diagnostics.Add(Error("unsupported_source",
                "Unsupported MCP sources cannot be enabled. The catalog will not pretend they fire.",
                path + "/observation"));
        }
        if (observation is not null && observation != collection.Observation)
        {
            diagnostics.Add(Error("observation_mismatch",
                $"Cannot enable observation '{observation}' when the catalog declares '{collection.Observation}'.",
                path + "/observation"));
        }
        if (observation is not null && !Observations.Contains(observation))
        {
            diagnostics.Add(Error("unknown_observation", "Unknown source observation '" + observation + "'.", path + "/observation"));
        }
        if (changeKind is not null && !ChangeKinds.Contains(changeKind))
        {
            diagnostics.Add(Error("unknown_change_kind", "Unknown change kind '" + changeKind + "'.", path + "/changeKind"));
        }
        // Per-item kinds need a stable identity; collection_changed does not.
        if (changeKind is not null && ItemChangeKinds.Contains(changeKind) &&
            collection.Guarantees.Identity != "stable")
        {
            diagnostics.Add(Error("identity_required",
                "added/updated/removed require a stable identity projection. Without it only collection_changed is available.",
                path + "/changeKind"));
        }
        // Re-checks the kind against the collection's declared SupportedChangeKinds under the
        // effective status, so a kind that is known but not offered by this source is refused.
        if (changeKind is not null && !IsSelectableChangeKind(collection with { SourceStatus = sourceStatus }, changeKind))
        {
            diagnostics.Add(Error("undeclared_change_kind",
                "Change kind '" + changeKind + "' is not an honest selectable capability of this source.",
                path + "/changeKind"));
        }
        if (sourceStatus is "offline")
        {
            diagnostics.Add(Error("source_offline", "Offline MCP sources cannot be enabled.", path + "/status"));
        }
        if (sourceStatus is "unauthorized")
        {
            diagnostics.Add(Error("source_unauthorized", "Authorization has expired or been revoked. The source cannot be enabled.", path + "/status"));
        }
        if (sourceStatus is "disabled" or "error")
        {
            diagnostics.Add(Error("source_unavailable", "MCP source status '" + sourceStatus + "' cannot be enabled.", path + "/status"));
        }
        // Platform sources carry no provider account. Every other source needs an acct_ handle
        // that contains no secret-shaped value, taken from the argument or else from the
        // collection.
        if (collection.SourceKind != "platform")
        {
            var account = providerAccountId ?? collection.ProviderAccountId;
            if (string.IsNullOrWhiteSpace(account))
            {
                diagnostics.Add(Error("missing_provider_account", "MCP observation requires an authorized provider account handle, not a secret.", path + "/providerAccountId"));
            }
            else if (ContainsSecret(account) || !AccountHandle.IsMatch(account))
            {
                diagnostics.Add(Error("invalid_provider_account", "providerAccountId must be an authorized account handle. Secrets and PATs are rejected.", path + "/providerAccountId"));
            }
        }
        // Polling limits are only checked when supplied.
        if (polling is not null)
        {
            ValidatePollingLimits(polling, path + "/polling", diagnostics);
        }
        return diagnostics;
    }

    /// <summary>
    /// Validates an operator binding against the collection's binding schema. A missing binding is
    /// checked as an empty object so required inputs are still reported. A non-object binding, or
    /// one over 8192 UTF-8 bytes, stops with a single diagnostic.
    /// </summary>
    public static List<WorkflowDiagnostic> ValidateSourceBinding(
        WorkflowVNextMcpCollection? collection,
        JsonElement? binding,
        string path = "/trigger/source/binding")
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        if (collection is null)
        {
            diagnostics.Add(Error("missing_mcp_source", "An MCP source collection is required.", path));
            return diagnostics;
        }
        using var emptyBindingDocument = JsonDocument.Parse("{}");
        var value = binding ?? emptyBindingDocument.RootElement;
        if (value.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("binding_type_invalid", "MCP source binding must be a JSON object.", path));
            return diagnostics;
        }
        if (Encoding.UTF8.GetByteCount(value.GetRawText()) > 8_192)
        {
            diagnostics.Add(Error("binding_too_large", "MCP source binding exceeds the 8 KiB limit.", path));
            return diagnostics;
        }
        // A non-object binding schema is treated as absent, which switches ValidateBindingObject
        // to resource-template variable rules.
        var schema = collection.BindingSchema is { ValueKind: JsonValueKind.Object } bindingSchema
            ? bindingSchema
            : (JsonElement?)null;
        // One visit counter shared across the whole recursion and capped at 256 values.
        var visited = 0;
        ValidateBindingObject(collection, schema, value, path, "", 0, ref visited, diagnostics, root: true);
        return diagnostics;
    }

    /// <summary>
    /// Validates one object level. At a schemaless root each key must be a declared template
    /// variable holding a string. With a schema each key must be declared under properties and be
    /// an allowed bind path or the parent of one, and its value is then checked by
    /// ValidateBindingValue. Credential-like names are refused before any schema lookup.
    /// </summary>
    private static void ValidateBindingObject(
        WorkflowVNextMcpCollection collection,
        JsonElement? schema,
        JsonElement value,
        string diagnosticPath,
        string prefix,
        int depth,
        ref int visited,
        List<WorkflowDiagnostic> diagnostics,
        bool root = false)
    {
        // Depth is checked before the visit counter, so an over-deep object does not use up a
        // visit.
        if (depth > 8)
        {
            diagnostics.Add(Error("binding_depth_exceeded", "MCP source binding exceeds the maximum nesting depth of 8.", diagnosticPath));
            return;
        }
        visited++;
        if (visited > 256)
        {
            diagnostics.Add(Error("binding_too_complex", "MCP source binding exceeds the 256-value limit.", diagnosticPath));
            return;
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("binding_type_invalid", "MCP source binding must be a JSON object.", diagnosticPath));
            return;
        }
        // properties stays null when the schema is missing or has no object-valued properties.
        var properties = schema is { ValueKind: JsonValueKind.Object } schemaValue &&
                         schemaValue.TryGetProperty("properties", out var p) &&
                         p.ValueKind == JsonValueKind.Object
            ? p
            : (JsonElement?)null;

        foreach (var property in value.EnumerateObject())
        {
            var name = property.Name;
            var childPath = diagnosticPath + "/" + EscapePointer(name);
            var fullPath = string.IsNullOrEmpty(prefix) ? name : prefix + "." + name;
            if (IsSensitivePropertyName(name))
            {
                diagnostics.Add(Error("binding_secret_not_allowed", "Secret and credential fields cannot be stored in MCP source bindings.", childPath));
                continue;
            }
            JsonElement? childSchema = null;
            if (properties is { } declaredProperties &&
                declaredProperties.TryGetProperty(name, out var declared))
            {
                // Present, explicit false (or schema true) remains distinct from absence.
                childSchema = declared;
            }
            else if (!root || schema is not null)
            {
                // Undeclared keys are errors whenever a schema exists; only a schemaless root
                // falls through to the template-variable branch.
                diagnostics.Add(Error("binding_property_not_declared",
                    $"Binding property '{fullPath}' is not declared by the selected MCP source schema.",
                    childPath));
                continue;
            }
            if (schema is null)
            {
                // Bindable template variables are intentionally string slots.
                if (!collection.BindProperties.Contains(fullPath, StringComparer.Ordinal) ||
                    property.Value.ValueKind != JsonValueKind.String)
                {
                    diagnostics.Add(Error("binding_property_not_declared",
                        "MCP resource-template variables are declared as strings; other binding values are not allowed.", childPath));
                    continue;
                }
                // Template strings get only the 2048-character cap, because childSchema is still
                // null here.
                ValidateStringConstraints(property.Value, childSchema, childPath, diagnostics);
                continue;
            }
            // exact means the key itself is a bind path, which lets every value beneath it
            // through. Otherwise the key must be a prefix of a bind path, such as 'filter' for
            // 'filter.state', and nested keys are then checked one by one.
            var exact = collection.BindProperties.Contains(fullPath, StringComparer.Ordinal);
            var allowed = exact ||
                          collection.BindProperties.Any(allowedPath => allowedPath.StartsWith(fullPath + ".", StringComparison.Ordinal));
            if (!allowed)
            {
                diagnostics.Add(Error("binding_property_not_declared",
                    $"Binding property '{fullPath}' is not an allowed MCP source binding.", childPath));
                continue;
            }
            // A declared property whose schema is a boolean rather than an object ends up here as
            // binding_schema_unavailable.
            if (childSchema is not { ValueKind: JsonValueKind.Object } declaredChild)
            {
                diagnostics.Add(Error("binding_schema_unavailable", $"The MCP source did not declare a schema for binding property '{fullPath}'.", childPath));
                continue;
            }
            // Schema flags such as writeOnly, readOnly or a password format mark a property as
            // secret even when its name does not.
            if (IsSecretProperty(fullPath, declaredChild))
            {
                diagnostics.Add(Error("binding_secret_not_allowed", "Secret and credential fields cannot be stored in MCP source bindings.", childPath));
                continue;
            }
            ValidateBindingValue(collection, declaredChild, property.Value, childPath, fullPath,
                depth + 1, exact, ref visited, diagnostics);
        }
        // Required checks run only when the schema has a required array. At the root every missing
        // required key is reported; elsewhere only keys that are, or lead to, bind paths.
        if (schema is not { ValueKind: JsonValueKind.Object } declaredSchema ||
            !declaredSchema.TryGetProperty("required", out var required) ||
            required.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        foreach (var item in required.EnumerateArray())
        {
            // Non-string or empty entries in required are ignored.
            if (item.ValueKind != JsonValueKind.String || item.GetString() is not { Length: > 0 } name)
            {
                continue;
            }
            var fullPath = string.IsNullOrEmpty(prefix) ? name : prefix + "." + name;
            if (!value.TryGetProperty(name, out _) &&
                (root ||
                 collection.BindProperties.Contains(fullPath, StringComparer.Ordinal) ||
                 collection.BindProperties.Any(path => path.StartsWith(fullPath + ".", StringComparison.Ordinal))))
            {
                diagnostics.Add(Error("binding_required", $"Required MCP source binding '{fullPath}' is missing.", diagnosticPath + "/" + EscapePointer(name)));
            }
        }
    }

    /// <summary>
    /// Checks one value against its schema and recurses into objects and arrays. inheritedBinding
    /// is true below an exact bind path and for array elements, and it waives the per-key bind-path
    /// check for nested properties.
    /// </summary>
    private static void ValidateBindingValue(
        WorkflowVNextMcpCollection collection,
        JsonElement schema,
        JsonElement value,
        string diagnosticPath,
        string fullPath,
        int depth,
        bool inheritedBinding,
        ref int visited,
        List<WorkflowDiagnostic> diagnostics)
    {
        // Unlike ValidateBindingObject, this counts the visit before checking depth.
        visited++;
        if (visited > 256)
        {
            diagnostics.Add(Error("binding_too_complex", "MCP source binding exceeds the 256-value limit.", diagnosticPath));
            return;
        }
        if (depth > 8)
        {
            diagnostics.Add(Error("binding_depth_exceeded", "MCP source binding exceeds the maximum nesting depth of 8.", diagnosticPath));
            return;
        }
        // A type mismatch stops here, so no further constraints or children of that value are
        // reported.
        if (!MatchesSchemaType(schema, value))
        {
            diagnostics.Add(Error("binding_type_invalid", $"Binding value '{fullPath}' does not match its declared MCP schema type.", diagnosticPath));
            return;
        }
        // const, enum, length, pattern, format and numeric bounds apply to every kind of value;
        // object- and array-specific bounds follow.
        ValidateScalarConstraints(schema, value, diagnosticPath, diagnostics);
        if (value.ValueKind == JsonValueKind.Object)
        {
            var count = value.EnumerateObject().Count();
            // Property-count bounds apply only when they read as Int32; other values are ignored.
            if ((schema.TryGetProperty("minProperties", out var minP) && minP.TryGetInt32(out var minCount) && count < minCount) ||
                (schema.TryGetProperty("maxProperties", out var maxP) && maxP.TryGetInt32(out var maxCount) && count > maxCount))
            {
                diagnostics.Add(Error("binding_value_invalid", $"Object binding '{fullPath}' violates its declared property-count bounds.", diagnosticPath));
            }
            var properties = schema.TryGetProperty("properties", out var p) && p.ValueKind == JsonValueKind.Object
                ? p
                : (JsonElement?)null;
            foreach (var property in value.EnumerateObject())
            {
                var childPath = diagnosticPath + "/" + EscapePointer(property.Name);
                var childFullPath = fullPath + "." + property.Name;
                if (IsSensitivePropertyName(property.Name))
                {
                    diagnostics.Add(Error("binding_secret_not_allowed", "Secret and credential fields cannot be stored in MCP source bindings.", childPath));
                    continue;
                }
                // Nested keys must be declared under the object's properties; there is no
                // schemaless fallback below the root.
                if (properties is not { } declared ||
                    !declared.TryGetProperty(property.Name, out var declaredChild))
                {
                    diagnostics.Add(Error("binding_property_not_declared",
                        $"Nested property '{childFullPath}' is not declared by the MCP source schema.", childPath));
                    continue;
                }
                if (IsSecretProperty(childFullPath, declaredChild))
                {
                    diagnostics.Add(Error("binding_secret_not_allowed", "Secret and credential fields cannot be stored in MCP source bindings.", childPath));
                    continue;
                }
                // Without an inherited binding, each nested key must itself be a bind path or a
                // prefix of one.
                if (!inheritedBinding &&
                    !collection.BindProperties.Contains(childFullPath, StringComparer.Ordinal) &&
                    !collection.BindProperties.Any(path => path.StartsWith(childFullPath + ".", StringComparison.Ordinal)))
                {
                    diagnostics.Add(Error("binding_property_not_declared",
                        $"Nested property '{childFullPath}' is not an allowed MCP source binding.", childPath));
                    continue;
                }
                ValidateBindingValue(collection, declaredChild, property.Value, childPath,
                    childFullPath, depth + 1, inheritedBinding, ref visited, diagnostics);
            }
            // A missing required child is reported when the object is inherited or the child is,
            // or leads to, a bind path.
            if (schema.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in required.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.String || item.GetString() is not { Length: > 0 } name)
                    {
                        continue;
                    }
                    var childFullPath = fullPath + "." + name;
                    if (!value.TryGetProperty(name, out _) &&
                        (inheritedBinding ||
                         collection.BindProperties.Contains(childFullPath, StringComparer.Ordinal) ||
                         collection.BindProperties.Any(path => path.StartsWith(childFullPath + ".", StringComparison.Ordinal))))
                    {
                        diagnostics.Add(Error("binding_required",
                            $"Required MCP source binding '{childFullPath}' is missing.",
                            diagnosticPath + "/" + EscapePointer(name)));
                    }
                }
            }
            return;
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            var items = value.GetArrayLength();
            // Arrays are limited by minItems and maxItems and, whatever the schema says, by
            // DefaultMaxPageSize (100) elements.
            if ((schema.TryGetProperty("minItems", out var minI) && minI.TryGetInt32(out var minItems) && items < minItems) ||
                (schema.TryGetProperty("maxItems", out var maxI) && maxI.TryGetInt32(out var maxItems) && items > maxItems) ||
                items > DefaultMaxPageSize)
            {
                diagnostics.Add(Error("binding_value_invalid", "Binding array '" + fullPath + "' violates its declared size limit.", diagnosticPath));
            }
            // Elements are only validated when the items schema is an object. Each is marked
            // inherited, and its diagnostic path gets the index, as in /tags/2.
            if (schema.TryGetProperty("items", out var itemSchema) && itemSchema.ValueKind == JsonValueKind.Object)
            {
                for (var i = 0; i < items; i++)
                {
                    ValidateBindingValue(collection, itemSchema, value[i], diagnosticPath + "/" + i,
                        fullPath + "[" + i + "]", depth + 1, true, ref visited, diagnostics);
                }
            }
        }
    }

    /// <summary>
    /// A schema with no type keyword, or with a type that is neither a string nor an array, accepts
    /// any value. nullable: true accepts null whatever the type says.
    /// </summary>
    private static bool MatchesSchemaType(JsonElement schema, JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null && IsTrue(schema, "nullable"))
        {
            return true;
        }
        if (!schema.TryGetProperty("type", out var type))
        {
            return true;
        }
        return type.ValueKind switch
        {
            JsonValueKind.Array => type.EnumerateArray().Any(candidate =>
                candidate.ValueKind == JsonValueKind.String && MatchesTypeName(candidate.GetString(), value)),
            JsonValueKind.String => MatchesTypeName(type.GetString(), value),
            _ => true,
        };
    }

    /// <summary>
    /// integer needs a number that fits Int64; unknown type names accept anything.
    /// </summary>
    private static bool MatchesTypeName(string? type, JsonElement value) => type switch
    {
        "object" => value.ValueKind == JsonValueKind.Object,
        "array" => value.ValueKind == JsonValueKind.Array,
        "string" => value.ValueKind == JsonValueKind.String,
        "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
        "number" => value.ValueKind == JsonValueKind.Number,
        "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
        "null" => value.ValueKind == JsonValueKind.Null,
        _ => true,
    };

    /// <summary>
    /// Only string values are checked. With an object schema the full scalar checks run; otherwise
    /// only the 2048-character cap.
    /// </summary>
    private static void ValidateStringConstraints(
        JsonElement value,
        JsonElement? schema,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            return;
        }
        // Legacy string-valued MCP resource templates remain bounded; object/array
        // bindings are validated by the caller's declared schema.
        if (schema is { ValueKind: JsonValueKind.Object } declaredString)
        {
            ValidateScalarConstraints(declaredString, value, path, diagnostics);
        }
        else if (value.GetString()!.Length > 2_048)
        {
            diagnostics.Add(Error("binding_value_invalid", "MCP resource-template variables are limited to 2,048 characters.", path));
        }
    }

    /// <summary>
    /// Applies scalar keywords to any value. const and enum compare canonical forms, so key order
    /// does not matter, but keys dropped by Canonical (volatile or secret-shaped) are left out of
    /// the comparison too. Number text must match exactly, so 1 and 1.0 differ.
    /// </summary>
    private static void ValidateScalarConstraints(
        JsonElement schema,
        JsonElement value,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        if (schema.TryGetProperty("const", out var expected) &&
            Canonical(JsonNode.Parse(expected.GetRawText()))
            != Canonical(JsonNode.Parse(value.GetRawText())))
        {
            diagnostics.Add(Error("binding_value_invalid", "Binding value does not match the declared constant.", path));
        }
        // An enum that is not an array is ignored.
        if (schema.TryGetProperty("enum", out var enumValues) &&
            enumValues.ValueKind == JsonValueKind.Array &&
            !enumValues.EnumerateArray().Any(candidate =>
                Canonical(JsonNode.Parse(candidate.GetRawText())) ==
                Canonical(JsonNode.Parse(value.GetRawText()))))
        {
            diagnostics.Add(Error("binding_value_invalid", "Binding value is outside the declared MCP schema enum.", path));
        }
        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString() ?? "";
            // Length counts UTF-16 code units, and 2048 is a hard cap even without maxLength.
            if ((schema.TryGetProperty("minLength", out var min) && min.TryGetInt32(out var minimum) && text.Length < minimum) ||
                (schema.TryGetProperty("maxLength", out var max) && max.TryGetInt32(out var maximum) && text.Length > maximum) ||
                text.Length > 2_048)
            {
                diagnostics.Add(Error("binding_value_invalid", "String binding value violates the declared length bounds.", path));
            }
            if (schema.TryGetProperty("pattern", out var pattern) && pattern.ValueKind == JsonValueKind.String)
            {
                try
                {
                    // Schema patterns run with a 50 ms timeout. An invalid pattern or a timeout
                    // becomes its own diagnostic instead of an exception escaping.
                    if (!Regex.IsMatch(text, pattern.GetString() ?? "", RegexOptions.CultureInvariant,
                            TimeSpan.FromMilliseconds(50)))
                    {
                        diagnostics.Add(Error("binding_value_invalid", "String binding value does not match the declared pattern.", path));
                    }
                }
                catch (ArgumentException)
                {
                    diagnostics.Add(Error("binding_schema_invalid", "The MCP server declared an invalid binding pattern.", path));
                }
                catch (RegexMatchTimeoutException)
                {
                    diagnostics.Add(Error("binding_validation_timeout", "MCP binding pattern validation exceeded its time limit.", path));
                }
            }
            if (schema.TryGetProperty("format", out var format) && format.ValueKind == JsonValueKind.String &&
                !MatchesStringFormat(format.GetString(), text))
            {
                diagnostics.Add(Error("binding_value_invalid", "String binding value does not match its declared format.", path));
            }
            return;
        }
        // Range checks use double. A bound that cannot be read as a double is ignored.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
        {
            if ((schema.TryGetProperty("minimum", out var min) && min.TryGetDouble(out var minimum) && number < minimum) ||
                (schema.TryGetProperty("maximum", out var max) && max.TryGetDouble(out var maximum) && number > maximum) ||
                (schema.TryGetProperty("exclusiveMinimum", out var emin) && emin.TryGetDouble(out var exclusiveMinimum) && number <= exclusiveMinimum) ||
                (schema.TryGetProperty("exclusiveMaximum", out var emax) && emax.TryGetDouble(out var exclusiveMaximum) && number >= exclusiveMaximum))
            {
                diagnostics.Add(Error("binding_value_invalid", "Numeric binding value violates the declared range.", path));
            }
            // multipleOf uses decimal, so 0.3 counts as a multiple of 0.1. A zero or negative
            // divisor, or a value that does not fit decimal, fails.
            if (schema.TryGetProperty("multipleOf", out var multiple) && multiple.TryGetDecimal(out var divisor) &&
                (divisor <= 0 || !value.TryGetDecimal(out var numericValue) || numericValue % divisor != 0))
            {
                diagnostics.Add(Error("binding_value_invalid", "Numeric binding value violates the declared multipleOf constraint.", path));
            }
            return;
        }
        // Arrays are only checked against maxItems here; minItems is handled in
        // ValidateBindingValue.
        if (value.ValueKind == JsonValueKind.Array &&
            schema.TryGetProperty("maxItems", out var maxItems) &&
            maxItems.TryGetInt32(out var maximumItems) &&
            value.GetArrayLength() > maximumItems)
        {
            diagnostics.Add(Error("binding_value_invalid", "Array binding value exceeds the declared item limit.", path));
        }
    }

    /// <summary>
    /// Unknown formats pass. email must read back as exactly the input, ignoring case, so a
    /// display-name form fails even though MailAddress can parse it. ipv4 and ipv6 also check the
    /// parsed address family.
    /// </summary>
    private static bool MatchesStringFormat(string? format, string value) => format switch
    {
        "date-time" => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _),
        "date" => DateOnly.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _),
        "time" => TimeOnly.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _),
        "email" => MailAddress.TryCreate(value, out var address) &&
                   string.Equals(address.Address, value, StringComparison.OrdinalIgnoreCase),
        "uri" => Uri.TryCreate(value, UriKind.Absolute, out _),
        "uri-reference" => Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out _),
        "uuid" => Guid.TryParse(value, out _),
        "ipv4" => IPAddress.TryParse(value, out var ipv4) && ipv4.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork,
        "ipv6" => IPAddress.TryParse(value, out var ipv6) && ipv6.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6,
        _ => true,
    };

    /// <summary>
    /// Follows a dotted path through properties only, resolving local $ref before each step and on
    /// the result. Succeeds only when the final node is an object schema.
    /// </summary>
    private static bool TryResolveSchemaPath(JsonElement root, string path, out JsonElement resolved)
    {
        resolved = default;
        var current = root;
        foreach (var segment in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            current = ResolveSchemaReference(root, current, depth: 0);
            if (current.ValueKind != JsonValueKind.Object ||
                !current.TryGetProperty("properties", out var properties) ||
                properties.ValueKind != JsonValueKind.Object ||
                !properties.TryGetProperty(segment, out current))
            {
                return false;
            }
        }
        resolved = ResolveSchemaReference(root, current, depth: 0);
        return resolved.ValueKind == JsonValueKind.Object;
    }

    /// <summary>
    /// Follows local '#/...' references as JSON Pointers, unescaping ~1 to '/' before ~0 to '~'. A
    /// non-local or unresolvable reference yields a default element of Undefined kind, which
    /// callers reject as non-object. After eight chained references the node is returned still
    /// holding its $ref.
    /// </summary>
    private static JsonElement ResolveSchemaReference(
        JsonElement root,
        JsonElement schema,
        int depth)
    {
        if (depth >= 8 || schema.ValueKind != JsonValueKind.Object ||
            !schema.TryGetProperty("$ref", out var referenceElement) ||
            referenceElement.ValueKind != JsonValueKind.String)
        {
            return schema;
        }
        var reference = referenceElement.GetString();
        if (string.IsNullOrWhiteSpace(reference) || !reference.StartsWith("#/", StringComparison.Ordinal))
        {
            return default;
        }
        var current = root;
        foreach (var encodedSegment in reference[2..].Split('/'))
        {
            var segment = encodedSegment.Replace("~1", "/", StringComparison.Ordinal)
                .Replace("~0", "~", StringComparison.Ordinal);
            if (current.ValueKind != JsonValueKind.Object ||
                !current.TryGetProperty(segment, out current))
            {
                return default;
            }
        }
        return ResolveSchemaReference(root, current, depth + 1);
    }

    /// <summary>
    /// A property counts as secret by its leaf name, by any of writeOnly, readOnly, x-secret,
    /// x-sensitive or secret set to true, or by a password format.
    /// </summary>
    private static bool IsSecretProperty(string path, JsonElement schema) =>
        IsSensitivePropertyName(Leaf(path)) ||
        (schema.ValueKind == JsonValueKind.Object &&
         (IsTrue(schema, "writeOnly") || IsTrue(schema, "x-secret") ||
          IsTrue(schema, "x-sensitive") || IsTrue(schema, "secret") ||
          IsTrue(schema, "readOnly") || StringProp(schema, "format") == "password"));

    /// <summary>
    /// Underscores and hyphens are removed and case is folded before matching: 'api_key' becomes
    /// 'apikey' and 'Next-Page-Token' contains 'token'. authorization and bearer must match the
    /// whole name; the other words may appear anywhere.
    /// </summary>
    private static bool IsSensitivePropertyName(string name)
    {
        var normalized = name.Replace("_", "", StringComparison.Ordinal)
            .Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();
        return normalized.Contains("secret", StringComparison.Ordinal) ||
               normalized.Contains("token", StringComparison.Ordinal) ||
               normalized.Contains("password", StringComparison.Ordinal) ||
               normalized.Contains("credential", StringComparison.Ordinal) ||
               normalized.Contains("apikey", StringComparison.Ordinal) ||
               normalized == "authorization" ||
               normalized == "bearer";
    }

    /// <summary>
    /// Only a literal JSON true counts; the string 'true' does not.
    /// </summary>
    private static bool IsTrue(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(property, out var value) &&
        value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// JSON Pointer escaping for diagnostic paths. '~' is escaped first so that 'a/b' becomes
    /// 'a~1b' and not 'a~01b'.
    /// </summary>
    private static string EscapePointer(string segment) =>
        segment.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);

    /// <summary>
    /// Bounds are inclusive: both intervals 5000..300000 ms, page size 1..200, pages per tick
    /// 1..20. The maximum interval may not be below the minimum, which adds a second diagnostic on
    /// top of any range errors.
    /// </summary>
    public static void ValidatePollingLimits(WorkflowVNextMcpPollingLimits polling, string path, List<WorkflowDiagnostic> diagnostics)
    {
        CheckLimit(polling.MinIntervalMs, MinPollIntervalMs, DefaultMaxIntervalMs, "minIntervalMs", path, diagnostics);
        CheckLimit(polling.MaxIntervalMs, MinPollIntervalMs, DefaultMaxIntervalMs, "maxIntervalMs", path, diagnostics);
        CheckLimit(polling.MaxPageSize, 1, DefaultMaxPageSize * 2, "maxPageSize", path, diagnostics);
        CheckLimit(polling.MaxPagesPerTick, 1, 20, "maxPagesPerTick", path, diagnostics);
        if (polling.MaxIntervalMs < polling.MinIntervalMs)
        {
            diagnostics.Add(Error("invalid_polling_limit", "maxIntervalMs must be greater than or equal to minIntervalMs.", path + "/maxIntervalMs"));
        }
    }

    /// Normalizes installed servers and the platform source into one catalog without executing connector code.
    public static WorkflowVNextMcpCatalog BuildCatalog(IEnumerable<InstalledMcpServer> servers) =>
        BuildCatalog(servers.Select(FromInstalled));

    /// <summary>
    /// The platform source always comes first, followed by one source per server in input order.
    /// </summary>
    public static WorkflowVNextMcpCatalog BuildCatalog(IEnumerable<WorkflowVNextMcpServerInventory> servers)
    {
        var sources = new List<WorkflowVNextMcpSource> { PlatformSource() };
        foreach (var server in servers)
        {
            sources.Add(DescribeServer(server));
        }
        return new WorkflowVNextMcpCatalog(sources);
    }

    // Delivery keys join source, collection, identity, change kind and cursor.
    public static string DeliveryKey(
        string sourceId,
        string collectionId,
        string identity,
        string changeKind,
        string cursor)
    {
        // Null parts become empty strings: ('s','c','i','item_added','k') gives
        // 's|c|i|item_added|k'.
        const char separator = '|';
        string[] parts = [sourceId, collectionId, identity, changeKind, cursor];
        return string.Join(separator, parts.Select(part => part ?? ""));
    }

    /// <summary>
    /// Redacts, canonicalizes and hashes, so key order is ignored and volatile or secret-shaped
    /// keys are dropped before hashing. The result is eight lowercase hex digits; {"b":1,"a":2} and
    /// {"a":2,"b":1,"now":5} hash the same.
    /// </summary>
    public static string HashResource(JsonNode? value) => Fnv1aHex(Canonical(RedactNode(value)));

    /// <summary>
    /// Element overload; the element is copied into a node first.
    /// </summary>
    public static string HashResource(JsonElement value) =>
        HashResource(JsonNode.Parse(value.GetRawText()));

    /// Returns the fixed, secret-free checkpoint document that the server stores as-is.
    /// Unknown fields are dropped and an oversized snapshot is discarded.
    public static JsonElement PersistCheckpoint(JsonElement? checkpoint) =>
        WriteCheckpoint(ReadCheckpoint(checkpoint));

    /// Applies the immutable runtime-source/ownership fingerprint. Any change clears
    /// all adapter progress and forces a clean non-historical baseline.
    public static JsonElement ApplySourceFingerprint(JsonElement? checkpoint, string fingerprint)
    {
        // A null, empty or whitespace fingerprint throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        var state = ReadCheckpoint(checkpoint);
        // Same fingerprint: the checkpoint is only normalized through a read and write.
        if (string.Equals(state.SourceFingerprint, fingerprint, StringComparison.Ordinal))
        {
            return WriteCheckpoint(state);
        }
        // Any other fingerprint, including the first one on a fresh checkpoint, resets cursor,
        // snapshot, hash, timers and identity fields and bumps AdapterGeneration, for example from
        // 1 to 2.
        state.Cursor = null;
        state.Snapshot.Clear();
        state.Hash = null;
        state.Established = false;
        state.BackoffUntil = null;
        state.NextObservationAt = null;
        state.IdentityFields.Clear();
        state.SourceFingerprint = fingerprint;
        state.AdapterGeneration++;
        state.Reason = "source_updated";
        return WriteCheckpoint(state);
    }

    /// <summary>
    /// No filter, or a non-object filter, matches everything; otherwise the workflow filter
    /// operators decide.
    /// </summary>
    public static bool MatchesFilter(JsonElement? filter, JsonElement payload) =>
        filter is not { ValueKind: JsonValueKind.Object } filterValue ||
        WorkflowOperators.EvaluateFilter(filterValue, payload);

    /// <summary>
    /// Compares two identity maps by payload hash: new keys give item_added, keys whose hash
    /// differs give item_updated, and missing keys give item_removed carrying the old payload. The
    /// identity doubles as cursor and delivery key, and payloads are not redacted here, unlike
    /// MakeEvent.
    /// </summary>
    public static IReadOnlyList<WorkflowVNextMcpObservedEvent> DiffSnapshot(
        IReadOnlyDictionary<string, JsonElement> previous,
        IReadOnlyDictionary<string, JsonElement> current)
    {
        var events = new List<WorkflowVNextMcpObservedEvent>();
        foreach (var (identity, payload) in current)
        {
            if (!previous.ContainsKey(identity))
            {
                events.Add(new WorkflowVNextMcpObservedEvent(identity, "item_added", payload, identity, identity));
            }
            else if (HashResource(previous[identity]) != HashResource(payload))
            {
                events.Add(new WorkflowVNextMcpObservedEvent(identity, "item_updated", payload, identity, identity));
            }
        }
        foreach (var (identity, payload) in previous)
        {
            if (!current.ContainsKey(identity))
            {
                events.Add(new WorkflowVNextMcpObservedEvent(identity, "item_removed", payload, identity, identity));
            }
        }
        return events;
    }

    /// Keeps adapter progress when the adapter, observation and identity are unchanged;
    /// otherwise clears the snapshot and forces a new baseline.
    public static JsonElement MigrateAdapterCheckpoint(
        WorkflowVNextMcpCollection? previous,
        WorkflowVNextMcpCollection? next,
        JsonElement? checkpoint)
    {
        // A missing collection on either side leaves the checkpoint unchanged apart from
        // normalization.
        var state = ReadCheckpoint(checkpoint);
        if (previous is null || next is null)
        {
            return WriteCheckpoint(state);
        }
        // Identity fields are compared in order, so the same fields listed in a different order
        // count as a change.
        var sameAdapter = previous.Adapter == next.Adapter && previous.Observation == next.Observation;
        var sameIdentity = previous.IdentityFields.SequenceEqual(next.IdentityFields);
        if (sameAdapter && sameIdentity)
        {
            state.Adapter = next.Adapter;
            state.Observation = next.Observation;
            return WriteCheckpoint(state);
        }
        // If only identity changed, the cursor survives; a changed adapter or observation drops it
        // as well. Either way the snapshot and baseline are cleared.
        state.Cursor = sameAdapter ? state.Cursor : null;
        state.Snapshot.Clear();
        state.Hash = null;
        state.Established = false;
        state.Adapter = next.Adapter;
        state.Observation = next.Observation;
        state.IdentityFields = next.IdentityFields.ToList();
        state.AdapterGeneration++;
        state.Reason = "adapter_updated";
        return WriteCheckpoint(state);
    }

    /// <summary>
    /// A fresh store for each call; its state lives only in the returned object.
    /// </summary>
    public static WorkflowVNextMcpObservationStore CreateInMemoryStore() => new();

    /// Observes one tick of pages for a collection and commits the resulting checkpoint.
    /// Duplicate or incomplete snapshots fail deterministically instead of inferring changes.
    public static WorkflowVNextMcpObserveResult Observe(
        WorkflowVNextMcpCollection collection,
        JsonElement? checkpoint = null,
        JsonElement? page = null,
        JsonElement? error = null,
        long now = 0,
        WorkflowVNextMcpObservationStore? store = null,
        string? requestedChangeKind = null,
        JsonElement? filter = null)
    {
        // Order of checks: unusable observation, enablement (only when a change kind is
        // requested), pending backoff, transport error, then pages. Every early exit still returns
        // a written checkpoint.
        var state = ReadCheckpoint(checkpoint);

        if (!Observations.Contains(collection.Observation, StringComparer.Ordinal))
        {
            return Disabled(state, "unsupported_observation");
        }
        if (collection.Observation == "unsupported")
        {
            return Disabled(state, "unsupported_source");
        }

        // Enablement is checked only when a change kind is requested, and its first diagnostic
        // code becomes the disable reason.
        if (requestedChangeKind is not null)
        {
            var enablement = ValidateSourceEnablement(
                collection,
                collection.Observation,
                requestedChangeKind,
                collection.SourceStatus,
                collection.ProviderAccountId);
            if (enablement.Count > 0)
            {
                return Disabled(state, enablement[0].Code);
            }
        }

        // A pending backoff returns the current checkpoint without observing.
        if (state.BackoffUntil is { } until && until > now)
        {
            // Backoff ends once now reaches BackoffUntil. Until then any page passed in is
            // ignored, and the stored reason, or 'backoff', is reported.
            return new WorkflowVNextMcpObserveResult(
                Array.Empty<WorkflowVNextMcpObservedEvent>(), WriteCheckpoint(state), "backoff", state.Reason ?? "backoff");
        }

        // An observation tick may be handed an MCP transport error instead of a page.
        if (error is not null &&
            error.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Number)
        {
            // Only object or numeric errors are handled; an error of any other JSON kind is
            // ignored and the page is observed.
            return ObserveError(collection, state, error.Value, now);
        }

        var pages = PagesOf(page);
        // Up to MaxPagesPerTick pages are processed per tick, or 5 when the collection's limit is
        // not positive.
        var pageCount = collection.Polling.MaxPagesPerTick > 0
            ? collection.Polling.MaxPagesPerTick
            : 5;
        // A paged snapshot must end with an explicit hasMore=false on its closing page;
        // an unpaged snapshot must carry no continuation marker.
        if (collection.Observation == "snapshot" && page is { ValueKind: JsonValueKind.Object } paginated &&
            paginated.TryGetProperty("pages", out var observedPages) &&
            observedPages.ValueKind == JsonValueKind.Array)
        {
            // A paged snapshot fails as incomplete when no object page remains, there are more
            // pages than the tick may read, or the last page lacks hasMore: false.
            if (pages.Count == 0 || pages.Count > pageCount ||
                !pages[^1].TryGetProperty("hasMore", out var finalMore) ||
                finalMore.ValueKind != JsonValueKind.False)
            {
                return Finalize(
                    IncompleteSnapshot(state, now), store, collection, requestedChangeKind, filter);
            }
            // All pages' items are merged into one page with hasMore false, so the snapshot diff
            // sees the whole collection at once. Items from events or contents envelopes end up
            // under items.
            var syntheticPage = JsonNode.Parse(new JsonObject
            {
                ["items"] = new JsonArray(pages.SelectMany(ExtractItems)
                    .Select(item => JsonNode.Parse(item.GetRawText())).ToArray()),
                ["hasMore"] = false,
            }.ToJsonString())!;
            using var syntheticDocument = JsonDocument.Parse(syntheticPage.ToJsonString());
            pages = new[] { syntheticDocument.RootElement.Clone() };
        }
        else if (collection.Observation == "snapshot" && pages.Any(part =>
            part.TryGetProperty("hasMore", out var more) && more.ValueKind == JsonValueKind.True))
        {
            // An unpaged snapshot that reports hasMore: true is incomplete too.
            return Finalize(IncompleteSnapshot(state, now), store, collection, requestedChangeKind, filter);
        }
        // Fixed before the loop so that every page of an unestablished collection counts as
        // baseline in this tick, even after the first page marks the state established. Native
        // events never take a baseline.
        var establishedBeforePage = collection.Observation != "native_event" &&
                                    !state.Established;
        // The operator-adopted version must be what this deployed adapter uses. This
        // keeps planning, checkpoint compatibility, and adapter boundary intentionally
        // co-evolved together (for example native_event -> cursor_delta).
        state.Adapter = collection.Adapter;
        state.Observation = collection.Observation;
        state.IdentityFields = collection.IdentityFields.ToList();
        // The previous tick's reason is cleared once pages are actually observed.
        state.Reason = null;
        var events = new List<WorkflowVNextMcpObservedEvent>();
        var observed = 0;
        foreach (var part in pages)
        {
            if (observed >= pageCount)
            {
                break;
            }
            // Each page's result is read back into state, so later pages build on it.
            var tick = ObservePage(collection, state, part, now, establishedBeforePage);
            state = ReadCheckpoint(tick.Checkpoint);
            events.AddRange(tick.Events);
            observed++;
            // A degraded or disabled page ends the tick but keeps events from earlier pages.
            if (tick.Status != "ok")
            {
                return Finalize(tick with { Events = events }, store, collection,
                    requestedChangeKind, filter);
            }
            // An explicit hasMore: false ends the tick early; any other value moves on to the next
            // page.
            if (part.TryGetProperty("hasMore", out var hasMore)
                && hasMore.ValueKind == JsonValueKind.False)
            {
                break;
            }
        }
        // A successful tick schedules the next one MinIntervalMs ahead and clears backoff,
        // overriding any time a per-page observer set.
        state.NextObservationAt = now + collection.Polling.MinIntervalMs;
        state.BackoffUntil = null;
        return Finalize(new WorkflowVNextMcpObserveResult(
            events,
            WriteCheckpoint(state),
            "ok"), store, collection, requestedChangeKind, filter);
    }


    /// Bridges an adopted MCP server tuple into the normalized inventory shape
    /// without exposing secrets or allowing contract code to parse human labels.
    public static WorkflowVNextMcpServerInventory FromInstalled(InstalledMcpServer server) =>
        new(
            server.Id,
            server.DisplayName,
            server.Status,
            null,
            server.Tools.Select(tool => new WorkflowVNextMcpToolBinding(
                tool.Name, tool.Description, tool.InputSchema)).ToArray());

    /// <summary>
    /// A malformed page degrades the tick and sets NextObservationAt DefaultBackoffMs ahead without
    /// setting BackoffUntil, so Observe's backoff check does not see it.
    /// </summary>
    private static WorkflowVNextMcpObserveResult ObservePage(
        WorkflowVNextMcpCollection collection,
        CheckpointState state,
        JsonElement page,
        long now,
        bool forceBaseline)
    {
        if (IsMalformedPage(collection, page))
        {
            state.Reason = "malformed_result";
            state.NextObservationAt = now + DefaultBackoffMs;
            return new WorkflowVNextMcpObserveResult(
                Array.Empty<WorkflowVNextMcpObservedEvent>(), WriteCheckpoint(state), "degraded", "malformed_result");
        }

        // Dispatch by observation mode; an unknown mode is disabled.
        return collection.Observation switch
        {
            "native_event" => ObserveNative(collection, state, page, now),
            "cursor_delta" => ObserveCursor(collection, state, page, now, forceBaseline),
            "snapshot" => ObserveSnapshot(collection, state, page, now, forceBaseline),
            "hash" => ObserveHash(collection, state, page, now, forceBaseline),
            _ => Disabled(state, "unsupported_source"),
        };
    }

    /// <summary>
    /// Provider-reported events pass through without comparing state. A declared changeKind is used
    /// when known; otherwise stable collections report item_added and others collection_changed,
    /// and item kinds are dropped when identity is not stable.
    /// </summary>
    private static WorkflowVNextMcpObserveResult ObserveNative(
        WorkflowVNextMcpCollection collection,
        CheckpointState state,
        JsonElement page,
        long now)
    {
        var events = new List<WorkflowVNextMcpObservedEvent>();
        foreach (var item in ExtractItems(page))
        {
            var payload = PayloadOf(item);
            var declaredKind = StringProp(item, "changeKind");
            var kind = declaredKind is not null && ChangeKinds.Contains(declaredKind)
                ? declaredKind
                : collection.Guarantees.Identity == "stable"
                    ? "item_added"
                    : ChangedOnly;
            // Without a stable identity, item_* is intentionally impossible.
            if (!ItemChangeKinds.Contains(kind) || collection.Guarantees.Identity == "stable")
            {
                // Identity falls back from the projected fields to the item's identity string and
                // then to the collection id; the cursor falls back from the item's cursor to its
                // id and then to the identity.
                var identity = ProjectIdentity(
                    payload,
                    collection.IdentityFields,
                    collection.IdentityNamespace) ??
                               StringProp(item, "identity") ?? collection.Id;
                var cursor = StringProp(item, "cursor") ?? StringProp(item, "id") ?? identity;
                events.Add(MakeEvent(collection, identity, kind, payload, cursor));
            }
        }
        // A native collection is established by its first page. The cursor advances from
        // nextCursor, then cursor, else stays; an explicit null nextCursor clears it.
        state.Established = true;
        state.Cursor = page.TryGetProperty("nextCursor", out var nextCursorValue)
            ? JsonNode.Parse(nextCursorValue.GetRawText())
            : page.TryGetProperty("cursor", out var cursorValue)
                ? JsonNode.Parse(cursorValue.GetRawText())
                : state.Cursor;
        // Set to now here; Observe overwrites it after a successful tick.
        state.NextObservationAt = now;
        return new WorkflowVNextMcpObserveResult(events, WriteCheckpoint(state), "ok");
    }

    /// <summary>
    /// Cursor deltas report additions and updates but never removals, because a page after a cursor
    /// is not the whole collection.
    /// </summary>
    private static WorkflowVNextMcpObserveResult ObserveCursor(
        WorkflowVNextMcpCollection collection,
        CheckpointState state,
        JsonElement page,
        long now,
        bool forceBaseline)
    {
        var items = ExtractItems(page);
        // Baseline records the cursor and identity hashes only, so history before setup produces
        // no events.
        if (forceBaseline || !state.Established)
        {
            state.Established = true;
            // NextCursorNode returns null for a missing or JSON null cursor, and the stored cursor
            // is then kept.
            state.Cursor = NextCursorNode(page, items) ?? state.Cursor;
            // Setup snapshot: remember the cursor + identities without replaying history.
            foreach (var (identity, hash) in IndexByIdentity(items,
                         collection.IdentityFields,
                         collection.IdentityNamespace))
            {
                state.Snapshot[identity] = hash;
            }
            state.NextObservationAt = now + collection.Polling.MinIntervalMs;
            return new WorkflowVNextMcpObserveResult(
                Array.Empty<WorkflowVNextMcpObservedEvent>(), WriteCheckpoint(state), "ok");
        }

        var events = new List<WorkflowVNextMcpObservedEvent>();
        foreach (var item in items)
        {
            var payload = PayloadOf(item);
            var identity = ProjectIdentity(
                payload,
                collection.IdentityFields,
                collection.IdentityNamespace);
            // Event cursor: the item's cursor, else the page's nextCursor if it is a string, else
            // the identity. A numeric nextCursor is skipped here.
            var eventCursor = StringProp(item, "cursor") ?? StringProp(page, "nextCursor") ?? identity;
            // Without a stable identity, cursor progress is collection_changed only.
            if (identity is null)
            {
                // Items without identity become collection_changed under the collection id, with
                // the payload hash as cursor when nothing else is available.
                events.Add(MakeEvent(collection, collection.Id, ChangedOnly, payload,
                    eventCursor ?? HashResource(payload)));
            }
            else
            {
                var hash = HashResource(payload);
                var before = state.Snapshot.TryGetValue(identity, out var previous) ? previous : null;
                state.Snapshot[identity] = hash;
                // No previous hash means item_added, a different hash item_updated, and the same
                // hash no event. The snapshot is updated in every case.
                var change = before is null ? "item_added" : before == hash ? null : "item_updated";
                if (change is not null)
                {
                    events.Add(MakeEvent(collection, identity, change, payload, eventCursor ?? identity));
                }
            }
        }
        state.Established = true;
        state.Cursor = NextCursorNode(page, items) ?? state.Cursor;
        return new WorkflowVNextMcpObserveResult(events, WriteCheckpoint(state), "ok");
    }

    /// <summary>
    /// Whole-collection diff by identity. Collections without stable identity, and pages where an
    /// item lacks an identity or two items share one (fewer map entries than items), are downgraded
    /// to hash comparison: three items with two sharing an id give two entries and take that path.
    /// </summary>
    private static WorkflowVNextMcpObserveResult ObserveSnapshot(
        WorkflowVNextMcpCollection collection,
        CheckpointState state,
        JsonElement page,
        long now,
        bool forceBaseline)
    {
        var items = ExtractItems(page);
        var current = MapByIdentity(items, collection.IdentityFields,
            collection.IdentityNamespace);
        if (collection.Guarantees.Identity != "stable" || current.Count != items.Count)
        {
            return ObserveHash(collection with { Observation = "hash" }, state, page, now, forceBaseline);
        }
        // Baseline stores identity hashes and a hash of the sorted identity list, and emits
        // nothing.
        if (forceBaseline || !state.Established)
        {
            state.Established = true;
            state.Snapshot = SnapshotHashes(current);
            state.Hash = HashResource(new JsonArray(current.Keys.Order(StringComparer.Ordinal)
                .Select(key => JsonValue.Create(key)).ToArray()));
            state.NextObservationAt = now + collection.Polling.MinIntervalMs;
            return new WorkflowVNextMcpObserveResult(
                Array.Empty<WorkflowVNextMcpObservedEvent>(), WriteCheckpoint(state), "ok");
        }
        // A same-size collection with none of the old identities is degraded rather than reported
        // as a mass removal and addition.
        if (IsNondeterministic(state.Snapshot, items, collection.IdentityFields,
                collection.IdentityNamespace))
        {
            return Nondeterministic(state, now);
        }
        var currentHashes = SnapshotHashes(current);
        // Event cursors are identity@now, so the same change seen in a later tick gets a new
        // delivery key, while a repeat with the same now is deduplicated by the store. Identity
        // 'o/r#42' at now 1000 gives cursor 'o/r#42@1000'.
        var tickSuffix = "@" + now.ToString(CultureInfo.InvariantCulture);
        var events = new List<WorkflowVNextMcpObservedEvent>();
        foreach (var (id, payload) in current)
        {
            if (!state.Snapshot.ContainsKey(id))
            {
                events.Add(MakeEvent(collection, id, "item_added", payload, id + tickSuffix));
            }
            else if (state.Snapshot[id] != currentHashes[id])
            {
                events.Add(MakeEvent(collection, id, "item_updated", payload, id + tickSuffix));
            }
        }
        foreach (var previous in state.Snapshot.Keys)
        {
            if (!current.ContainsKey(previous))
            {
                // Removed items carry only {id: identity}, because only the old payload's hash was
                // kept.
                events.Add(MakeEvent(collection, previous, "item_removed",
                    System.Text.Json.JsonSerializer.Deserialize<JsonElement>(
                        new JsonObject { ["id"] = previous }), previous + tickSuffix));
            }
        }
        state.Established = true;
        state.Snapshot = currentHashes;
        // The list hash covers identities only, sorted ordinally, so content changes alone leave
        // it unchanged.
        state.Hash = HashResource(new JsonArray(current.Keys.Order(StringComparer.Ordinal)
            .Select(key => JsonValue.Create(key)).ToArray()));
        return new WorkflowVNextMcpObserveResult(events, WriteCheckpoint(state), "ok");
    }

    /// <summary>
    /// Degrades for a partial snapshot. Only reason and next observation time change, so the
    /// existing baseline survives.
    /// </summary>
    private static WorkflowVNextMcpObserveResult IncompleteSnapshot(
        CheckpointState state, long now)
    {
        state.Reason = "incomplete_snapshot";
        state.NextObservationAt = now + DefaultBackoffMs;
        return new WorkflowVNextMcpObserveResult(Array.Empty<WorkflowVNextMcpObservedEvent>(),
            WriteCheckpoint(state), "degraded", state.Reason);
    }

    /// <summary>
    /// Whole-resource change detection by hash; collection_changed is the only kind it emits.
    /// </summary>
    private static WorkflowVNextMcpObserveResult ObserveHash(
        WorkflowVNextMcpCollection collection,
        CheckpointState state,
        JsonElement page,
        long now,
        bool forceBaseline)
    {
        // Hash the contents, resource or items field when present, otherwise the whole page.
        JsonNode? resource = page.TryGetProperty("contents", out var contentsValue)
            ? JsonNode.Parse(contentsValue.GetRawText())
            : page.TryGetProperty("resource", out var resourceValue)
                ? JsonNode.Parse(resourceValue.GetRawText())
                : page.TryGetProperty("items", out var itemsValue)
                    ? JsonNode.Parse(itemsValue.GetRawText())
                    : JsonNode.Parse(page.GetRawText());
        var hash = HashResource(resource);
        // The first hash after setup or a reset becomes the baseline.
        if (forceBaseline || !state.Established)
        {
            state.Established = true;
            state.Hash = hash;
            state.NextObservationAt = now + collection.Polling.MinIntervalMs;
            return new WorkflowVNextMcpObserveResult(
                Array.Empty<WorkflowVNextMcpObservedEvent>(), WriteCheckpoint(state), "ok");
        }
        // A changed hash on a page marked nondeterministic: true is degraded instead of reported;
        // an unchanged hash passes whatever the flag says.
        if (state.Hash is not null && state.Hash != hash &&
            page.TryGetProperty("nondeterministic", out var nondeterministic) &&
            nondeterministic.ValueKind == JsonValueKind.True)
        {
            return Nondeterministic(state, now);
        }
        // An event needs a previous hash that differs. The new hash is the event cursor, so each
        // distinct content yields a distinct delivery key.
        var changed = state.Hash is not null && state.Hash != hash
            ? new[] { MakeEvent(collection, collection.Id, ChangedOnly, resource is null
                ? default : JsonSerializer.Deserialize<JsonElement>(resource), hash) }
            : Array.Empty<WorkflowVNextMcpObservedEvent>();
        state.Established = true;
        state.Hash = hash;
        return new WorkflowVNextMcpObserveResult(changed, WriteCheckpoint(state), "ok");
    }

    /// <summary>
    /// Maps a normalized transport error to a result and never emits events.
    /// </summary>
    private static WorkflowVNextMcpObserveResult ObserveError(
        WorkflowVNextMcpCollection collection,
        CheckpointState state,
        JsonElement error,
        long now)
    {
        var normalized = NormalizeError(error);
        var category = StringProp(normalized, "category");
        var code = StringProp(normalized, "code");
        var rawStatus = TryInt32(normalized, "httpStatus", out var parsedStatus)
            ? parsedStatus
            : 0;

        // Authentication failure disables the source and clears both timers, so no retry time is
        // recorded.
        if (category == "authentication" || code == "http_401" || rawStatus == 401)
        {
            state.Reason = "auth_expired";
            state.BackoffUntil = null;
            state.NextObservationAt = null;
            return new WorkflowVNextMcpObserveResult(
                Array.Empty<WorkflowVNextMcpObservedEvent>(), WriteCheckpoint(state), "disabled", "auth_expired");
        }
        if (category == "rate-limit" || rawStatus == 429)
        {
            // retryAfter is treated as an absolute time on the same clock as now and capped at now
            // + MaxBackoffMs. now 1000 with no retryAfter gives 31000; retryAfter 9000000 gives
            // 301000.
            var retryAfter = TryInt64(normalized, "retryAfter", out var retryAfterMs)
                ? retryAfterMs
                : now + DefaultBackoffMs;
            var until = Math.Min(retryAfter, now + MaxBackoffMs);
            state.Reason = "rate_limited";
            state.BackoffUntil = until;
            state.NextObservationAt = until;
            return new WorkflowVNextMcpObserveResult(
                Array.Empty<WorkflowVNextMcpObservedEvent>(), WriteCheckpoint(state), "backoff", "rate_limited");
        }
        // Offline sources back off for DefaultBackoffMs.
        if (category == "unavailable" || code == "mcp_offline")
        {
            var until = now + DefaultBackoffMs;
            state.Reason = "offline";
            state.BackoffUntil = until;
            state.NextObservationAt = until;
            return new WorkflowVNextMcpObserveResult(
                Array.Empty<WorkflowVNextMcpObservedEvent>(), WriteCheckpoint(state), "backoff", "offline");
        }
        // Any other error degrades with its code, or provider_error, as the reason and backs off
        // for DefaultBackoffMs.
        state.Reason = code ?? "provider_error";
        state.BackoffUntil = now + DefaultBackoffMs;
        state.NextObservationAt = now + DefaultBackoffMs;
        return new WorkflowVNextMcpObserveResult(
            Array.Empty<WorkflowVNextMcpObservedEvent>(), WriteCheckpoint(state), "degraded", code ?? "provider_error");
    }

    /// <summary>
    /// Final pass over every observed result. It persists the checkpoint, drops events of other
    /// kinds unless collection_changed was requested, drops events whose payload fails the filter,
    /// and drops keys the store has already delivered. The checkpoint is stored under
    /// 'sourceId|collectionId'.
    /// </summary>
    private static WorkflowVNextMcpObserveResult Finalize(
        WorkflowVNextMcpObserveResult result,
        WorkflowVNextMcpObservationStore? store,
        WorkflowVNextMcpCollection collection,
        string? requestedChangeKind,
        JsonElement? filter)
    {
        var checkpoint = PersistCheckpoint(result.Checkpoint);
        var events = new List<WorkflowVNextMcpObservedEvent>();
        foreach (var observed in result.Events)
        {
            // Events with an Undefined payload skip the filter.
            if ((requestedChangeKind is not null &&
                 observed.ChangeKind != requestedChangeKind &&
                 requestedChangeKind != ChangedOnly) ||
                observed.Payload.ValueKind != JsonValueKind.Undefined && !MatchesFilter(filter, observed.Payload))
            {
                continue;
            }
            // Remember follows WasDelivered directly, so a key repeated within one result is
            // delivered once.
            if (store?.WasDelivered(observed.DeliveryKey) == true)
            {
                continue;
            }
            store?.Remember(observed.DeliveryKey);
            events.Add(observed);
        }
        store?.Put(StoreKey(collection), checkpoint);
        return result with { Events = events, Checkpoint = checkpoint };
    }


    /// <summary>
    /// Builds one source from resources, templates, queries and tools in that order. A tool whose
    /// name is also a query is skipped. The source adapter is generic-resource when any collection
    /// has a non-heuristic adapter, otherwise heuristic.
    /// </summary>
    private static WorkflowVNextMcpSource DescribeServer(WorkflowVNextMcpServerInventory server)
    {
        var collections = new List<WorkflowVNextMcpCollection>();
        foreach (var resource in server.Resources ?? Array.Empty<WorkflowVNextMcpResourceBinding>())
        {
            collections.Add(DescribeResource(server, resource));
        }
        foreach (var template in server.ResourceTemplates ?? Array.Empty<WorkflowVNextMcpResourceTemplateBinding>())
        {
            collections.Add(DescribeTemplate(server, template));
        }
        foreach (var query in server.Queries ?? Array.Empty<WorkflowVNextMcpToolBinding>())
        {
            collections.Add(DescribeInvocation(server, query, "query"));
        }
        foreach (var tool in server.Tools ?? Array.Empty<WorkflowVNextMcpToolBinding>())
        {
            if ((server.Queries ?? Array.Empty<WorkflowVNextMcpToolBinding>()).Any(query => query.Name == tool.Name))
            {
                // An operator can explicitly declare the same tool as both GET/list and
                // write-capable tool. Do not emit an ambiguous duplicate source.
                continue;
            }
            collections.Add(DescribeInvocation(server, tool, "tool"));
        }
        return new WorkflowVNextMcpSource(
            "mcp",
            server.Id,
            server.DisplayName ?? server.Id,
            server.Status,
            server.ProviderAccountId,
            collections.Any(item => item.Adapter != "heuristic") ? "generic-resource" : "heuristic",
            collections);
    }

    private static WorkflowVNextMcpCollection DescribeResource(
        WorkflowVNextMcpServerInventory server,
        WorkflowVNextMcpResourceBinding resource)
    {
        // A resource only gets native_event when it or its server declares the MCP
        // resource-subscription capability. Otherwise the honest fallback is
        // observer-driven whole-resource content/hash comparison.
        var subscribe = HasSubscribe(server) || resource.Subscribe;
        var observation = subscribe ? "native_event" : "hash";
        // Ids and labels fall back between Uri and Name and then to fixed text. There are no
        // identity or bind fields, so only collection_changed can ever be offered.
        return CollectionRecord(
            server,
            resource.Uri ?? resource.Name ?? "resource",
            resource.Name ?? resource.Uri ?? "Resource",
            observation, "resource",
            resource.Uri ?? resource.Name ?? "resource",
            Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), "generic-resource",
            subscribe
                ? "MCP resource update notifications are received while connected. They report whole-resource change only and cannot replay provider notifications missed during a disconnect."
                : observation == "hash"
                    ? "Whole-resource content/hash comparison on polling. This is not a native event or item_added stream."
                    : "This resource does not declare MCP subscription support.");
    }

    private static WorkflowVNextMcpCollection DescribeTemplate(
        WorkflowVNextMcpServerInventory server,
        WorkflowVNextMcpResourceTemplateBinding template)
    {
        var variables = TemplateVar.Matches(template.UriTemplate ?? "")
            .Select(match => match.Groups[1].Value)
            .ToArray();
        _ = template.IdentityFields;
        // Templates subscribe only at server level, unlike resources, which can also declare it
        // themselves.
        var subscribe = HasSubscribe(server);
        var observation = subscribe ? "native_event" : "hash";
        // No identity fields are passed, so the collection is never stable.
        return CollectionRecord(
            server,
            template.Name ?? template.UriTemplate ?? "template",
            template.Name ?? template.UriTemplate ?? "Resource template",
            observation, "resource-template",
            template.UriTemplate ?? template.Name ?? "template",
            Array.Empty<string>(), variables, Array.Empty<string>(), "generic-resource-template",
            subscribe
                ? "The bound resource receives MCP resource update notifications while connected; missed notifications during disconnect are not replayed. Only collection_changed is available."
                : "Bound whole-resource content/hash comparison on polling. Template variables are URI strings; no property types are declared by MCP metadata.");
    }

    /// Tool/query: domain-neutral adapter. Cursor only if declared, else whole-collection hash.
    private static WorkflowVNextMcpCollection DescribeInvocation(
        WorkflowVNextMcpServerInventory server,
        WorkflowVNextMcpToolBinding tool,
        string bindingKind)
    {
        // Derives bind and cursor inputs from the input schema, then decides whether an adopted
        // profile governs the output shape.
        var (bind, conservativeIdentity, cursor, other) = DeriveBindings(tool.InputSchema);
        // declaredProfile is any profile other than JSON null; profileAdopted additionally means
        // it parses and matches the tool's current schemas.
        var declaredProfile = tool.ObservationProfile is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) };
        var profileAdopted = IsObservationProfileCurrent(tool.ObservationProfile, tool);
        TryParseObservationProfile(tool.ObservationProfile, out var observationProfile);
        var output = ToolOutputShape(tool.OutputSchema,
            profileAdopted ? observationProfile!.ItemsPath : null);
        // Without an output schema an adopted profile supplies the shape: a complete collection
        // with a cursor and an item schema built from the profile.
        var profileWithoutOutput = profileAdopted &&
            (tool.OutputSchema is not { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) });
        if (profileWithoutOutput)
        {
            output = (true, true, true, ProfileItemSchema(observationProfile!),
                ProfileItemProperties(observationProfile!));
        }
        // Profiled tools identify items by the profile's identity path alone.
        var identityFields = profileAdopted
            ? new[] { observationProfile!.IdentityPath }
            : ResolveIdentityFields(tool, output);
        var hasCursor = profileAdopted ||
                        (cursor.Count > 0 && output.HasCursorOutput);
        // Mode decision: a tool not marked read-only is unsupported. A declared profile means
        // snapshot when adopted and unsupported otherwise. Else cursor_delta when the input has a
        // cursor and the output a nextCursor or cursor; else snapshot when the output is a
        // complete item list with identity; else unsupported.
        var observation = !tool.ReadOnly
            ? "unsupported"
            : declaredProfile
                ? profileAdopted ? "snapshot" : "unsupported"
                : hasCursor
                    ? "cursor_delta"
                    : output.IsCollection && output.IsComplete && identityFields.Count > 0
                        ? "snapshot"
                        : "unsupported";
        // The binding kind is query when the tool is listed as a query or its name starts with
        // query_ in any case.
        var binding = bindingKind == "query" || tool.Name.StartsWith("query_", StringComparison.OrdinalIgnoreCase) ? "query" : "tool";
        var suggested = Array.Empty<string>();

        // Unsupported collections use the heuristic adapter. The profile is passed on only when
        // declared, so CollectionRecord can restrict a profiled snapshot's kinds.
        return CollectionRecord(
            server,
            tool.Name,
            Humanize(tool.Name),
            observation, binding, tool.Name,
            identityFields, bind, output.ReadableProperties,
            observation == "unsupported"
                ? "heuristic"
                : profileWithoutOutput
                    ? "profiled-runtime-validated"
                    : profileAdopted
                        ? "profiled-paginated-snapshot"
                        : "generic-tool",
            limitations: profileWithoutOutput
                ? "The MCP tool omits OutputSchema. The catalog schema lists only the adopted profile's identity and required item fields; every returned page is validated against that profile at runtime."
                : declaredProfile && !profileAdopted
                    ? "The adopted observation profile no longer matches the current read-only status or available input/output schemas."
                : observation == "unsupported" && tool.ReadOnly &&
                        output.IsCollection && !output.IsComplete
                    ? "The MCP tool returns an item list but does not declare that each result is a complete snapshot, so added and removed items cannot be inferred honestly."
                    : LimitationFor(observation, hasCursor, identityFields, tool.ReadOnly),
            suggested,
            forceStable: false,
            bindingSchema: ProjectSchema(tool.InputSchema, bind),
            itemSchema: ProjectSchema(output.ItemSchema, output.ReadableProperties),
            observationProfile: declaredProfile ? tool.ObservationProfile : null);
    }

    /// <summary>
    /// Identity path plus required item paths, deduplicated, serving as readable properties for a
    /// profiled tool without an output schema.
    /// </summary>
    private static IReadOnlyList<string> ProfileItemProperties(
        WorkflowVNextMcpObservationProfile profile) =>
        profile.RequiredItemProperties.Keys.Append(profile.IdentityPath).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Builds a minimal object schema from the profile; string-array becomes an array whose items
    /// are strings.
    /// </summary>
    private static JsonElement ProfileItemSchema(WorkflowVNextMcpObservationProfile profile)
    {
        var root = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject(),
        };
        AddProfileSchemaPath(root, profile.IdentityPath,
            new JsonObject { ["type"] = profile.IdentityType });
        foreach (var tuple in profile.RequiredItemProperties)
        {
            var property = tuple.Value == "string-array"
                ? new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } }
                : new JsonObject { ["type"] = tuple.Value };
            AddProfileSchemaPath(root, tuple.Key, property);
        }
        using var document = JsonDocument.Parse(root.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Creates an object schema for each intermediate segment and lists each segment in its
    /// parent's required array. 'user.login' typed string gives {type:object,
    /// properties:{user:{type:object, properties:{login:{type:string}}, required:['login']}},
    /// required:['user']}. The leaf schema replaces any existing one.
    /// </summary>
    private static void AddProfileSchemaPath(JsonObject root, string path, JsonObject value)
    {
        var segments = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var current = root;
        foreach (var segment in segments.Take(segments.Length - 1))
        {
            // JSON Schema required is an array beside properties, never a property named "required".
            var required = current["required"] as JsonArray ?? [];
            current["required"] ??= required;
            if (!required.Any(item => item?.GetValue<string>() == segment))
            {
                required.Add(segment);
            }
            var properties = (JsonObject)current["properties"]!;
            // An existing intermediate object is reused, so paths sharing a prefix share one
            // nested schema.
            if (properties[segment] is not JsonObject child)
            {
                child = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() };
                properties[segment] = child;
            }
            current = child;
        }
        var leaf = segments[^1];
        var leafRequired = current["required"] as JsonArray ?? [];
        current["required"] ??= leafRequired;
        if (!leafRequired.Any(item => item?.GetValue<string>() == leaf))
        {
            leafRequired.Add(leaf);
        }
        ((JsonObject)current["properties"]!)[leaf] = value;
    }

    /// <summary>
    /// Common constructor for catalog collections; derives stability, supported kinds and
    /// guarantees from the observation mode.
    /// </summary>
    private static WorkflowVNextMcpCollection CollectionRecord(
        WorkflowVNextMcpServerInventory server,
        string id,
        string label,
        string observation,
        string bindingKind,
        string bindingName,
        IReadOnlyList<string> identityFields,
        IReadOnlyList<string> bindProperties,
        IReadOnlyList<string> itemProperties,
        string adapter,
        string limitations,
        IReadOnlyList<string>? suggested = null,
        bool forceStable = false,
        JsonElement? bindingSchema = null,
        JsonElement? itemSchema = null,
        JsonElement? observationProfile = null)
    {
        // Stable only with identity fields and a mode that tracks items; hash and unsupported
        // never are, even with identity.
        var stable = forceStable ||
                     identityFields.Count > 0 && observation is not ("unsupported" or "hash");
        // A live, stable, profiled snapshot offers only item_added and collection_changed.
        var supported = observation == "snapshot" && stable && observationProfile is not null &&
                        LiveStatuses.Contains(server.Status)
            ? new[] { "item_added", ChangedOnly }
            : SupportedKinds(observation, stable, server.Status);
        var properties = itemProperties.Concat(bindProperties).Distinct(StringComparer.Ordinal).ToArray();
        // Guarantee triple: identity stability, change coverage by mode, and delivery, which is
        // best-effort for native events and at-least-once otherwise.
        var guarantees = new WorkflowVNextMcpChangeGuarantee(
            stable ? "stable" : "none",
            observation switch
            {
                "unsupported" => "none",
                "cursor_delta" when stable => "added-updated",
                "snapshot" when stable && observationProfile is not null => "added-only",
                "snapshot" when stable => "added-updated-removed",
                _ => "changed-only",
            },
            observation == "native_event" ? "best-effort" : "at-least-once",
            Native: observation == "native_event");
        // Identity fields are emptied when not stable, and polling limits come from the server's
        // overrides with defaults.
        return new WorkflowVNextMcpCollection(
            id, label, observation, bindingKind, bindingName,
            supported,
            suggested ?? Array.Empty<string>(),
            stable ? identityFields : Array.Empty<string>(),
            bindProperties, itemProperties, properties,
            server.ProviderAccountId,
            DefaultPollingLimits(server.Polling),
            guarantees, limitations, adapter, server.Id, server.Status, "mcp",
            bindingSchema, itemSchema, observationProfile);
    }

    private static IReadOnlyList<string> SupportedKinds(string observation, bool stable, string status)
    {
        // Unsupported modes, and any status other than connected or connecting, yield no kinds.
        if (observation == "unsupported" || !LiveStatuses.Contains(status))
        {
            return Array.Empty<string>();
        }
        // Hash compares a whole resource/content artifact; without item identity this is
        // collection_changed only. Never route hash providers to item_added/item_updated/item_removed
        // just because they expose an id field, and never infer item_* from provider labelled events.
        if (!stable || observation == "hash" || observation == "native_event")
        {
            return new[] { ChangedOnly };
        }
        return observation switch
        {
            // cursor_delta is per-item resume. snapshot is provider-neutral whole-collection diff.
            // Use ItemChangeKinds so added/updated/removed cannot drift between them.
            // (Hash of a JSON array is not ordered per-item identity; see hash branch above.)
            "cursor_delta" => new[] { "item_added", "item_updated", ChangedOnly },
            "snapshot" => ItemChangeKinds.Concat(new[] { ChangedOnly }).ToArray(),
            _ => new[] { ChangedOnly },
        };
    }

    /// <summary>
    /// Fixed platform event source: one workflow.updated collection identified by slug, bound by
    /// accountId and workspaceId, always connected and using default polling.
    /// </summary>
    private static WorkflowVNextMcpSource PlatformSource() => new(
        "platform",
        "dramenex.events",
        "Dramenex platform events",
        "connected",
        null,
        "platform",
        new[]
        {
            new WorkflowVNextMcpCollection(
                "workflow.updated",
                "Workflow updated",
                "native_event",
                "query",
                "workflow.updated",
                new[] { "item_added", "item_updated", ChangedOnly },
                Array.Empty<string>(),
                new[] { "slug" },
                new[] { "accountId", "workspaceId" },
                new[] { "workspaceId", "slug", "revision" },
                new[] { "workspaceId", "slug", "revision" },
                null,
                DefaultPollingLimits(),
                new WorkflowVNextMcpChangeGuarantee("stable", "added-updated", "at-least-once", Native: true),
                null,
                "platform",
                "dramenex.events",
                "connected",
                "platform"),
        });

    // Provider/cursor helpers

    private static string? LimitationFor(string observation, bool hasCursor, IReadOnlyList<string> identityFields, bool readOnly) => observation switch
    {
        "unsupported" => readOnly
                ? "The tool does not declare a supported stable collection result or paired input/output cursor."
                : "This MCP tool is not declared read-only and will not be invoked by a background observer.",
        "cursor_delta" when identityFields.Count == 0 => "Tool accepts a cursor or watermark, but this MCP has not declared stable item identity. Pages after the cursor are collection_changed only, not item_added.",
        "snapshot" => "The MCP output schema declares x-dramenex-snapshot-complete and a stable identity. Removals are inferred only from complete results.",
        _ => hasCursor
            ? "Cursor/delta observation. Restart resumes from the persisted cursor without connector secrets."
            : "Declared MCP observation with honest change guarantees.",
    };

    /// <summary>
    /// Server-level resource subscription flag.
    /// </summary>
    private static bool HasSubscribe(WorkflowVNextMcpServerInventory server) => server.ResourcesSubscribe;

    /// <summary>
    /// Reads an output schema's shape: whether it yields a list of items, whether it exposes a next
    /// cursor, whether it is marked as a complete snapshot, the item schema and its readable
    /// property paths. A non-object schema gives all false and no properties.
    /// </summary>
    private static (bool IsCollection, bool HasCursorOutput, bool IsComplete,
        JsonElement? ItemSchema, IReadOnlyList<string> ReadableProperties) ToolOutputShape(
        JsonElement? schema,
        string? profiledItemsPath = null)
    {
        if (schema is not { ValueKind: JsonValueKind.Object } value)
        {
            return (false, false, false, null, Array.Empty<string>());
        }
        // Cursor output counts only at the top level, as a nextCursor or cursor property.
        var hasCursorOutput = value.TryGetProperty("properties", out var properties) &&
                              properties.ValueKind == JsonValueKind.Object &&
                              (properties.TryGetProperty("nextCursor", out _) || properties.TryGetProperty("cursor", out _));
        JsonElement? itemSchema = null;
        // Item schema search order: the profiled items path (with type exactly 'array'), a
        // top-level array, then a top-level items or events array property.
        if (profiledItemsPath is not null &&
            TryResolveSchemaPath(value, profiledItemsPath, out var profiledCollection) &&
            profiledCollection.TryGetProperty("type", out var profiledType) &&
            profiledType.ValueKind == JsonValueKind.String &&
            profiledType.GetString() == "array" &&
            profiledCollection.TryGetProperty("items", out var profiledItems) &&
            ResolveSchemaReference(value, profiledItems, depth: 0) is { ValueKind: JsonValueKind.Object } profiledItemSchema)
        {
            itemSchema = profiledItemSchema.Clone();
        }
        else if (value.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String && type.GetString() == "array")
        {
            if (value.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Object)
            {
                itemSchema = items.Clone();
            }
        }
        else if (value.TryGetProperty("properties", out var propertiesRoot) && propertiesRoot.ValueKind == JsonValueKind.Object)
        {
            // Recognize conventional list outputs: { items/events: [...] }.
            foreach (var name in new[] { "items", "events" })
            {
                if (propertiesRoot.TryGetProperty(name, out var collection) &&
                    collection.ValueKind == JsonValueKind.Object &&
                    collection.TryGetProperty("type", out var collectionType) &&
                    collectionType.ValueKind == JsonValueKind.String &&
                    collectionType.GetString() == "array" &&
                    collection.TryGetProperty("items", out var collectionItems) &&
                    collectionItems.ValueKind == JsonValueKind.Object)
                {
                    itemSchema = collectionItems.Clone();
                    break;
                }
            }
        }
        // The snapshot-complete flag may sit on the root, on properties.items, or on the root's
        // items keyword.
        var complete = IsTrue(value, "x-dramenex-snapshot-complete");
        if (!complete && value.TryGetProperty("properties", out var root) &&
            root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("items", out var itemsRoot))
        {
            complete = IsTrue(itemsRoot, "x-dramenex-snapshot-complete");
        }
        if (!complete && value.TryGetProperty("items", out var directItems))
        {
            complete = IsTrue(directItems, "x-dramenex-snapshot-complete");
        }
        // IsCollection is whether an item schema was found.
        return (itemSchema.HasValue, hasCursorOutput, complete,
            itemSchema,
            itemSchema is { ValueKind: JsonValueKind.Object } declared
                ? EnumerateSchemaProperties(declared)
                : Array.Empty<string>());
    }

    private static IReadOnlyList<string> ResolveIdentityFields(
        WorkflowVNextMcpToolBinding tool,
        (bool IsCollection, bool HasCursorOutput, bool IsComplete,
            JsonElement? ItemSchema, IReadOnlyList<string> ReadableProperties) output)
    {
        // A declared identity that fails validation, or an x-dramenex-identity annotation that is
        // present but empty, yields an empty list rather than null. That stops the fallbacks, and
        // the tool then has no identity. Only when neither exists are per-property annotations and
        // top-level id, uuid or uri used.
        var identityFields = tool.IdentityFields is { Count: > 0 } declared
            ? ValidateDeclaredIdentity(declared, output.ReadableProperties)
            : ReadIdentityAnnotation(tool.OutputSchema) ?? ReadIdentityAnnotation(output.ItemSchema);
        // A declared list is validated twice here; the second pass leaves an already valid list
        // unchanged.
        if (identityFields is not null)
        {
            return ValidateDeclaredIdentity(identityFields, output.ReadableProperties);
        }
        // Last resort: top-level readable properties named id, uuid or uri;
        // ['id','owner.id','name'] gives ['id'].
        return ReadAnnotatedIdentityProperties(output.ItemSchema, output.ReadableProperties) ??
               output.ReadableProperties.Where(path =>
                   !path.Contains('.', StringComparison.Ordinal) &&
                   ConservativeIdentityLeaves.Contains(path)).ToArray();
    }

    /// <summary>
    /// Null only when the annotation is absent. A present but empty or wrong-kind annotation
    /// returns an empty list, which ResolveIdentityFields takes as a decision.
    /// </summary>
    private static IReadOnlyList<string>? ReadIdentityAnnotation(JsonElement? schema)
    {
        if (schema is not { ValueKind: JsonValueKind.Object } value ||
            !value.TryGetProperty("x-dramenex-identity", out var declared))
        {
            return null;
        }
        var fields = declared.ValueKind switch
        {
            JsonValueKind.Array => declared.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String &&
                               !string.IsNullOrWhiteSpace(item.GetString()))
                .Select(item => item.GetString()!)
                .ToArray(),
            JsonValueKind.String when !string.IsNullOrWhiteSpace(declared.GetString()) =>
                new[] { declared.GetString()! },
            _ => Array.Empty<string>(),
        };
        return fields.Length > 0 ? fields : Array.Empty<string>();
    }

    /// <summary>
    /// Properties whose own schema carries the identity annotation set to true. Null when there are
    /// none, so the id/uuid/uri fallback runs.
    /// </summary>
    private static IReadOnlyList<string>? ReadAnnotatedIdentityProperties(
        JsonElement? itemSchema,
        IReadOnlyList<string> properties)
    {
        if (itemSchema is not { ValueKind: JsonValueKind.Object } schema)
        {
            return null;
        }
        var fields = properties.Where(path =>
                TryResolveSchemaPath(schema, path, out var value) &&
                IsTrue(value, "x-dramenex-identity"))
            .ToArray();
        return fields.Length > 0 ? fields : null;
    }

    /// <summary>
    /// All-or-nothing: a blank, credential-like or unreadable field empties the whole list.
    /// </summary>
    private static IReadOnlyList<string> ValidateDeclaredIdentity(
        IReadOnlyList<string> fields,
        IReadOnlyList<string> properties) =>
        fields.Count == 0 || fields.Any(field =>
            string.IsNullOrWhiteSpace(field) ||
            IsSensitivePropertyName(Leaf(field)) ||
            !properties.Contains(field, StringComparer.Ordinal))
            ? Array.Empty<string>()
            : fields.Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Copies only the listed paths of a schema, each through SafeSchema, keeping required entries
    /// along the way. Null when the schema is not an object or no paths are given.
    /// </summary>
    private static JsonElement? ProjectSchema(JsonElement? schema, IReadOnlyList<string> paths)
    {
        if (schema is not { ValueKind: JsonValueKind.Object } value || paths.Count == 0)
        {
            return null;
        }
        var root = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject(),
        };
        foreach (var path in paths)
        {
            var current = value;
            var output = root;
            var segments = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
            for (var index = 0; index < segments.Length; index++)
            {
                var segment = segments[index];
                current = ResolveSchemaReference(value, current, depth: 0);
                // A path that stops resolving is abandoned at that segment.
                if (current.ValueKind != JsonValueKind.Object ||
                    !current.TryGetProperty("properties", out var properties) ||
                    properties.ValueKind != JsonValueKind.Object ||
                    !properties.TryGetProperty(segment, out var child))
                {
                    break;
                }
                if (current.TryGetProperty("required", out var required) &&
                    required.ValueKind == JsonValueKind.Array &&
                    required.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String &&
                        item.GetString() == segment))
                {
                    // MCP required is a sibling array, never input.properties.required.
                    var requiredOutput = output["required"] as JsonArray ?? [];
                    output["required"] ??= requiredOutput;
                    if (!requiredOutput.Any(item => item?.GetValue<string>() == segment))
                    {
                        requiredOutput.Add(segment);
                    }
                }
                // The final segment gets the sanitized schema; intermediate segments get a plain
                // object node so that sibling paths merge under it.
                var safeChild = SafeSchema(child, value);
                if (index == segments.Length - 1)
                {
                    ((JsonObject)output["properties"]!)[segment] = safeChild;
                    break;
                }
                var outputProperties = (JsonObject)output["properties"]!;
                if (outputProperties[segment] is not JsonObject nested)
                {
                    nested = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() };
                    outputProperties[segment] = nested;
                }
                output = nested;
                current = child;
            }
        }
        using var document = JsonDocument.Parse(root.ToJsonString());
        return document.RootElement.Clone();
    }

    /// Keep schema metadata useful to Workflow Studio, but never forward connector
    /// defaults/examples or sensitive branches.
    private static JsonNode SafeSchema(JsonElement schema, JsonElement root, int depth = 0)
    {
        // Past depth eight the subtree becomes an empty schema.
        if (depth > 8)
        {
            return new JsonObject();
        }
        // References are inlined, so the projected schema holds no $ref.
        schema = ResolveSchemaReference(root, schema, depth: 0);
        if (schema.ValueKind != JsonValueKind.Object)
        {
            return new JsonObject();
        }
        var output = new JsonObject();
        foreach (var property in schema.EnumerateObject())
        {
            switch (property.Name)
            {
                case "type" or "format" or "minimum" or "maximum" or "pattern"
                    or "exclusiveMinimum" or "exclusiveMaximum" or "minLength" or "maxLength"
                    or "minItems" or "maxItems" or "nullable" or "minProperties"
                    or "maxProperties" or "multipleOf":
                    output[property.Name] = JsonNode.Parse(property.Value.GetRawText())!;
                    break;
                case "enum" or "const":
                    // Enum/const may reveal a local branch, but they are never secret names and
                    // are useful to operators. Keep them intact.
                    output[property.Name] = JsonNode.Parse(property.Value.GetRawText())!;
                    break;
                case "items" when property.Value.ValueKind == JsonValueKind.Object:
                    output[property.Name] = SafeSchema(property.Value, root, depth + 1);
                    break;
                case "properties" when property.Value.ValueKind == JsonValueKind.Object:
                    var safeProperties = new JsonObject();
                    foreach (var child in property.Value.EnumerateObject())
                    {
                        if (!IsSecretProperty(child.Name, child.Value))
                        {
                            safeProperties[child.Name] = SafeSchema(child.Value, root, depth + 1);
                        }
                    }
                    output[property.Name] = safeProperties;
                    break;
                // required keeps only names declared under properties and not secret, so it never
                // points at a property that was left out.
                case "required" when property.Value.ValueKind == JsonValueKind.Array:
                    var safeRequired = new JsonArray();
                    var schemaProperties = schema.TryGetProperty("properties", out var properties) &&
                                           properties.ValueKind == JsonValueKind.Object
                        ? properties
                        : (JsonElement?)null;
                    foreach (var item in property.Value.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String &&
                            item.GetString() is { Length: > 0 } name &&
                            schemaProperties is { ValueKind: JsonValueKind.Object } declared &&
                            declared.TryGetProperty(name, out var declaredChild) &&
                            !IsSecretProperty(name, declaredChild))
                        {
                            safeRequired.Add(name);
                        }
                    }
                    output[property.Name] = safeRequired;
                    break;
                default:
                    // Never preserve title/examples/defaults/schema URLs/etc., which can contain
                    // instructions, credentials, or provider internals.
                    break;
            }
        }
        return output;
    }

    private static List<JsonElement> ExtractItems(JsonElement page)
    {
        // Accepts items, events or object-only contents envelopes and returns item clones.
        foreach (var name in new[] { "items", "events", "contents" })
        {
            if (page.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array)
            {
                // A contents array with any non-object entry is skipped as a whole, while items
                // and events silently drop non-object entries.
                if (name == "contents" && items.EnumerateArray().Any(item =>
                        item.ValueKind != JsonValueKind.Object))
                {
                    continue;
                }
                // Clones detach items from the page document.
                return items.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.Object)
                    .Select(item => item.Clone())
                    .ToList();
            }
        }
        return new List<JsonElement>();
    }

    /// <summary>
    /// Reports structural problems that make item-based observation unreliable.
    /// </summary>
    private static bool IsMalformedPage(WorkflowVNextMcpCollection collection, JsonElement page)
    {
        if (page.ValueKind != JsonValueKind.Object)
        {
            return true;
        }
        // hash mode treats the whole resource as an opaque artifact and hashes the
        // entire response. Missing/unrecognized/duplicate item envelopes are not
        // inputs to that path and
        // must not mark a real resource malformed. Cursor/delta and snapshot/diff
        // profiles still validate an explicit item envelope below.
        if (collection.Observation == "hash")
        {
            return false;
        }
        // A cursor_delta nextCursor must be a string, number or null.
        if (collection.Observation == "cursor_delta" &&
            page.TryGetProperty("nextCursor", out var nextCursor) &&
            nextCursor.ValueKind
                is not JsonValueKind.String and not JsonValueKind.Number and not JsonValueKind.Null and not JsonValueKind.Undefined)
        {
            return true;
        }
        // A non-array items field is malformed unless an events or contents envelope is also
        // present.
        if (page.TryGetProperty("items", out var items) && items.ValueKind != JsonValueKind.Array &&
            !page.TryGetProperty("events", out _) && !page.TryGetProperty("contents", out _))
        {
            return true;
        }
        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in ExtractItems(page))
        {
            var identity = ProjectIdentity(PayloadOf(item), collection.IdentityFields,
                collection.IdentityNamespace) ?? StringProp(item, "identity");
            // Two items with the same identity are malformed; items without any identity are
            // allowed here.
            if (identity is not null && !identities.Add(identity))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Maps identity to payload. Items without identity are dropped and later duplicates overwrite
    /// earlier ones, so a count below the item count signals either case.
    /// </summary>
    private static Dictionary<string, JsonElement> MapByIdentity(
        IReadOnlyList<JsonElement> items,
        IReadOnlyList<string> identityFields,
        string? identityNamespace = null)
    {
        var map = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var payload = PayloadOf(item);
            var identity = ProjectIdentity(payload, identityFields,
                identityNamespace) ?? StringProp(item, "identity");
            if (identity is not null)
            {
                map[identity] = payload;
            }
        }
        return map;
    }

    /// <summary>
    /// Identity to payload hash, in the form a checkpoint snapshot stores.
    /// </summary>
    private static Dictionary<string, string> IndexByIdentity(
        IReadOnlyList<JsonElement> items,
        IReadOnlyList<string> identityFields,
        string? identityNamespace = null)
    {
        var index = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (identity, payload) in MapByIdentity(items, identityFields,
                    identityNamespace))
        {
            index[identity] = HashResource(payload);
        }
        return index;
    }

    /// <summary>
    /// Secret-shaped identities are left out, matching what WriteCheckpoint would drop.
    /// </summary>
    private static Dictionary<string, string> SnapshotHashes(
        IReadOnlyDictionary<string, JsonElement> current)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (identity, payload) in current)
        {
            if (!ContainsSecret(identity))
            {
                result[identity] = HashResource(payload);
            }
        }
        return result;
    }

    private static bool IsNondeterministic(
        IReadOnlyDictionary<string, string> previousSnapshot,
        IReadOnlyList<JsonElement> items,
        IReadOnlyList<string> identityFields,
        string? identityNamespace = null)
    {
        // Previous {a,b} and current {c,d} is nondeterministic; previous {a} and current {b,c} is
        // not, since the sizes differ.
        var current = MapByIdentity(items, identityFields, identityNamespace);
        // A same-size snapshot whose identities are all replaced at once is treated as
        // a nondeterministic result rather than a mass add/remove.
        return previousSnapshot.Count > 0 && current.Count > 0 &&
               previousSnapshot.Count == current.Count &&
               previousSnapshot.Keys.All(id => !current.ContainsKey(id));
    }

    /// <summary>
    /// Degrades the tick for DefaultBackoffMs and keeps the previous snapshot as the baseline.
    /// </summary>
    private static WorkflowVNextMcpObserveResult Nondeterministic(
        CheckpointState state, long now)
    {
        state.Reason = "nondeterministic_result";
        state.NextObservationAt = now + DefaultBackoffMs;
        return new WorkflowVNextMcpObserveResult(
            Array.Empty<WorkflowVNextMcpObservedEvent>(), WriteCheckpoint(state),
            "degraded", state.Reason);
    }

    /// <summary>
    /// nextCursor wins over cursor. A JSON null value parses to a null node, so callers keep their
    /// stored cursor.
    /// </summary>
    private static JsonNode? NextCursorNode(JsonElement page, IReadOnlyList<JsonElement> items)
    {
        if (page.TryGetProperty("nextCursor", out var explicitCursor))
        {
            return JsonNode.Parse(explicitCursor.GetRawText());
        }
        if (page.TryGetProperty("cursor", out var cursor))
        {
            return JsonNode.Parse(cursor.GetRawText());
        }
        return null;
    }

    /// <summary>
    /// An object or array payload field is the payload; otherwise the whole item is.
    /// </summary>
    private static JsonElement PayloadOf(JsonElement item) =>
        item.TryGetProperty("payload", out var payload) &&
        payload.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            ? payload.Clone()
            : item.Clone();

    private static WorkflowVNextMcpObservedEvent MakeEvent(
        WorkflowVNextMcpCollection collection,
        string identity,
        string changeKind,
        JsonElement payload,
        string cursor)
    {
        // Payloads are redacted recursively; secret-shaped identities and cursors are hashed.
        var redacted = RedactElement(payload);
        // The hashed values also feed the delivery key, so a repeated secret-shaped value still
        // deduplicates.
        var safeIdentity = ContainsSecret(identity)
            ? HashResource(JsonValue.Create(identity))
            : identity;
        var safeCursor = ContainsSecret(cursor)
            ? HashResource(JsonValue.Create(cursor))
            : cursor;
        return new WorkflowVNextMcpObservedEvent(
            safeIdentity,
            changeKind,
            redacted,
            safeCursor,
            DeliveryKey(collection.SourceId, collection.Id, safeIdentity, changeKind, safeCursor));
    }

    /// <summary>
    /// Node overload; a null payload becomes an empty object.
    /// </summary>
    private static WorkflowVNextMcpObservedEvent MakeEvent(
        WorkflowVNextMcpCollection collection,
        string identity,
        string changeKind,
        JsonNode? payload,
        string cursor)
    {
        using var document = JsonDocument.Parse((payload ?? new JsonObject()).ToJsonString());
        return MakeEvent(collection, identity, changeKind, document.RootElement, cursor);
    }

    /// <summary>
    /// Disables with the reason and leaves every other checkpoint field untouched.
    /// </summary>
    private static WorkflowVNextMcpObserveResult Disabled(CheckpointState state, string reason)
    {
        state.Reason = reason;
        return new WorkflowVNextMcpObserveResult(
            Array.Empty<WorkflowVNextMcpObservedEvent>(), WriteCheckpoint(state), "disabled", reason);
    }

    /// Connector transports sometimes pass `{ "httpStatus": 429, "retryAfter": … }`
    /// rather than only the MCP tool-error envelope. Normalize that boundary shape
    /// through the same status mapping without retaining transport-only fields.
    private static JsonElement NormalizeError(JsonElement error)
    {
        // A bare numeric status goes through the shared HTTP status mapping.
        if (error.ValueKind == JsonValueKind.Number && error.TryGetInt32(out var status))
        {
            return WorkflowVNextOutcomes.MapHttpStatus(status).Error;
        }
        // An object with httpStatus but no category is replaced by the mapped error; an object
        // that already carries a category is kept as it is.
        if (error.ValueKind == JsonValueKind.Object &&
            error.TryGetProperty("httpStatus", out var statusValue) &&
            statusValue.TryGetInt32(out var objectStatus) &&
            StringProp(error, "category") is null)
        {
            return WorkflowVNextOutcomes.MapHttpStatus(objectStatus).Error;
        }
        return error.Clone();
    }

    /// Observation ticks accept either one current page or a bounded cross-page read:
    /// `{ pages: [page, ...] }`.
    private static IReadOnlyList<JsonElement> PagesOf(JsonElement? page)
    {
        // A non-empty pages array yields its object entries, which may leave none. Anything else
        // is a single page, with a non-object page replaced by an empty object.
        if (page is { ValueKind: JsonValueKind.Object } value &&
            value.TryGetProperty("pages", out var pages) &&
            pages.ValueKind == JsonValueKind.Array &&
            pages.GetArrayLength() > 0)
        {
            return pages.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.Object)
                .Select(item => item.Clone())
                .ToArray();
        }
        return new[] { page is { ValueKind: JsonValueKind.Object } ? page.Value.Clone() : JsonDocument.Parse("{}").RootElement.Clone() };
    }

    // Checkpoints

    private static CheckpointState ReadCheckpoint(JsonElement? checkpoint)
    {
        // Reads a stored checkpoint defensively: wrong kinds are ignored and secret-shaped strings
        // are dropped or replaced by hashes. A non-object checkpoint gives a fresh state with
        // generation 1.
        var state = new CheckpointState();
        if (checkpoint is not { ValueKind: JsonValueKind.Object } value)
        {
            return state;
        }
        if (value.TryGetProperty("cursor", out var cursor) &&
            cursor.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
        {
            // A secret-shaped cursor string reads back as [redacted].
            state.Cursor = RedactNode(JsonNode.Parse(cursor.GetRawText()));
        }
        if (value.TryGetProperty("snapshot", out var snapshot) &&
            snapshot.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in snapshot.EnumerateObject())
            {
                if (ContainsSecret(property.Name))
                {
                    continue;
                }
                // A snapshot value that is a non-secret string is kept; any other value is
                // replaced by its hash.
                state.Snapshot[property.Name] = property.Value.ValueKind == JsonValueKind.String &&
                                               !ContainsSecret(property.Value.GetString())
                    ? property.Value.GetString()!
                    : HashResource(property.Value);
            }
        }
        state.Hash = StringProp(value, "hash") is { } hash && !ContainsSecret(hash) ? hash : null;
        if (TryInt64(value, "backoffUntil", out var backoffUntil))
        {
            state.BackoffUntil = backoffUntil;
        }
        if (TryInt64(value, "nextObservationAt", out var nextObservationAt))
        {
            state.NextObservationAt = nextObservationAt;
        }
        state.Reason = StringProp(value, "reason") is { } reason && !ContainsSecret(reason)
            ? reason
            : null;
        state.Adapter = StringProp(value, "adapter");
        state.SourceFingerprint = StringProp(value, "sourceFingerprint");
        var refusedAuthorityHash = StringProp(value, "refusedAuthorityHash");
        // refusedAuthorityHash is kept only as exactly 64 hex digits, lowercased.
        state.RefusedAuthorityHash = refusedAuthorityHash is { Length: 64 } &&
            refusedAuthorityHash.All(Uri.IsHexDigit)
                ? refusedAuthorityHash.ToLowerInvariant()
                : null;
        var observation = StringProp(value, "observation");
        // An unknown observation name reads as null.
        state.Observation = observation is not null && Observations.Contains(observation)
            ? observation
            : null;
        if (value.TryGetProperty("identityFields", out var identityFields) &&
            identityFields.ValueKind == JsonValueKind.Array)
        {
            foreach (var field in identityFields.EnumerateArray())
            {
                if (field.ValueKind == JsonValueKind.String &&
                    field.GetString() is { Length: > 0 } name)
                {
                    state.IdentityFields.Add(name);
                }
            }
        }
        // Only a literal true marks the checkpoint established.
        state.Established = value.TryGetProperty("established", out var established) &&
                            established.ValueKind == JsonValueKind.True;
        if (TryInt32(value, "adapterGeneration", out var generation))
        {
            state.AdapterGeneration = generation;
        }
        return state;
    }

    /// Produces a size-capped, fully redacted checkpoint. Secrets never live here.
    private static JsonElement WriteCheckpoint(CheckpointState state)
    {
        // Snapshot entries whose identity or hash look secret are skipped.
        var snapshot = new JsonObject();
        foreach (var (identity, hash) in state.Snapshot)
        {
            if (!ContainsSecret(identity) && !ContainsSecret(hash))
            {
                snapshot[identity] = hash;
            }
        }
        // Fixed field set, so fields outside it never survive a read and write.
        var output = new JsonObject
        {
            ["cursor"] = state.Cursor is null ? null : JsonNode.Parse(state.Cursor.ToJsonString()),
            ["snapshot"] = snapshot,
            ["hash"] = state.Hash,
            ["backoffUntil"] = state.BackoffUntil,
            ["nextObservationAt"] = state.NextObservationAt,
            ["reason"] = state.Reason,
            ["adapter"] = state.Adapter,
            ["observation"] = state.Observation,
            ["identityFields"] = new JsonArray(state.IdentityFields.Select(field => JsonValue.Create(field)).ToArray()),
            ["established"] = state.Established,
            ["adapterGeneration"] = state.AdapterGeneration,
            ["sourceFingerprint"] = state.SourceFingerprint,
            ["refusedAuthorityHash"] = state.RefusedAuthorityHash,
        };
        StripSecrets(output);
        var json = output.ToJsonString();
        // The cap counts UTF-16 characters of the serialized JSON. Only the snapshot is given up;
        // cursor, hash, timers and reason stay, and the result may still exceed the cap. A
        // snapshot collection has no baseline without its snapshot, so it is no longer established.
        if (json.Length > MaxCheckpointChars)
        {
            output["snapshot"] = new JsonObject();
            if (state.Observation == "snapshot") output["established"] = false;
            json = output.ToJsonString();
        }
        // If anything still looks secret after stripping, cursor, snapshot and hash are cleared
        // and the reason becomes secret_redacted.
        if (ContainsSecret(json))
        {
            output["cursor"] = null;
            output["snapshot"] = new JsonObject();
            output["hash"] = null;
            output["reason"] = "secret_redacted";
        }
        using var document = JsonDocument.Parse(output.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Redacts through a node copy; a null result becomes an empty object.
    /// </summary>
    private static JsonElement RedactElement(JsonElement value)
    {
        var node = RedactNode(JsonNode.Parse(value.GetRawText()));
        using var document = JsonDocument.Parse((node ?? new JsonObject()).ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Returns a redacted copy. Secret-shaped strings become [redacted], and object keys that are
    /// forbidden error fields, secret-shaped or volatile are dropped at every depth. Numbers and
    /// booleans are copied as they are.
    /// </summary>
    private static JsonNode? RedactNode(JsonNode? node)
    {
        if (node is JsonValue value && value.TryGetValue<string>(out var text) &&
            ContainsSecret(text))
        {
            return "[redacted]";
        }
        if (node is JsonArray array)
        {
            var clone = new JsonArray();
            foreach (var item in array)
            {
                clone.Add(RedactNode(item)?.DeepClone());
            }
            return clone;
        }
        if (node is JsonObject obj)
        {
            var clone = new JsonObject();
            foreach (var property in obj)
            {
                if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Key) ||
                    ContainsSecret(property.Key) || VolatileLeaves.Contains(property.Key))
                {
                    continue;
                }
                clone[property.Key] = RedactNode(property.Value)?.DeepClone();
            }
            return clone;
        }
        return node?.DeepClone();
    }

    /// <summary>
    /// Redacts in place; unlike RedactNode it leaves volatile keys where they are.
    /// </summary>
    private static void StripSecrets(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            // Keys are copied first so the object can be changed while looping.
            foreach (var key in obj.Select(property => property.Key).ToArray())
            {
                if (WorkflowVNextOutcomes.IsForbiddenErrorField(key) || ContainsSecret(key))
                {
                    obj.Remove(key);
                }
                else if (obj[key] is JsonValue value &&
                         value.TryGetValue<string>(out var text) && ContainsSecret(text))
                {
                    obj[key] = "[redacted]";
                }
                else
                {
                    StripSecrets(obj[key]);
                }
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                StripSecrets(item);
            }
        }
    }

    /// <summary>
    /// Deterministic text form: object keys sorted ordinally, with the same keys dropped as in
    /// RedactNode; arrays in order; values as their JSON text.
    /// </summary>
    private static string Canonical(JsonNode? node)
    {
        if (node is null) return "null";
        if (node is JsonValue) return node.ToJsonString();
        if (node is JsonArray array) return "[" + string.Join(',', array.Select(Canonical)) + "]";
        if (node is JsonObject obj)
        {
            var keys = obj.Where(property => !WorkflowVNextOutcomes.IsForbiddenErrorField(property.Key) &&
                          !ContainsSecret(property.Key) && !VolatileLeaves.Contains(property.Key))
                .Select(property => property.Key)
                .Order(StringComparer.Ordinal)
                .ToArray();
            return "{" + string.Join(',', keys.Select(key =>
                System.Text.Json.JsonSerializer.Serialize(key) + ":" + Canonical(obj[key]))) + "}";
        }
        return node.ToJsonString();
    }

    /// <summary>
    /// 32-bit FNV-1a over UTF-16 characters: each character is XORed into the hash, which is then
    /// multiplied by the FNV prime with wrapping arithmetic.
    /// </summary>
    private static string Fnv1aHex(string text)
    {
        unchecked
        {
            var hash = 0x811C9DC5u;
            foreach (var character in text)
            {
                hash ^= character;
                hash *= 0x01000193;
            }
            return hash.ToString("x8", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Store key 'sourceId|collectionId', the same pair that every DeliveryKey starts with.
    /// </summary>
    private static string StoreKey(WorkflowVNextMcpCollection collection) => collection.SourceId + "|" + collection.Id;

    /// <summary>
    /// Last dot segment: 'a.b.c' gives 'c' and 'id' gives 'id'.
    /// </summary>
    private static string Leaf(string path)
    {
        var index = path.LastIndexOf('.');
        return index >= 0 ? path[(index + 1)..] : path;
    }

    /// <summary>
    /// Removes every 'list_' in any case and turns underscores into spaces: 'list_open_issues'
    /// gives 'open issues'.
    /// </summary>
    private static string Humanize(string id) =>
        id.Replace("list_", "", StringComparison.OrdinalIgnoreCase).Replace('_', ' ');

    /// <summary>
    /// Mutable working copy of a checkpoint; observers change it and WriteCheckpoint serializes it.
    /// </summary>
    private sealed class CheckpointState
    {
        public JsonNode? Cursor { get; set; }
        /// <summary>
        /// Identity to payload hash, compared ordinally.
        /// </summary>
        public Dictionary<string, string> Snapshot { get; set; } = new(StringComparer.Ordinal);
        public string? Hash { get; set; }
        public long? BackoffUntil { get; set; }
        public long? NextObservationAt { get; set; }
        public string? Reason { get; set; }
        public string? Adapter { get; set; }
        public string? Observation { get; set; }
        public List<string> IdentityFields { get; set; } = new();
        public bool Established { get; set; }
        public string? SourceFingerprint { get; set; }
        public string? RefusedAuthorityHash { get; set; }
        /// <summary>
        /// Starts at 1 and grows by one on each fingerprint or adapter reset.
        /// </summary>
        public int AdapterGeneration { get; set; } = 1;
    }

    /// <summary>
    /// Inclusive range check that adds one invalid_polling_limit diagnostic per field out of range.
    /// </summary>
    private static void CheckLimit(
        int value,
        int min,
        int max,
        string name,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        if (value < min || value > max)
        {
            diagnostics.Add(Error("invalid_polling_limit", $"{name} must be between {min} and {max}.", path + "/" + name));
        }
    }

    /// <summary>
    /// Null unless the property exists and is a JSON string.
    /// </summary>
    private static string? StringProp(JsonElement document, string name) =>
        document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// False, with value 0, unless the property is a number that fits the type.
    /// </summary>
    private static bool TryInt64(JsonElement document, string name, out long value)
    {
        value = 0;
        return document.TryGetProperty(name, out var prop) &&
               prop.ValueKind == JsonValueKind.Number &&
               prop.TryGetInt64(out value);
    }

    private static bool TryInt32(JsonElement document, string name, out int value)
    {
        value = 0;
        return document.TryGetProperty(name, out var prop) &&
               prop.ValueKind == JsonValueKind.Number &&
               prop.TryGetInt32(out value);
    }

    /// <summary>
    /// Every diagnostic built here has error severity.
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) =>
        new(code, message, "error", path);
}
