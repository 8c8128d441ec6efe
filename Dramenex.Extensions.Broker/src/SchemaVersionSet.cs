/*
 * Puts schema version lists into one canonical form: positive, distinct and ascending. When
 * nothing valid remains, it falls back to the single version 1. Parsing, serialization,
 * membership, minimum and subset checks all go through that normalization.
 */
using System.Text.Json;

namespace Dramenex.Extensions.Broker;

/// <summary>Canonical compatibility schema-version parsing, serialization, and negotiation.</summary>
public static class SchemaVersionSet
{
    public static IReadOnlyList<int> Normalize(IEnumerable<int> versions)
    {
        int[] normalized = (versions ?? [])
            .Where(version => version > 0)
            .Distinct()
            .OrderBy(version => version)
            .ToArray();
        // The result is never empty, which makes Min's index [0] valid. For example, [3,0,2,3]
        // becomes [2,3] and [-1] becomes [1].
        return normalized.Length == 0 ? [1] : normalized;
    }

    public static IReadOnlyList<int> Normalize(IEnumerable<long> versions) => Normalize(
        (versions ?? []).Select(version => version > int.MaxValue ? 0 : (int)version));

    public static string Serialize(IEnumerable<int> versions) =>
        "[" + string.Join(",", Normalize(versions)) + "]";

    public static IReadOnlyList<int> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [1];
        try
        {
            // A JSON literal null deserializes to null and becomes [1], the same as blank or
            // invalid input.
            return Normalize(JsonSerializer.Deserialize<int[]>(json) ?? []);
        }
        catch (JsonException)
        {
            return [1];
        }
    }

    public static bool Contains(string? json, int version) => Parse(json).Contains(version);

    public static int Min(IEnumerable<int> versions) => Normalize(versions)[0];

    public static bool IsSubset(IEnumerable<int> requested, IEnumerable<int> allowed)
    {
        var candidates = Normalize(requested);
        var available = new HashSet<int>(Normalize(allowed));
        // An empty requested list normalizes to [1], so it counts as a subset only when 1 is
        // allowed.
        return candidates.All(available.Contains);
    }
}
