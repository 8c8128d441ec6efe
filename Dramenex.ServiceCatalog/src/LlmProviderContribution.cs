/*
 * Defines the contract that LLM provider contributions are checked against, and the records that
 * read a provider family's metadata from JSON. The contract has fixed lists of allowed values and
 * a few identifier checks. IsNamespacedProviderId builds on IsPackageIdentifier and
 * IsLocalIdentifier. IsSupportedProviderCapability accepts either a listed capability or a
 * namespaced provider id. The records map camelCase JSON names and start with empty strings or new
 * child objects, so a property absent from the JSON reads as empty rather than null.
 */
namespace Dramenex.ServiceCatalog;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Dramenex.Wire;

// A single provider package may contribute several concrete LLM inference providers.
public static class LlmProviderContributionContract
{
    // One coarse permission grants an already installed extension the right to request a
    // host-reviewed LLM provider registration.
    public const string RegisterCapability = "capability.dramenex.llmProviders.register";

    /// <summary>
    /// Taken from the wire contract rather than listed here, so contract names accepted here match
    /// the wire layer's list.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedContracts = LlmProviderWireContract.SupportedContracts;

    /// <summary>
    /// Adapter names are the wire layer's built-in implementation ids, not a separate list.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedAdapters = LlmProviderWireContract.BuiltInImplementationIds;

    public static readonly IReadOnlyList<string> SupportedModelDiscoveryKinds =
    [
        "openai-compatible-models",
        "openai-codex-models",
        "anthropic-models",
        "static",
        "gemini-models"
    ];

    public static readonly IReadOnlyList<string> SupportedCredentialFieldTypes =
    [
        "url",
        "secret",
        "text",
        "oauth"
    ];

    public static readonly IReadOnlyList<string> SupportedCapabilities =
    [
        "chat",
        "streaming",
        "tools",
        "images",
        "reasoning"
    ];

    public static readonly IReadOnlyList<string> SupportedProviderEnvironments =
    [
        "dramenex-ai-browser",
        "code-web-server",
        "tauri-windows",
        "tauri-macos",
        "tauri-linux",
        "android-companion",
        "android-paired",
        "ios"
    ];

    public static readonly IReadOnlyList<string> SupportedProviderAuthKinds =
    [
        "oauth",
        "credential"
    ];

    // Flow labels name the user interaction; protocols and transports name the interoperable
    // wire mechanisms.
    public static readonly IReadOnlyList<string> SupportedProviderAuthFlows =
    [
        "manual-entry",
        "browser-authorization",
        "system-browser-authorization",
        "device-authorization",
        "connect-existing-service"
    ];

    public static readonly IReadOnlyList<string> SupportedProviderAuthProtocols =
    [
        "none",
        "api-key",
        "oauth2-authorization-code",
        "oauth2-authorization-code-pkce",
        "oauth2-device-authorization",
        "cli-proxy",
        "provider.openrouter-pkce-key-exchange",
        "provider.openai-codex-oauth",
        "provider.gemini-oauth",
        "provider.managed-cliproxy-oauth"
    ];

    public static readonly IReadOnlyList<string> SupportedProviderAuthTransports =
    [
        "host-managed",
        "credential-form",
        "browser-popup",
        "browser-relay-popup",
        "system-browser",
        "deep-link",
        "native-app-link",
        "device-code"
    ];

    public static readonly IReadOnlyList<string> SupportedProviderExecutionTargets =
    [
        "browser-sandbox",
        "server",
        "on-device",
        "paired-device",
        "extension-host"
    ];

    public static readonly IReadOnlyList<string> SupportedProviderRequiredCapabilities =
    [
        "provider.credentials.write",
        "provider.oauth.pkce",
        "provider.oauth.browser-relay",
        "host.browser.popup",
        "host.browser.system",
        "host.deep-link.callback",
        "provider.oauth.device-code",
        "host.secure-secret-store",
        "provider.cli-proxy",
        "llm.execution.browser",
        "llm.execution.server",
        "llm.execution.on-device",
        "llm.execution.paired-device",
        "llm.execution.extension",
        "network.https-egress"
    ];

    // Published providers use `{publisherPackageId}/localId`.
    public static bool IsNamespacedProviderId(string? value)
    {
        // A null, empty or whitespace-only value is never a namespaced id.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Exactly one slash is required, and it cannot be the first character. For
        // "acme.tools/echo" the separator is at 10, giving package "acme.tools" and local "echo".
        // Both "a/b/c" and "/echo" fail here.
        var separator = value.IndexOf('/');
        // The local part after the slash is limited to 64 characters, tighter than
        // IsLocalIdentifier's default of 128. An empty local part, as in "acme/", fails because it
        // needs at least one character.
        return separator > 0 && separator == value.LastIndexOf('/') &&
            IsPackageIdentifier(value[..separator]) && IsLocalIdentifier(value[(separator + 1)..], 64);
    }

    /// <summary>
    /// Listed capabilities must match exactly, case included. Any other value passes only if it is
    /// a valid namespaced provider id, so "Provider.Cli-Proxy" is rejected either way.
    /// </summary>
    public static bool IsSupportedProviderCapability(string? value) =>
        value is not null && (SupportedProviderRequiredCapabilities.Contains(value, StringComparer.Ordinal) ||
            IsNamespacedProviderId(value));

    /// <summary>
    /// Only these kind and flow pairs are valid. "connect-existing-service" is the one flow allowed
    /// for both kinds. An unknown or null kind, or a null flow, gives false.
    /// </summary>
    public static bool IsSupportedProviderAuthKindFlow(string? kind, string? flow) => kind switch
    {
        "credential" => flow is "manual-entry" or "connect-existing-service",
        "oauth" => flow is "browser-authorization" or "system-browser-authorization" or "device-authorization" or "connect-existing-service",
        _ => false
    };

    /// <summary>
    /// Only ASCII lowercase letters and digits count, so uppercase and non-ASCII letters are
    /// rejected by every identifier check below.
    /// </summary>
    static bool IsLowerAlphaNumeric(char character) =>
        character is >= 'a' and <= 'z' or >= '0' and <= '9';

    /// <summary>
    /// Requires 2 to 128 characters. The first must be a lowercase letter or digit, and later ones
    /// may also be '-' or '.' in any position, so "a" fails but "a-" passes.
    /// </summary>
    public static bool IsPackageIdentifier(string value) =>
        value.Length is >= 2 and <= 128 && IsLowerAlphaNumeric(value[0]) &&
        value.All(character => IsLowerAlphaNumeric(character) || character is '-' or '.');

    /// <summary>
    /// Same character rules as package ids, but a single character is allowed. Length runs from 1
    /// to maximumLength.
    /// </summary>
    public static bool IsLocalIdentifier(string value, int maximumLength = 128) =>
        value.Length is > 0 && value.Length <= maximumLength && IsLowerAlphaNumeric(value[0]) &&
        value.All(character => IsLowerAlphaNumeric(character) || character is '-' or '.');
}

/// <summary>
/// JSON form of a provider family entry. Strings default to empty, and Description is the only
/// optional field.
/// </summary>
public sealed record LlmProviderFamilyContribution
{
    [JsonPropertyName("extensionId")]
    public string ExtensionId { get; init; } = "";

    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("localId")]
    public string LocalId { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    /// <summary>
    /// Defaults to an empty branding object, so when "branding" is missing the nested paths read as
    /// empty strings rather than throwing.
    /// </summary>
    [JsonPropertyName("branding")]
    public LlmProviderFamilyBranding Branding { get; init; } = new();
}

public sealed record LlmProviderFamilyBranding
{
    [JsonPropertyName("monochromeSvg")]
    public LlmProviderAssetReference MonochromeSvg { get; init; } = new();

    [JsonPropertyName("colorPng")]
    public LlmProviderAssetReference ColorPng { get; init; } = new();

    [JsonPropertyName("accentColor")]
    public string AccentColor { get; init; } = "";
}

public sealed record LlmProviderAssetReference
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    [JsonPropertyName("mediaType")]
    public string MediaType { get; init; } = "";

    /// <summary>
    /// Stored as given; nothing in these records checks the digest against the asset bytes.
    /// </summary>
    [JsonPropertyName("digest")]
    public string Digest { get; init; } = "";
}

// A provider family owns one monochrome SVG and one full-color PNG; this holds the loaded bytes
// of one of them.
public sealed record LlmProviderBrandAsset(
    string FamilyId,
    string Kind,
    string Path,
    string MediaType,
    string Digest,
    byte[] Bytes);
