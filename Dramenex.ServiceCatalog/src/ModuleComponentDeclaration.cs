/*
 * Defines the JSON shape of a module's component, placement, health, UI and tray declarations as
 * immutable records bound to System.Text.Json property names. Property initializers supply the
 * values that remain when the JSON omits a key, so readers get empty strings, empty lists, a fresh
 * nested object or fixed defaults instead of missing data. Nullable members stay null to mark a
 * value as not given.
 */
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

public sealed record ModuleComponentDeclaration
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("cell")]
    public string Cell { get; init; } = "server";

    [JsonPropertyName("scope")]
    public string Scope { get; init; }

    /// <summary>
    /// Marked required, so System.Text.Json throws during deserialization when "runtime" is absent,
    /// and object initializers in code must set it.
    /// </summary>
    [JsonPropertyName("runtime")]
    public required string Runtime { get; init; }

    /// <summary>
    /// Starts as a new ModuleEntry, so Entry is non-null when "entry" is omitted.
    /// </summary>
    [JsonPropertyName("entry")]
    public ModuleEntry Entry { get; init; } = new();

    [JsonPropertyName("requires")]
    public IReadOnlyList<string> Requires { get; init; } = [];

    [JsonPropertyName("capabilities")]
    public IReadOnlyList<string> Capabilities { get; init; } = [];

    [JsonPropertyName("placement")]
    public ModuleComponentPlacementDeclaration Placement { get; init; } = new();

    /// <summary>
    /// Nullable so an absent key reads as null, which stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("defaultEnabled")]
    public bool? DefaultEnabled { get; init; }
}

public sealed record ModuleComponentPlacementDeclaration
{
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    [JsonPropertyName("required")]
    public bool Required { get; init; }

    [JsonPropertyName("selector")]
    public string? Selector { get; init; }

    [JsonPropertyName("prompt")]
    public string? Prompt { get; init; }

    /// <summary>
    /// Both bounds stay null when omitted; nothing here checks that the minimum is at or below the
    /// maximum.
    /// </summary>
    [JsonPropertyName("minTargets")]
    public int? MinTargets { get; init; }

    [JsonPropertyName("maxTargets")]
    public int? MaxTargets { get; init; }

    [JsonPropertyName("defaultEnabled")]
    public bool? DefaultEnabled { get; init; }
}

public sealed record ModuleHealthDeclaration
{
    /// <summary>
    /// Omitting either key keeps the defaults, "/health" and 30 seconds.
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; init; } = "/health";

    [JsonPropertyName("intervalSeconds")]
    public int IntervalSeconds { get; init; } = 30;
}

public sealed record ModuleUiDeclaration
{
    [JsonPropertyName("schema")]
    public string? Schema { get; init; }

    [JsonPropertyName("component")]
    public string? Component { get; init; }

    [JsonPropertyName("settingsUrl")]
    public string? SettingsUrl { get; init; }

    [JsonPropertyName("tray")]
    public ModuleTrayDeclaration? Tray { get; init; }
}

public sealed record ModuleTrayDeclaration
{
    [JsonPropertyName("icon")]
    public string? Icon { get; init; }

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonPropertyName("settingsUrl")]
    public string? SettingsUrl { get; init; }

    [JsonPropertyName("menu")]
    public IReadOnlyList<ModuleTrayMenuItem> Menu { get; init; } = [];
}

public sealed record ModuleTrayMenuItem
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonPropertyName("action")]
    public string? Action { get; init; }

    /// <summary>
    /// Defaults to true, so a menu item without "enabled" reads as enabled.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; } = true;
}
