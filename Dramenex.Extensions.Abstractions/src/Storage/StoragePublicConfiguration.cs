/*
 * Checks a storage configuration JSON object against a list of required keys and reports each
 * problem as a code string rather than throwing. Validate parses the text and treats null or
 * whitespace as an empty object. It then checks each required key in turn, accepting either an
 * object with a non-blank string secretRef or a string that starts with secret-ref: or host:. Text
 * for required keys is delegated to the LLM configuration helper.
 */
using System;
using System.Collections.Generic;
using Dramenex.Extensions.Abstractions.Llm;
using System.Text.Json;

namespace Dramenex.Extensions.Abstractions.Storage;

/// <summary>
/// Build-time public configuration helpers. No runtime tokens, bucket names, or user object keys are generated.
/// </summary>
public static class StoragePublicConfiguration {
    public static readonly IReadOnlyList<string> OAuthRequiredKeys = new[] { "oauth" };

    public static string ForRequiredKeys(IReadOnlyList<string> requiredKeys) =>
        LlmPublicConfiguration.ForRequiredKeys(requiredKeys);

    public static ConfigurationReport Validate(
        string configJson,
        IReadOnlyList<string> requiredKeys) {
        JsonDocument document;
        try {
            // Blank input becomes {}, so each required key is then reported as missing rather than
            // as invalid JSON.
            document = JsonDocument.Parse(string.IsNullOrWhiteSpace(configJson) ? "{}" : configJson);
        } catch (JsonException) {
            return new ConfigurationReport(false, new[] { "config_json_invalid" });
        }

        using (document) {
            // Valid JSON with a non-object root, such as [] or 42, gets the same code as
            // unparsable text.
            if (document.RootElement.ValueKind != JsonValueKind.Object) {
                return new ConfigurationReport(false, new[] { "config_json_invalid" });
            }

            List<string> missing = new();
            foreach (string key in requiredKeys) {
                if (!document.RootElement.TryGetProperty(key, out JsonElement value)) {
                    missing.Add("missing_" + key);
                    continue;
                }

                if (value.ValueKind == JsonValueKind.Object &&
                    value.TryGetProperty("secretRef", out JsonElement secretRef) &&
                    secretRef.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(secretRef.GetString())) {
                    continue;
                }

                if (value.ValueKind == JsonValueKind.String) {
                    string? raw = value.GetString();
                    if (!IsSecretRef(raw)) {
                        // A string without an allowed prefix is split in two ways: a value that
                        // LooksLikeRawSecret flags is rejected as a raw secret, and any other
                        // value is reported as a missing reference.
                        if (LlmPublicConfiguration.LooksLikeRawSecret(raw)) {
                            missing.Add("raw_secret_not_allowed_" + key);
                        } else {
                            missing.Add("missing_secret_ref_" + key);
                        }
                    }
                } else {
                    // Numbers, arrays, booleans, null and objects without a usable secretRef all
                    // end up here; for example, {"oauth":42} yields invalid_oauth.
                    missing.Add("invalid_" + key);
                }
            }

            // The report is valid only when no code was collected, and the codes keep the order of
            // requiredKeys.
            return new ConfigurationReport(missing.Count == 0, missing);
        }
    }

    /// <summary>
    /// Both prefixes are matched case-insensitively, so "HOST:x" passes.
    /// </summary>
    private static bool IsSecretRef(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        (value!.StartsWith("secret-ref:", StringComparison.OrdinalIgnoreCase) ||
         value.StartsWith("host:", StringComparison.OrdinalIgnoreCase));
}
