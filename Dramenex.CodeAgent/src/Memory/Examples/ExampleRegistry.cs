/*
 * Holds a fixed, slug-keyed set of example seeds and serves them either sorted by title or one at
 * a time by slug; ExampleSeed is the record each entry carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dramenex.CodeAgent.Memory.Examples;

/// <summary>
/// Owns the canned examples. Each entry is keyed by slug (case-insensitive).
/// </summary>
public static class ExampleRegistry
{
    private static readonly Dictionary<string, ExampleSeed> _byId =
        new(StringComparer.OrdinalIgnoreCase) { ["ticket-to-pr"] = TicketToPrExample.Seed };

    /// <summary>
    /// Built once from _byId, which is declared above so its initializer has already run; titles
    /// sort ignoring case.
    /// </summary>
    public static IReadOnlyList<ExampleSeed> All { get; } =
        _byId.Values.OrderBy(seed => seed.Title, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Lookup ignores case, so "Ticket-To-PR" finds the same seed; an unknown slug yields null.
    /// </summary>
    public static ExampleSeed? TryGet(string slug)
        => _byId.TryGetValue(slug, out var seed) ? seed : null;
}

public sealed record ExampleSeed(
    string Slug,
    string Title,
    string Description,
    IReadOnlyDictionary<string, string> Agents,
    IReadOnlyDictionary<string, string> Workflows,
    IReadOnlyDictionary<string, string> EnvDefaults);
