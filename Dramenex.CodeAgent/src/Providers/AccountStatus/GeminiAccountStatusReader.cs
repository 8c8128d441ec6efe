/*
 * Reports LLM account status for a Gemini provider. The interface methods report an empty
 * capability set and an "unsupported" snapshot; the only real parsing is in a public static
 * method. That method turns an Antigravity quota JSON payload and an optional subscription payload
 * into a snapshot. It checks the top-level shape, walks groups and buckets into limits with unique
 * keys, and then reads the plan and project id from the subscription. Structural faults produce an
 * "error" snapshot rather than an exception. Shared helpers trim strings and treat whitespace-only
 * values as absent, so every later check sees blanks as null.
 */
using System.Globalization;
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Llm;

namespace Dramenex.CodeAgent.Providers.AccountStatus;

public sealed class GeminiAccountStatusReader : IDramenexLlmAccountStatusProvider
{
    private const string GeminiApiSource = "Google Gemini API";
    private const string AntigravitySource = "Google Antigravity";
    /// <summary>
    /// Used as the interface version in every Antigravity snapshot, on both the ok path and the
    /// error path.
    /// </summary>
    private const string AntigravityInterfaceVersion =
        "cloud-code-assist/v1internal:loadCodeAssist+retrieveUserQuotaSummary";

    private readonly LlmSecretLease _lease;
    private readonly string _providerId;

    public GeminiAccountStatusReader(
        LlmSecretLease lease,
        HttpClient http,
        string providerId)
    {
        _lease = lease ?? throw new ArgumentNullException(nameof(lease));
        ArgumentNullException.ThrowIfNull(http);
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        _providerId = providerId;
    }

    public Task<LlmAccountStatusCapabilities> DescribeAccountStatusAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Unless cancellation is requested, this returns an empty capability list with the flag
        // set to false.
        return Task.FromResult(new LlmAccountStatusCapabilities([], false));
    }

    public Task<LlmAccountStatusSnapshot> ReadAccountStatusAsync(
        LlmAccountStatusContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        // The source kind is "none" and the timestamp is taken at call time, so two calls give
        // snapshots with different FetchedAt values.
        return Task.FromResult(LlmAccountStatusSnapshot.Unsupported(
            context,
            _providerId,
            new LlmAccountStatusSource("none", GeminiApiSource, "account-status/1.0.0"),
            DateTimeOffset.UtcNow,
            "Google Gemini API credentials do not expose an authoritative live wallet balance, AI Studio subscription, or account quota. This integration does not provide Google Cloud project monitoring metrics."));
    }

    /// <summary>
    /// The caller supplies fetchedAt, so the same input always parses to the same snapshot;
    /// sourceKind defaults to "proxy" and cannot be blank.
    /// </summary>
    public static LlmAccountStatusSnapshot ParseAntigravityQuota(
        JsonElement quota,
        JsonElement? subscription,
        LlmAccountStatusContext context,
        string providerId,
        DateTimeOffset fetchedAt,
        string sourceKind = "proxy")
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceKind);

        // The error snapshot is returned if the quota is not an object, has no "groups" property,
        // or "groups" is not an array.
        if (quota.ValueKind != JsonValueKind.Object ||
            !quota.TryGetProperty("groups", out JsonElement groups) ||
            groups.ValueKind != JsonValueKind.Array)
        {
            return ErrorSnapshot(context, providerId, fetchedAt, sourceKind,
                "invalid_response",
                "The Antigravity quota response did not contain a groups array.");
        }

        // Parsing is all-or-nothing: one malformed group or bucket discards every limit already
        // collected.
        if (!TryParseLimits(groups, out IReadOnlyList<LlmAccountStatusLimit> parsedLimits))
        {
            return ErrorSnapshot(context, providerId, fetchedAt, sourceKind,
                "invalid_response",
                "The Antigravity quota response contained a malformed group or bucket.");
        }

        (LlmAccountStatusPlan? plan, string? projectId) =
            ParseSubscription(subscription);
        // An empty groups array, or groups whose bucket arrays are all empty, still yields status
        // "ok", with this warning placed in Detail.
        string? warning = parsedLimits.Count == 0
            ? "The Antigravity response contained no identifiable quota buckets."
            : null;

        return new LlmAccountStatusSnapshot(
            Status: "ok",
            Identity: new LlmAccountStatusIdentity(providerId, context.IntegrationAccountId, ProjectId: projectId, MachineId: context.MachineId),
            FetchedAt: fetchedAt,
            Source: new LlmAccountStatusSource(sourceKind, AntigravitySource, AntigravityInterfaceVersion),
            Plan: plan,
            Limits: parsedLimits,
            Detail: warning,
            Error: null);
    }

    /// <summary>
    /// Error snapshots carry no ProjectId because the subscription is never parsed on these paths,
    /// and Limits is null rather than empty; the message appears in both Detail and Error.
    /// </summary>
    private static LlmAccountStatusSnapshot ErrorSnapshot(
        LlmAccountStatusContext context,
        string providerId,
        DateTimeOffset fetchedAt,
        string sourceKind,
        string errorCode,
        string message) => new(
        Status: "error",
        Identity: new LlmAccountStatusIdentity(providerId, context.IntegrationAccountId, MachineId: context.MachineId),
        FetchedAt: fetchedAt,
        Source: new LlmAccountStatusSource(sourceKind, AntigravitySource, AntigravityInterfaceVersion),
        Plan: null,
        Limits: null,
        Detail: message,
        Error: new LlmAccountStatusError(errorCode, message));

    private static bool TryParseLimits(
        JsonElement groups,
        out IReadOnlyList<LlmAccountStatusLimit> parsedLimits)
    {
        List<LlmAccountStatusLimit> limits = [];
        // Keys are compared ordinally, so "Flash" and "flash" count as distinct buckets.
        HashSet<string> observedKeys = new(StringComparer.Ordinal);
        foreach (JsonElement group in groups.EnumerateArray())
        {
            if (group.ValueKind != JsonValueKind.Object ||
                !group.TryGetProperty("buckets", out JsonElement buckets) ||
                buckets.ValueKind != JsonValueKind.Array)
            {
                parsedLimits = [];
                return false;
            }

            string? groupName = ReadString(group, "displayName");
            foreach (JsonElement bucket in buckets.EnumerateArray())
            {
                if (bucket.ValueKind != JsonValueKind.Object)
                {
                    parsedLimits = [];
                    return false;
                }

                string? bucketId = ReadString(bucket, "bucketId");
                string? displayName = ReadString(bucket, "displayName");
                string? window = ReadString(bucket, "window");
                // When bucketId is blank, a key is built from the display name or, failing that,
                // the window, prefixed by the group name if there is one. Example: no bucketId,
                // displayName "Daily", group "Pro" gives "Pro/Daily".
                if (string.IsNullOrWhiteSpace(bucketId))
                {
                    string? title = !string.IsNullOrWhiteSpace(displayName)
                        ? displayName
                        : window;
                    bucketId = string.IsNullOrWhiteSpace(title)
                        ? null
                        : string.IsNullOrWhiteSpace(groupName)
                            ? title
                            : $"{groupName}/{title}";
                }

                // A bucket with no id, display name or window cannot be keyed, so the whole parse
                // fails.
                if (string.IsNullOrWhiteSpace(bucketId))
                {
                    parsedLimits = [];
                    return false;
                }

                // Duplicate keys are qualified with the group and then numbered. Example: "flash"
                // in group A is kept as "flash"; "flash" in group B becomes "flash@B"; a second
                // "flash" in B becomes "flash@B#2". Generated keys go into the same set, so a
                // later explicit id matching one of them is also renamed.
                if (!observedKeys.Add(bucketId))
                {
                    string baseKey = string.IsNullOrWhiteSpace(groupName)
                        ? bucketId
                        : $"{bucketId}@{groupName}";
                    string candidate = baseKey;
                    var suffix = 2;
                    while (!observedKeys.Add(candidate))
                    {
                        candidate = $"{baseKey}#{suffix++}";
                    }

                    bucketId = candidate;
                }

                // The display name falls back to the window and then to the final, possibly
                // suffixed, key.
                string name = !string.IsNullOrWhiteSpace(displayName)
                    ? displayName
                    : !string.IsNullOrWhiteSpace(window)
                        ? window
                        : bucketId;

                // A remaining fraction of 0.25 gives percentUsed 75 and percentRemaining 25. When
                // the fraction is missing or invalid, both are null but the bucket is still kept.
                double? remainingFraction = TryReadFraction(bucket, out double parsedFraction)
                    ? parsedFraction
                    : null;
                double? percentUsed = remainingFraction is { } remainingValue
                    ? (1.0 - remainingValue) * 100.0
                    : null;
                double? percentRemaining = remainingFraction is { } percentRemainingValue
                    ? percentRemainingValue * 100.0
                    : null;

                // The quota payload carries no absolute amounts, so those positional slots stay
                // null; the reset time, window length and group name are attached.
                limits.Add(new LlmAccountStatusLimit(
                    bucketId,
                    name,
                    null,
                    null,
                    null,
                    null,
                    percentUsed,
                    percentRemaining,
                    ReadTimestamp(bucket, "resetTime"),
                    WindowSeconds(window),
                    null,
                    groupName,
                    null));
            }
        }

        parsedLimits = limits;
        return true;
    }

    private static bool TryReadFraction(JsonElement bucket, out double fraction)
    {
        // This stays zero whenever the method returns false, so callers must check the return
        // value.
        fraction = default;
        // Only a JSON number that is finite and within 0 to 1 inclusive is accepted. A string such
        // as "0.5" or a number such as 1.2 is treated as absent.
        if (!bucket.TryGetProperty("remainingFraction", out JsonElement value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDouble(out double parsed) ||
            !double.IsFinite(parsed) ||
            parsed is < 0.0 or > 1.0)
        {
            return false;
        }

        fraction = parsed;
        return true;
    }

    private static (LlmAccountStatusPlan? Plan, string? ProjectId) ParseSubscription(
        JsonElement? subscription)
    {
        // A missing or non-object subscription gives neither a plan nor a project id.
        if (subscription is not { ValueKind: JsonValueKind.Object } value)
        {
            return (null, null);
        }

        string? projectId = ReadProjectId(value);
        // The camelCase property is tried before snake_case, and only object values count as a
        // tier.
        bool hasPaidTier = TryGetObject(value, "paidTier", out JsonElement paidTier) ||
                           TryGetObject(value, "paid_tier", out paidTier);
        bool hasCurrentTier = TryGetObject(value, "currentTier", out JsonElement currentTier) ||
                              TryGetObject(value, "current_tier", out currentTier);
        // A paid tier with a non-blank id wins; otherwise the current tier is used, then a paid
        // tier without an id. Example: paidTier {name:"X"} and currentTier {id:"free"} selects
        // currentTier.
        JsonElement tier = hasPaidTier && ReadString(paidTier, "id") is not null
            ? paidTier
            : hasCurrentTier
                ? currentTier
                : hasPaidTier
                    ? paidTier
                    : default;
        // If no tier was chosen, tier is the default element, whose kind is Undefined, so this
        // branch handles it too.
        if (tier.ValueKind != JsonValueKind.Object)
        {
            return (null, projectId);
        }

        string? planId = ReadString(tier, "id");
        // "name" takes precedence over "displayName" when both are present.
        string? planName = ReadString(tier, "name") ?? ReadString(tier, "displayName");
        // A tier object with neither an id nor a name yields no plan, but the project id is still
        // returned.
        return planId is not null || planName is not null
            ? (new LlmAccountStatusPlan(planId, planName), projectId)
            : (null, projectId);
    }

    private static string? ReadProjectId(JsonElement subscription)
    {
        // cloudaicompanionProject may be a string or an object. If it is an object without a
        // project id, or a blank string, the result is null and the top-level keys are not
        // consulted. Other kinds, such as null or a number, fall back to the top-level keys.
        if (!subscription.TryGetProperty("cloudaicompanionProject", out JsonElement projectValue))
        {
            return ReadString(subscription, "projectId") ?? ReadString(subscription, "project_id");
        }

        return projectValue.ValueKind switch
        {
            JsonValueKind.String => NullIfWhiteSpace(projectValue.GetString()),
            JsonValueKind.Object => ReadString(projectValue, "projectId") ??
                                    ReadString(projectValue, "project_id"),
            _ => ReadString(subscription, "projectId") ?? ReadString(subscription, "project_id")
        };
    }

    private static bool TryGetObject(
        JsonElement parent,
        string property,
        out JsonElement value)
    {
        if (parent.TryGetProperty(property, out value) &&
            value.ValueKind == JsonValueKind.Object)
        {
            return true;
        }

        // Resetting to default ensures a non-object match is never handed back to the caller as a
        // usable value.
        value = default;
        return false;
    }

    /// <summary>
    /// Non-string values, such as numbers or booleans, are treated as missing rather than
    /// converted.
    /// </summary>
    private static string? ReadString(JsonElement parent, string property) =>
        parent.TryGetProperty(property, out JsonElement value) &&
        value.ValueKind == JsonValueKind.String
            ? NullIfWhiteSpace(value.GetString())
            : null;

    /// <summary>
    /// A missing or unparseable value yields null. A timestamp without an offset is taken as UTC,
    /// and all results are normalized to a zero offset.
    /// </summary>
    private static DateTimeOffset? ReadTimestamp(JsonElement parent, string property) =>
        DateTimeOffset.TryParse(
            ReadString(parent, property),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out DateTimeOffset parsed)
            ? parsed
            : null;

    /// <summary>
    /// Matching is trimmed and case-insensitive. "5h" gives 18000 seconds and "weekly" gives
    /// 604800; any other label has no known length and yields null.
    /// </summary>
    private static long? WindowSeconds(string? window) =>
        window?.Trim().ToLowerInvariant() switch
        {
            "5h" or "5-hour" or "5 hours" => 5L * 60L * 60L,
            "weekly" or "1w" or "7d" => 7L * 24L * 60L * 60L,
            _ => null
        };

    /// <summary>
    /// Non-blank values come back trimmed, so keys and names never carry surrounding whitespace.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
