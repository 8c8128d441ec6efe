/*
 * Validates the JSON a Wasm LLM component returns for account status and turns it into typed
 * capability and snapshot records. Both parse methods first run EnsureSafeObject on the raw text,
 * then deserialize, then check the fields. Every failure surfaces as an InvalidOperationException
 * carrying a fixed code, so a JsonException never reaches the caller. For a snapshot, the identity
 * is finally overwritten with the caller's provider and context values.
 */
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Llm;

namespace Dramenex.ExtensionHost;

internal static class WasmLlmAccountStatusProtocol
{
    /// <summary>
    /// Caps on component output: total UTF-8 bytes of the JSON, the number of capability metrics,
    /// and the length of the limit and money lists.
    /// </summary>
    private const int MaxOutputBytes = 256 * 1024;
    private const int MaxMetrics = 128;
    private const int MaxListItems = 512;

    internal static LlmAccountStatusCapabilities ParseCapabilities(string json)
    {
        EnsureSafeObject(json);
        LlmAccountStatusCapabilities value;
        try
        {
            // A JSON literal null deserializes to null and fails with the same code as malformed
            // JSON.
            value = JsonSerializer.Deserialize<LlmAccountStatusCapabilities>(json)
                ?? throw new InvalidOperationException("invalid_account_status_capabilities");
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("invalid_account_status_capabilities");
        }
        // A missing metrics list fails. So do more than 128 entries, or any entry that is blank or
        // longer than 128 characters.
        if (value.Metrics is null
            || value.Metrics.Count > MaxMetrics
            || value.Metrics.Any(static metric => string.IsNullOrWhiteSpace(metric) || metric.Length > MaxMetrics))
        {
            throw new InvalidOperationException("invalid_account_status_capabilities");
        }
        return value;
    }

    internal static LlmAccountStatusSnapshot ParseSnapshot(
        string json,
        string providerId,
        LlmAccountStatusContext context)
    {
        EnsureSafeObject(json);
        LlmAccountStatusSnapshot value;
        try
        {
            value = JsonSerializer.Deserialize<LlmAccountStatusSnapshot>(json)
                ?? throw new InvalidOperationException("invalid_account_status_snapshot");
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("invalid_account_status_snapshot");
        }
        var identity = value.Identity;
        // The status must be nonblank and one of the known values, and FetchedAt must be set. The
        // source kind must be one of four values with a named provider, and the provider id must
        // equal providerId exactly. An account or machine id may be absent but must match the
        // context when present. Each limit must be non-null, and any given percent must be finite
        // and within 0 to 100, so 100.5 or NaN fails while a missing percent passes. A null Limits
        // list also passes, because null compared against true is not equal.
        var valid = identity is not null
            && value.Source is not null
            && !string.IsNullOrWhiteSpace(value.Status)
            && value.FetchedAt != default
            && value.Source.Kind is "none" or "official" or "private" or "proxy"
            && !string.IsNullOrWhiteSpace(value.Source.Provider)
            && IsKnownStatus(value.Status)
            && string.Equals(identity!.ProviderId, providerId, StringComparison.Ordinal)
            && (identity.IntegrationAccountId is null
                || string.Equals(identity.IntegrationAccountId, context.IntegrationAccountId, StringComparison.Ordinal))
            && (identity.MachineId is null
                || string.Equals(identity.MachineId, context.MachineId, StringComparison.Ordinal))
            && (value.Limits is null || value.Limits.Count <= MaxListItems)
            && (value.Money is null || value.Money.Count <= MaxListItems)
            && (value.Limits?.Any(static limit =>
                limit is null
                || ((limit.UsedPercent is { } used && (double.IsNaN(used) || double.IsInfinity(used) || used < 0 || used > 100))
                    || (limit.RemainingPercent is { } remaining
                        && (double.IsNaN(remaining) || double.IsInfinity(remaining) || remaining < 0 || remaining > 100))))
                != true);
        if (!valid)
        {
            throw new InvalidOperationException("invalid_account_status_snapshot");
        }
        // The identity is rebuilt from the caller's values, so an account or machine id the
        // component left null is filled in from the context.
        return value with
        {
            Identity = identity! with
            {
                ProviderId = providerId,
                IntegrationAccountId = context.IntegrationAccountId,
                MachineId = context.MachineId,
            },
        };
    }

    private static bool IsKnownStatus(string status) =>
        status is "ok" or "unsupported" or "unavailable" or "not-authorized"
            or "additional-auth-required" or "reauthentication-required" or "error";

    /// <summary>
    /// The byte count and the secret scan look at the raw text. A throwaway parse then confirms
    /// that the root is a JSON object, so an array or bare value fails here with the output code
    /// rather than during typed deserialization.
    /// </summary>
    private static void EnsureSafeObject(string json)
    {
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxOutputBytes
            || WasmLlmProvider.LooksLikeSecret(json))
        {
            throw new InvalidOperationException("invalid_account_status_output");
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException("invalid_account_status_output");
            }
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("invalid_account_status_output");
        }
    }
}
