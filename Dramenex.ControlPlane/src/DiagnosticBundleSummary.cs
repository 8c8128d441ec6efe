/*
 * Immutable records summarizing a diagnostic bundle: log file entries with size and preview text,
 * recent errors, config and environment key-value pairs.
 */
namespace Dramenex.ControlPlane;

public sealed record DiagnosticBundleSummary(
    IReadOnlyList<DiagnosticLogFile> LogFiles,
    IReadOnlyList<string> RecentErrors,
    IReadOnlyDictionary<string, string> ConfigSummary,
    IReadOnlyDictionary<string, string> EnvironmentSummary,
    DateTimeOffset GeneratedAt);

public sealed record DiagnosticLogFile(
    string Path,
    long SizeBytes,
    DateTimeOffset? LastModified,
    string Preview);
