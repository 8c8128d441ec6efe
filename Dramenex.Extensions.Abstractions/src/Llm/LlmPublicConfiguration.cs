namespace Dramenex.Extensions.Abstractions.Llm;

/// <summary>
/// Public configuration for LLM providers. Provider API keys are never written here;
/// only secret references are.
/// </summary>
public static class LlmPublicConfiguration
{
    /// <summary>Public configuration prefix carrying only the secret reference, never the raw key.</summary>
    public const string SecretRefPrefix = "secret-ref:";

    /// <summary>
    /// Builds the safe public configuration document for an LLM provider: a flat JSON
    /// object mapping every required key to its opaque <c>secret-ref:</c> identifier, so reading
    /// configuration can never reveal a raw key.
    /// </summary>
    /// <example>
    /// <c>ForRequiredKeys(new[] { "OPENAI_API_KEY" })</c> ⇒
    /// <c>{"OPENAI_API_KEY":"secret-ref:OPENAI_API_KEY"}</c>
    /// </example>
    public static string ForRequiredKeys(IReadOnlyList<string> requiredKeys)
    {
        using var buf = new MemoryStream();
        using (var json = new System.Text.Json.Utf8JsonWriter(buf))
        {
            json.WriteStartObject();
            // An empty list yields "{}".
            foreach (var id in requiredKeys)
            {
                json.WriteString(id, SecretRefPrefix + id);
            }
            json.WriteEndObject();
        }
        // The inner using disposes the writer, flushing it, before ToArray reads the buffer;
        // reading earlier could return an incomplete document.
        return System.Text.Encoding.UTF8.GetString(buf.ToArray());
    }

    /// <summary>
    /// Whether <paramref name="value"/> looks like a raw secret rather than a public reference
    /// or the safe no-material host marker (i.e. it must never be exposed).
    /// </summary>
    public static bool LooksLikeRawSecret(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        // Markers are checked first, so "secret-ref:sk-abc" counts as a reference, not a raw key.
        if (value.StartsWith(SecretRefPrefix, StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("host:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Only these patterns count as raw; "sk-" must match case exactly, while a PEM header may
        // appear anywhere.
        return value.StartsWith("sk-", StringComparison.Ordinal)
            || value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            || value.Contains("-----BEGIN", StringComparison.Ordinal);
    }
}
