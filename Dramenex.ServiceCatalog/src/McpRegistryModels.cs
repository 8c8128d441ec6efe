/*
 * Immutable records holding a registry entry mapped into a contribution, the mapping outcome, and
 * one argument variable's settings; they carry data only.
 */
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// The last five parameters default to null, so callers may pass just the first nine.
/// </summary>
public sealed record McpRegistryMappedContribution(string ContributionId, string Title, string Description, string Transport, string? Command, IReadOnlyList<string> Args, IReadOnlyDictionary<string, string> Env, string? Url, IReadOnlyDictionary<string, string> Headers, IReadOnlyList<McpServerSetting>? Environment = null, IReadOnlyList<McpServerSetting>? HeaderSettings = null, IReadOnlyList<McpServerArgumentSetting>? ArgumentSettings = null, IReadOnlyList<string>? RuntimeArgumentPrefix = null, string? PackageSpec = null);
/// <summary>
/// Nothing here ties Succeeded to Contribution or Error, so callers must check Succeeded
/// themselves.
/// </summary>
public sealed record McpRegistryMapResult(bool Succeeded, McpRegistryMappedContribution? Contribution, string Error);
/// <summary>
/// Each Has flag, not null, marks whether its string was supplied.
/// </summary>
public sealed record McpServerArgumentVariableSetting(string Name, string Description, bool Required, string Format, string Value, bool HasValue, bool Secret, string DefaultValue, bool HasDefaultValue, string Placeholder, bool HasPlaceholder, IReadOnlyList<string> Choices, string PolicyCode);
