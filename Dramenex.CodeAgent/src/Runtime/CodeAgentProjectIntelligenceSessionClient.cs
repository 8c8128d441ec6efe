/*
 * Carry the outcome of a session post or read as immutable value records, whose static factories
 * fix which flags and fields are set together so callers test Confirmed and Disabled instead of
 * checking nulls.
 */
using System.Text.Json;

namespace Dramenex.CodeAgent.Runtime;

internal readonly record struct ProjectIntelligenceSessionPostResult(
    bool Confirmed,
    bool Disabled,
    string? Code,
    long? Revision,
    string? Error,
    JsonElement? CurrentSteps = null,
    long? CurrentWorkRevision = null)
{
    public static ProjectIntelligenceSessionPostResult Saved(string code, long? revision, JsonElement? currentSteps = null, long? currentWorkRevision = null)
        => new(true, false, code, revision, null, currentSteps, currentWorkRevision);

    /// <summary>
    /// A disabled result is neither confirmed nor failed: Error stays null, so a caller can skip
    /// instead of reporting a failure.
    /// </summary>
    public static ProjectIntelligenceSessionPostResult DisabledResult(string code)
        => new(false, true, code, null, null);

    public static ProjectIntelligenceSessionPostResult Failed(string error, string? code = null)
        => new(false, false, code, null, error);
}

internal readonly record struct ProjectIntelligenceSessionReadResult(
    JsonDocument? Document,
    string? Error,
    string? Code)
{
    /// <summary>
    /// A read counts as confirmed only when there is a document and no error; Failed always leaves
    /// Document null.
    /// </summary>
    public bool Confirmed => Document is not null && Error is null;
    public static ProjectIntelligenceSessionReadResult Saved(JsonDocument document)
        => new(document, null, null);
    public static ProjectIntelligenceSessionReadResult Failed(string error, string? code = null)
        => new(null, error, code);
}
