/*
 * Turns durable memory text and retrieved RAG hits into InContextMemoryItem records for a turn
 * snapshot. Each item's text goes through MemorySecretFilter.Scrub, is trimmed and then cut to
 * UiTextMaxChars for display, while CharCount keeps the scrubbed length. Ids come from StableId,
 * so the same display text in the same source always gets the same id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Memory;

/// <summary>One block of text that may appear in the live model prompt (durable or RAG).</summary>
public sealed record InContextMemoryItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("charCount")] int CharCount,
    [property: JsonPropertyName("similarity")] double? Similarity,
    [property: JsonPropertyName("ephemeral")] bool Ephemeral);

/// <summary>
/// Memory packets injected for one agent turn (durable session memory + optional pre-turn RAG).
/// UI reads this snapshot instead of issuing a duplicate vector search.
/// </summary>
public sealed record TurnMemoryContextSnapshot(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("turnId")] string TurnId,
    [property: JsonPropertyName("createdAtMs")] long CreatedAtMs,
    [property: JsonPropertyName("skipReason")] string SkipReason,
    [property: JsonPropertyName("durable")] IReadOnlyList<InContextMemoryItem> Durable,
    [property: JsonPropertyName("recalled")] IReadOnlyList<InContextMemoryItem> Recalled);

public static class TurnMemoryContextBuilder
{
    /// <summary>
    /// Display cap per item. Longer text is cut by Truncate and then gets a marker appended, so
    /// Text can exceed this by the marker's length.
    /// </summary>
    public const int UiTextMaxChars = 2_000;

    /// <summary>
    /// Builds a non-ephemeral item with no similarity. CharCount is the scrubbed length before
    /// trimming and truncation, so a 5,000-char note shows 2,000 chars plus the marker but reports
    /// 5,000.
    /// </summary>
    public static InContextMemoryItem DurableItem(string kind, string source, string title, string text)
    {
        var raw = text ?? string.Empty;
        var scrubbed = MemorySecretFilter.Scrub(raw);
        var display = Truncate(scrubbed.Trim(), UiTextMaxChars);
        return new InContextMemoryItem(
            Id: StableId(source, display),
            Kind: kind,
            Source: source,
            Title: title,
            Text: display,
            CharCount: scrubbed.Length,
            Similarity: null,
            Ephemeral: false);
    }

    /// <summary>
    /// Builds an ephemeral rag_hit item whose Source is the entity type, or shared_memory when that
    /// is blank. The title adds the similarity only when it is positive, using two decimals and
    /// invariant culture: 0.8734 gives "kind · 0.87", while zero shows just the kind.
    /// </summary>
    public static InContextMemoryItem RagHit(string text, double similarity, string entityType, int index)
    {
        var raw = text ?? string.Empty;
        var scrubbed = MemorySecretFilter.Scrub(raw).Trim();
        var display = Truncate(scrubbed, UiTextMaxChars);
        var kind = string.IsNullOrWhiteSpace(entityType) ? "shared_memory" : entityType.Trim();
        var title = similarity > 0
            ? $"{kind} · {similarity.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}"
            : kind;
        return new InContextMemoryItem(
            Id: StableId(kind, display.Length > 0 ? display : $"hit-{index}"),
            Kind: "rag_hit",
            Source: kind,
            Title: title,
            Text: display,
            CharCount: scrubbed.Length,
            Similarity: similarity,
            Ephemeral: true);
    }

    /// <summary>
    /// Maps hits in order. Null or empty input gives an empty array, and whitespace-only texts are
    /// skipped while later hits keep their original index.
    /// </summary>
    public static IReadOnlyList<InContextMemoryItem> FromRagHits(
        IReadOnlyList<(string Text, double Similarity, string EntityType)>? hits)
    {
        if (hits is null || hits.Count == 0)
            return Array.Empty<InContextMemoryItem>();
        var list = new List<InContextMemoryItem>(hits.Count);
        for (var i = 0; i < hits.Count; i++)
        {
            var (text, similarity, entityType) = hits[i];
            if (string.IsNullOrWhiteSpace(text))
                continue;
            list.Add(RagHit(text, similarity, entityType, i));
        }

        return list;
    }

    /// <summary>
    /// SHA-256 over UTF-8 of source, a newline and text, keeping the first 8 bytes as 16 lowercase
    /// hex chars. The newline keeps ("ab","c") and ("a","bc") apart.
    /// </summary>
    public static string StableId(string source, string text)
    {
        var payload = $"{source ?? string.Empty}\n{text ?? string.Empty}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes.AsSpan(0, 8)).ToLowerInvariant();
    }

    /// <summary>
    /// Text must not be null; longer text keeps its first maxChars characters plus the marker.
    /// </summary>
    public static string Truncate(string text, int maxChars)
    {
        if (text.Length <= maxChars)
            return text;
        return text[..maxChars] + "\n...[truncated]";
    }
}
