/*
 * Builds, parses and compares secret scope strings for two families, LLM and storage, each with a
 * canonical "builtin." prefix and a legacy dotted prefix. Callers build canonical scopes with
 * CanonicalLlm or CanonicalStorage. AreEquivalent and TryReadProviderId take the provider id as
 * the text after the last slash. ReadStoredScope recovers a scope string from a JSON token payload
 * so it can be compared with AreEquivalent.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Dramenex.Code.Server;

internal static class ProviderSecretScope
{
    public const string BuiltinLlmPrefix = "builtin.llm/";
    public const string BuiltinStoragePrefix = "builtin.storage/";
    public const string LegacyLlmPrefix = "dramenex.providers.";
    public const string LegacyStoragePrefix = "dramenex.storage.";

    /// <summary>
    /// The id is trimmed, so " openai " becomes "builtin.llm/openai"; a null id throws.
    /// </summary>
    public static string CanonicalLlm(string providerId) =>
        BuiltinLlmPrefix + providerId.Trim();

    public static string CanonicalStorage(string providerId) =>
        BuiltinStoragePrefix + providerId.Trim();

    public static bool TryReadProviderId(string scope, [NotNullWhen(true)] out string providerId)
    {
        providerId = null;
        if (string.IsNullOrWhiteSpace(scope))
            return false;
        var marker = scope.LastIndexOf('/');
        // Returns false when there is no slash or it is the first character (marker <= 0), or when
        // the slash is the last character, leaving nothing to read.
        if (marker <= 0 || marker >= scope.Length - 1)
            return false;
        // "builtin.llm/ openai " yields "openai"; a whitespace-only tail is trimmed to empty and
        // rejected below.
        providerId = scope[(marker + 1)..].Trim();
        return providerId.Length > 0;
    }

    public static bool IsLegacyLlmScope(string scope) =>
        !string.IsNullOrWhiteSpace(scope)
        && scope.StartsWith(LegacyLlmPrefix, StringComparison.OrdinalIgnoreCase);

    public static bool IsLegacyStorageScope(string scope) =>
        !string.IsNullOrWhiteSpace(scope)
        && scope.StartsWith(LegacyStoragePrefix, StringComparison.OrdinalIgnoreCase);

    public static bool AreEquivalent(string left, string right)
    {
        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
            return true;
        // A scope without any slash, such as a bare legacy scope, has no readable id, so it only
        // matches through the exact comparison above.
        if (
            !TryReadProviderId(left, out var leftId)
            || !TryReadProviderId(right, out var rightId)
        )
            return false;
        if (!string.Equals(leftId, rightId, StringComparison.OrdinalIgnoreCase))
            return false;

        // Ids must match case-insensitively and both scopes must sit in the same family, so an LLM
        // scope and a storage scope naming the same provider are not equivalent.
        return (IsCanonicalOrLegacyLlm(left) && IsCanonicalOrLegacyLlm(right))
            || (IsCanonicalOrLegacyStorage(left) && IsCanonicalOrLegacyStorage(right));
    }

    public static string ReadStoredScope(string tokenPayload)
    {
        if (string.IsNullOrWhiteSpace(tokenPayload))
            return null;
        try
        {
            using var document = JsonDocument.Parse(tokenPayload);
            // Returns null unless the root is a JSON object whose "secretScope" property is a
            // string; numbers, nulls and arrays are ignored.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(
                    "secretScope",
                    out var scopeElement
                )
                && scopeElement.ValueKind == JsonValueKind.String
                    ? scopeElement.GetString()
                    : null;
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like a missing scope rather than propagating.
            return null;
        }
    }

    private static bool IsCanonicalOrLegacyLlm(string scope) =>
        (
            !string.IsNullOrWhiteSpace(scope)
            && scope.StartsWith(BuiltinLlmPrefix, StringComparison.OrdinalIgnoreCase)
        )
        || IsLegacyLlmScope(scope);

    private static bool IsCanonicalOrLegacyStorage(string scope) =>
        (
            !string.IsNullOrWhiteSpace(scope)
            && scope.StartsWith(BuiltinStoragePrefix, StringComparison.OrdinalIgnoreCase)
        )
        || IsLegacyStorageScope(scope);
}
