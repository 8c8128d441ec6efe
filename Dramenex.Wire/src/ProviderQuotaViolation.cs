/*
 * Quota violation details with every field optional; WireJson omits null fields when writing.
 */
namespace Dramenex.Wire;

public sealed record ProviderQuotaViolation(
    string? Subject = null,
    string? Description = null,
    string? Metric = null,
    string? Id = null,
    string? Value = null,
    IReadOnlyDictionary<string, string>? Dimensions = null);
