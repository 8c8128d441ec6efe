/*
 * Defines the JSON shapes exchanged for extension themes, UI contribution materialization and LLM
 * account status, plus a fixed registry of UI placement ids. The data classes only map properties
 * to camelCase or hyphenated JSON keys. Properties marked required make System.Text.Json
 * deserialization fail when the key is absent, while nullable ones default to null. Many
 * account-status fields are typed object, so after deserialization they hold JsonElement values
 * whose kind callers must check. ExtensionUiPlacements answers whether a placement id is known,
 * supported, and able to host a given renderer, using ordinal, case-sensitive lookups.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// One file shipped with a theme package. Width, Height and Bytes may be absent, while all six
/// string fields must be present when deserializing.
/// </summary>
public sealed class ThemePackagedAsset
{
    [JsonPropertyName("id")] public required string Id { get; set; }
    [JsonPropertyName("role")] public required string Role { get; set; }
    [JsonPropertyName("path")] public required string Path { get; set; }
    [JsonPropertyName("digest")] public required string Digest { get; set; }
    [JsonPropertyName("mediaType")] public required string MediaType { get; set; }
    [JsonPropertyName("policy")] public required string Policy { get; set; }
    [JsonPropertyName("width")] public long? Width { get; set; }
    [JsonPropertyName("height")] public long? Height { get; set; }
    [JsonPropertyName("bytes")] public long? Bytes { get; set; }
}

/// <summary>Which UI schema and token set a theme was written for; a theme needs no runtime.</summary>
public sealed class ThemeCompatibility
{
    [JsonPropertyName("schema")] public long? Schema { get; set; }
    [JsonPropertyName("tokenSet")] public long? TokenSet { get; set; }
    [JsonPropertyName("requiresRuntime")] public bool? RequiresRuntime { get; set; }
}

/// <summary>One variant: a built-in or sibling variant it inherits from, and its token namespaces.</summary>
public sealed class ThemeVariant
{
    [JsonPropertyName("inheritsFrom")] public string? InheritsFrom { get; set; }
    /// <summary>
    /// Tokens stays a raw JsonElement, so deserialization does not check the namespaces inside it.
    /// A missing tokens key still fails because the property is required.
    /// </summary>
    [JsonPropertyName("tokens")] public required System.Text.Json.JsonElement Tokens { get; set; }
}

/// <summary>The light, dark and high-contrast variants of a theme.</summary>
public sealed class ThemeVariants
{
    [JsonPropertyName("light")] public ThemeVariant? Light { get; set; }
    [JsonPropertyName("dark")] public ThemeVariant? Dark { get; set; }
    /// <summary>
    /// This JSON key is hyphenated rather than camelCase. A variant missing from the document
    /// leaves its property null.
    /// </summary>
    [JsonPropertyName("high-contrast")] public ThemeVariant? HighContrast { get; set; }
}

/// <summary>
/// Root theme document. ContractKind, SchemaVersion, Id, DefaultVariant and Variants are required.
/// DefaultVariant is a free string, so nothing in this class ties it to a variant that is actually
/// present.
/// </summary>
public sealed class ThemeTokens
{
    [JsonPropertyName("contractKind")] public required string ContractKind { get; set; }
    [JsonPropertyName("schemaVersion")] public required long SchemaVersion { get; set; }
    [JsonPropertyName("id")] public required string Id { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("inheritsFrom")] public string? InheritsFrom { get; set; }
    [JsonPropertyName("defaultVariant")] public required string DefaultVariant { get; set; }
    [JsonPropertyName("compatibility")] public ThemeCompatibility? Compatibility { get; set; }
    [JsonPropertyName("variants")] public required ThemeVariants Variants { get; set; }
    [JsonPropertyName("assets")] public IReadOnlyList<ThemePackagedAsset>? Assets { get; set; }
}

/// <summary>
/// Outcome of applying a theme. Ok, AppliedThemeId, SettingsAccessible and Isolated are required
/// when reading, while Code, Pointer, Reason, LiveMutated and Recovered may be omitted.
/// </summary>
public sealed class ThemeApplyResult
{
    [JsonPropertyName("ok")] public required bool Ok { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("pointer")] public string? Pointer { get; set; }
    [JsonPropertyName("appliedThemeId")] public required string AppliedThemeId { get; set; }
    [JsonPropertyName("settingsAccessible")] public required bool SettingsAccessible { get; set; }
    [JsonPropertyName("isolated")] public required bool Isolated { get; set; }
    [JsonPropertyName("liveMutated")] public bool? LiveMutated { get; set; }
    [JsonPropertyName("recovered")] public bool? Recovered { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}

/// <summary>
/// Describes one UI contribution placed for an account, application and package. Every field except
/// ProductId and Code is required when deserializing.
/// </summary>
public sealed class UiMaterialization
{
    [JsonPropertyName("contractKind")] public required string ContractKind { get; set; }
    [JsonPropertyName("accountId")] public required string AccountId { get; set; }
    [JsonPropertyName("applicationId")] public required string ApplicationId { get; set; }
    [JsonPropertyName("packageId")] public required string PackageId { get; set; }
    [JsonPropertyName("packageDigest")] public required string PackageDigest { get; set; }
    [JsonPropertyName("contributionId")] public required string ContributionId { get; set; }
    [JsonPropertyName("placement")] public required string Placement { get; set; }
    [JsonPropertyName("origin")] public required string Origin { get; set; }
    [JsonPropertyName("uiTier")] public required string UiTier { get; set; }
    [JsonPropertyName("compositionKind")] public required string CompositionKind { get; set; }
    [JsonPropertyName("productId")] public string? ProductId { get; set; }
    [JsonPropertyName("decidedBy")] public required string DecidedBy { get; set; }
    [JsonPropertyName("authorized")] public required bool Authorized { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
}

public sealed class UiMaterializationGrant
{
    [JsonPropertyName("contributionId")] public required string ContributionId { get; set; }
    [JsonPropertyName("placement")] public required string Placement { get; set; }
}

/// <summary>
/// IntegrationAccountId must be present, while MachineId may be absent or null.
/// </summary>
public sealed class LlmAccountStatusContext
{
    [JsonPropertyName("integrationAccountId")] public required string IntegrationAccountId { get; set; }
    /// <summary>
    /// Typed object, so a JSON string, number or null all bind here. After System.Text.Json reads
    /// it, a non-null value is a JsonElement.
    /// </summary>
    [JsonPropertyName("machineId")] public object? MachineId { get; set; }
}

public sealed class LlmAccountStatusCapabilities
{
    [JsonPropertyName("metrics")] public required IReadOnlyList<string> Metrics { get; set; }
    [JsonPropertyName("requiresAdditionalCredentials")] public bool? RequiresAdditionalCredentials { get; set; }
}

/// <summary>
/// Only Identity, FetchedAt, Source and IsStale are required. Plan, Limits, Money, Detail and Error
/// are object-typed, so reading a snapshot leaves them as JsonElement values rather than binding
/// them to LlmAccountStatusPlan, LlmAccountStatusMoney or the other typed classes below.
/// </summary>
public sealed class LlmAccountStatusSnapshot
{
    [JsonPropertyName("status")] public object? Status { get; set; }
    [JsonPropertyName("identity")] public required LlmAccountStatusIdentity Identity { get; set; }
    /// <summary>
    /// Kept as a string, so no date format is parsed or checked on read.
    /// </summary>
    [JsonPropertyName("fetchedAt")] public required string FetchedAt { get; set; }
    [JsonPropertyName("source")] public required LlmAccountStatusSource Source { get; set; }
    [JsonPropertyName("plan")] public object? Plan { get; set; }
    [JsonPropertyName("limits")] public object? Limits { get; set; }
    [JsonPropertyName("money")] public object? Money { get; set; }
    [JsonPropertyName("providerAsOf")] public object? ProviderAsOf { get; set; }
    [JsonPropertyName("detail")] public object? Detail { get; set; }
    [JsonPropertyName("error")] public object? Error { get; set; }
    [JsonPropertyName("isStale")] public required bool IsStale { get; set; }
}

public sealed class LlmAccountStatusIdentity
{
    [JsonPropertyName("providerId")] public required string ProviderId { get; set; }
    [JsonPropertyName("integrationAccountId")] public object? IntegrationAccountId { get; set; }
    [JsonPropertyName("upstreamAccountId")] public object? UpstreamAccountId { get; set; }
    [JsonPropertyName("workspaceId")] public object? WorkspaceId { get; set; }
    [JsonPropertyName("projectId")] public object? ProjectId { get; set; }
    [JsonPropertyName("machineId")] public object? MachineId { get; set; }
}

public sealed class LlmAccountStatusSource
{
    [JsonPropertyName("kind")] public object? Kind { get; set; }
    [JsonPropertyName("provider")] public required string Provider { get; set; }
    [JsonPropertyName("interfaceVersion")] public object? InterfaceVersion { get; set; }
}

public sealed class LlmAccountStatusPlan
{
    [JsonPropertyName("id")] public object? Id { get; set; }
    [JsonPropertyName("label")] public object? Label { get; set; }
}

/// <summary>
/// Every field except Id and Label is object-typed, so numbers, strings and null all deserialize
/// without a type error.
/// </summary>
public sealed class LlmAccountStatusLimit
{
    [JsonPropertyName("id")] public required string Id { get; set; }
    [JsonPropertyName("label")] public required string Label { get; set; }
    [JsonPropertyName("unit")] public object? Unit { get; set; }
    [JsonPropertyName("used")] public object? Used { get; set; }
    [JsonPropertyName("limit")] public object? Limit { get; set; }
    [JsonPropertyName("remaining")] public object? Remaining { get; set; }
    [JsonPropertyName("usedPercent")] public object? UsedPercent { get; set; }
    [JsonPropertyName("remainingPercent")] public object? RemainingPercent { get; set; }
    [JsonPropertyName("resetsAt")] public object? ResetsAt { get; set; }
    [JsonPropertyName("windowSeconds")] public object? WindowSeconds { get; set; }
    [JsonPropertyName("modelIds")] public object? ModelIds { get; set; }
    [JsonPropertyName("poolId")] public object? PoolId { get; set; }
    [JsonPropertyName("isUnlimited")] public object? IsUnlimited { get; set; }
}

public sealed class LlmAccountStatusMoney
{
    [JsonPropertyName("id")] public required string Id { get; set; }
    [JsonPropertyName("label")] public required string Label { get; set; }
    [JsonPropertyName("kind")] public required string Kind { get; set; }
    [JsonPropertyName("amount")] public object? Amount { get; set; }
    [JsonPropertyName("currency")] public object? Currency { get; set; }
    [JsonPropertyName("limit")] public object? Limit { get; set; }
    [JsonPropertyName("used")] public object? Used { get; set; }
    [JsonPropertyName("resetsAt")] public object? ResetsAt { get; set; }
}

public sealed class LlmAccountStatusError
{
    [JsonPropertyName("code")] public required string Code { get; set; }
    [JsonPropertyName("message")] public required string Message { get; set; }
}

public static class ExtensionUiPlacements
{
    /// <summary>
    /// Status is compared against the literal supported. Any other value, such as planned, makes a
    /// placement known but not supported.
    /// </summary>
    private sealed record PlacementInfo(string Status, string[] Renderers);

    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive: code.sidebar matches but Code.Sidebar
    /// does not. Of the 18 ids, 15 are supported and 3 are planned.
    /// </summary>
    private static readonly Dictionary<string, PlacementInfo> Placements = new(StringComparer.Ordinal)
    {
        ["context-menu.message"] = new("supported", ["host-menu"]),
        ["context-menu.project"] = new("supported", ["host-menu"]),
        ["context-menu.file"] = new("supported", ["host-menu"]),
        ["code.sidebar"] = new("supported", ["a2ui", "sandboxed-web"]),
        ["code.sidebar.footer"] = new("supported", ["a2ui", "sandboxed-web"]),
        ["suite.nav.primary"] = new("supported", ["host-navigation"]),
        ["command-palette"] = new("supported", ["host-command-palette"]),
        ["code.message.footer"] = new("supported", ["host-message-actions"]),
        ["settings.extensions"] = new("supported", ["a2ui", "sandboxed-web", "host-form"]),
        ["settings.extensions.header"] = new("supported", ["a2ui", "sandboxed-web"]),
        ["settings.appearance"] = new("planned", ["host-theme"]),
        ["os.theme"] = new("planned", ["host-theme"]),
        ["code.composer"] = new("supported", ["host-composer-actions"]),
        ["code.main-panel"] = new("supported", ["a2ui", "sandboxed-web"]),
        ["code.bottom-panel"] = new("supported", ["a2ui", "sandboxed-web"]),
        ["code.status"] = new("supported", ["host-status-indicator"]),
        ["code.notifications"] = new("supported", ["host-notification-action"]),
        ["workflow.configuration"] = new("planned", ["a2ui", "host-form"])
    };

    /// <summary>
    /// Both lists are built once when the type initializes, and the private dictionary is never
    /// changed afterwards. KnownIds holds all 18 ids, planned ones included, while SupportedIds
    /// holds the 15 with supported status.
    /// </summary>
    public static IReadOnlyList<string> KnownIds { get; } = Array.AsReadOnly([.. Placements.Keys]);
    public static IReadOnlyList<string> SupportedIds { get; } = Array.AsReadOnly([.. Placements
        .Where(pair => pair.Value.Status == "supported")
        .Select(pair => pair.Key)]);

    /// <summary>
    /// Null, empty or whitespace ids return false before the lookup, which matters because
    /// ContainsKey would throw on null.
    /// </summary>
    public static bool IsKnown(string id) =>
        !string.IsNullOrWhiteSpace(id) && Placements.ContainsKey(id);

    /// <summary>
    /// Only null is checked up front. A whitespace id simply misses the lookup and returns false.
    /// </summary>
    public static bool IsSupported(string id) =>
        id is not null
        && Placements.TryGetValue(id, out var placement)
        && placement.Status == "supported";

    /// <summary>
    /// The renderer must appear in the placement's list, and the placement must be supported. For
    /// example, code.sidebar with a2ui gives true and code.sidebar with host-menu gives false.
    /// Settings.appearance with host-theme also gives false, because that placement is planned.
    /// </summary>
    public static bool SupportsRenderer(string id, string renderer) =>
        renderer is not null
        && id is not null
        && Placements.TryGetValue(id, out var placement)
        && placement.Status == "supported"
        && placement.Renderers.Contains(renderer, StringComparer.Ordinal);
}
