/*
 * Holds the state of a theme session and the theme tokens it uses. A session keeps a live theme id
 * with its tokens, plus an optional preview id and token set. ThemeTokenSet groups named colors,
 * font sizes, families, spacing, radii, elevation and motion durations. ThemeEvaluation is an
 * immutable result record.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public sealed class ThemeSession
{
    public string LiveThemeId { get; set; } = "windows";
    /// <summary>
    /// A new session gets the built-in token set for "windows", the same id LiveThemeId starts
    /// with.
    /// </summary>
    public ThemeTokenSet LiveTokens { get; set; } = ExtensionThemeValidation.BuiltIn("windows");
    public ThemeTokenSet? PreviewTokens { get; set; }
    public string? PreviewThemeId { get; set; }
}

public sealed class ThemeTokenSet
{
    /// <summary>
    /// Ordinal keys are case-sensitive, so "Accent" and "accent" are separate tokens.
    /// </summary>
    public Dictionary<string, string> Color { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> FontSize { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> FontFamily { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> Space { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> Radius { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> Elevation { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> MotionDuration { get; set; } = new(StringComparer.Ordinal);
    public bool MotionReduced { get; set; }
    /// <summary>
    /// Each map is copied into a new dictionary with the same comparer. The values are strings and
    /// ints, so editing the clone never changes the source's maps.
    /// </summary>
    public ThemeTokenSet Clone() => new()
    {
        Color = new(Color, StringComparer.Ordinal),
        FontSize = new(FontSize, StringComparer.Ordinal),
        FontFamily = new(FontFamily, StringComparer.Ordinal),
        Space = new(Space, StringComparer.Ordinal),
        Radius = new(Radius, StringComparer.Ordinal),
        Elevation = new(Elevation, StringComparer.Ordinal),
        MotionDuration = new(MotionDuration, StringComparer.Ordinal),
        MotionReduced = MotionReduced
    };
}
/// <summary>
/// Every member except Ok is optional, so a result needs only Ok.
/// </summary>
public sealed record ThemeEvaluation(bool Ok, string? Code = null, string? Pointer = null, string? AppliedThemeId = null, bool SettingsAccessible = false, bool Isolated = false, bool LiveMutated = false, bool Recovered = false, string? Reason = null, string? PreviewThemeId = null);
