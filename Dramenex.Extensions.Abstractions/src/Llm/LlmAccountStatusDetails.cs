/*
 * Immutable records that describe an LLM account's status as JSON data: usage limits, money
 * figures, capability flags and errors. Each property gets an explicit camelCase JSON name through
 * JsonPropertyName, so renaming a C# property does not change the wire format. Only a few values
 * are required, and every other value defaults to null. The records hold no logic and store values
 * exactly as given, so nothing here computes or cross-checks related numbers such as used, limit
 * and remaining.
 */
namespace Dramenex.Extensions.Abstractions.Llm
{
    /// <summary>
    /// One usage limit, which only needs Id and Label. Counts are decimal and percentages are
    /// double, and each is nullable, so a limit can report just the figures it has. IsUnlimited is
    /// a nullable bool, which means a missing value (null) stays distinct from an explicit false.
    /// </summary>
    public sealed record LlmAccountStatusLimit(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("label")] string Label,
        [property: System.Text.Json.Serialization.JsonPropertyName("unit")] string? Unit = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("used")] decimal? Used = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("limit")] decimal? Limit = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("remaining")] decimal? Remaining = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("usedPercent")] double? UsedPercent = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("remainingPercent")] double? RemainingPercent = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("resetsAt")] System.DateTimeOffset? ResetsAt = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("windowSeconds")] long? WindowSeconds = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("modelIds")] System.Collections.Generic.IReadOnlyList<string>? ModelIds = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("poolId")] string? PoolId = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("isUnlimited")] bool? IsUnlimited = null
    );

    /// <summary>
    /// A money figure where Id, Label and Kind are required. Kind and Currency are plain strings
    /// with no fixed set of values in this code, and Amount, Limit and Used stay null unless
    /// supplied.
    /// </summary>
    public sealed record LlmAccountStatusMoney(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("label")] string Label,
        [property: System.Text.Json.Serialization.JsonPropertyName("kind")] string Kind,
        [property: System.Text.Json.Serialization.JsonPropertyName("amount")] decimal? Amount = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("currency")] string? Currency = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("limit")] decimal? Limit = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("used")] decimal? Used = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("resetsAt")] System.DateTimeOffset? ResetsAt = null
    );

    /// <summary>
    /// Metrics must always be supplied. RequiresAdditionalCredentials falls back to false when the
    /// constructor call omits it.
    /// </summary>
    public sealed record LlmAccountStatusCapabilities(
        [property: System.Text.Json.Serialization.JsonPropertyName("metrics")] System.Collections.Generic.IReadOnlyList<string> Metrics,
        [property: System.Text.Json.Serialization.JsonPropertyName("requiresAdditionalCredentials")] bool RequiresAdditionalCredentials = false
    );

    /// <summary>
    /// An error with both Code and Message required and neither one defaulted.
    /// </summary>
    public sealed record LlmAccountStatusError(
        [property: System.Text.Json.Serialization.JsonPropertyName("code")] string Code,
        [property: System.Text.Json.Serialization.JsonPropertyName("message")] string Message
    );
}
