/*
 * Turns the provider's JSON responses into LlmAccountStatusSnapshot records: a subscription usage
 * payload with an optional profile, an admin rate-limit listing, a cost report and a messages
 * usage report. Each parse method checks the top-level shape first, then walks nested objects and
 * arrays. When input is malformed it returns an "error" snapshot built by Error instead of
 * throwing, so one bad element discards everything gathered so far. The private helpers read typed
 * properties leniently, accepting JSON numbers or numeric strings and returning null for missing,
 * blank or wrong-typed values. No state is kept between calls beyond the KnownWindows table and
 * the interface constant.
 */
using System.Globalization;
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Llm;

namespace Dramenex.CodeAgent.Providers.AccountStatus;

public static class AnthropicAccountStatusParser
{
    /// <summary>
    /// InterfaceVersion reported for proxy-sourced snapshots, both by ParseUsage and by Error when
    /// sourceKind is "proxy"; the admin parsers pass their own version string instead.
    /// </summary>
    private const string SubscriptionInterface = "oauth-2025-04-20";

    /// <summary>
    /// Usage windows with fixed lengths in seconds: five hours is 18000 and seven days is 604800.
    /// Their order here sets the order of the first limits in the snapshot. ParseUsage also builds
    /// a name set from this table so that the generic discovery loop skips these windows.
    /// </summary>
    private static readonly (string Name, string Label, long Seconds)[] KnownWindows =
    [
        ("five_hour", "Five-hour usage", 5 * 60 * 60),
        ("seven_day", "Seven-day usage", 7 * 24 * 60 * 60),
        ("seven_day_oauth_apps", "Seven-day OAuth app usage", 7 * 24 * 60 * 60),
        ("seven_day_opus", "Seven-day Opus usage", 7 * 24 * 60 * 60),
        ("seven_day_sonnet", "Seven-day Sonnet usage", 7 * 24 * 60 * 60),
        ("seven_day_cowork", "Seven-day Cowork usage", 7 * 24 * 60 * 60),
    ];

    /// <summary>
    /// Collects limits in a fixed order: known windows, then other window-shaped properties, then
    /// the scoped "limits" array, then extra_usage. Identity and plan come from the optional
    /// profile. Only a null context or a blank providerId throws; other bad input yields an error
    /// snapshot.
    /// </summary>
    public static LlmAccountStatusSnapshot ParseUsage(
        JsonElement usage,
        JsonElement? profile,
        LlmAccountStatusContext context,
        string providerId,
        DateTimeOffset fetchedAt,
        string sourceKind = "proxy")
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);

        // Anything other than a JSON object, including an array, becomes a malformed_response
        // error before any parsing is done.
        if (usage.ValueKind != JsonValueKind.Object)
        {
            return Error(context, providerId, fetchedAt, sourceKind, "malformed_response", "Anthropic returned an invalid subscription usage response.");
        }

        var limits = new List<LlmAccountStatusLimit>();
        var moneyMeters = new List<LlmAccountStatusMoney>();
        // Ordinal comparison, so a property differing only in case from a known window is still
        // treated as an unknown window below.
        var knownNames = KnownWindows.Select(window => window.Name).ToHashSet(StringComparer.Ordinal);

        foreach (var (name, label, seconds) in KnownWindows)
        {
            // Missing or null windows add no limit at all, rather than a limit with empty values.
            if (!usage.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                continue;
            }

            // Remaining is computed as 100 minus utilization, so 37.5 gives 62.5. When utilization
            // is missing, unparsable or outside 0..100 both stay null, while resetsAt is parsed
            // independently of it.
            var (utilization,resetsAt) = ParseUsageWindow(value,"utilization");
            limits.Add(new(
                $"anthropic.subscription.{name}",label,"percent",default,default,default,
                utilization,utilization is null?null:100-utilization,resetsAt,seconds));
        }

        // Finds windows not in KnownWindows: any other object property holding "utilization" or
        // "resets_at" becomes a limit. Its label is humanized, e.g. "seven_day_foo" becomes "Seven
        // Day Foo usage", and its window length stays null because it is not known.
        foreach (var property in usage.EnumerateObject())
        {
            if (knownNames.Contains(property.Name) ||
                property.Name == "extra_usage" ||
                property.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ||
                property.Value.ValueKind != JsonValueKind.Object ||
                (!property.Value.TryGetProperty("utilization",out _) && !property.Value.TryGetProperty("resets_at",out _)))
            {
                continue;
            }

            var (utilization,resetsAt) = ParseUsageWindow(property.Value,"utilization");
            limits.Add(new(
                $"anthropic.subscription.{property.Name}",$"{Humanize(property.Name)} usage","percent",default,default,default,
                utilization,utilization is null?null:100-utilization,resetsAt,null));
        }

        // Scoped limits are read only when "limits" is an array; a missing key or any other type
        // is silently ignored.
        if (usage.TryGetProperty("limits", out var limitsValue) && limitsValue.ValueKind == JsonValueKind.Array)
        {
            // One-based position counted for every item, including inactive and skipped ones, so a
            // fallback id such as "limit-3" always names the item's place in the array.
            var scopedIndex = 0;
            foreach (var limitItem in limitsValue.EnumerateArray())
            {
                scopedIndex += 1;
                if (limitItem.ValueKind != JsonValueKind.Object)
                {
                    // A single non-object item fails the whole snapshot, discarding the window
                    // limits already collected.
                    return Error(context, providerId, fetchedAt, sourceKind, "malformed_response", "Anthropic returned an invalid scoped usage limit.");
                }

                // Only an explicit false skips the item; a missing or non-boolean is_active counts
                // as active.
                if (limitItem.TryGetProperty("is_active", out var active) && active.ValueKind == JsonValueKind.False)
                {
                    continue;
                }

                var scope = TryObjectProperty(limitItem, "scope");
                var model = TryObjectProperty(scope, "model");
                var modelId = TryStringProperty(model, "id");
                var modelDisplayName = TryStringProperty(model, "display_name");
                var kind = TryStringProperty(limitItem, "kind");
                var groupType = TryStringProperty(limitItem, "group");
                // Scoped items carry their percentage under "percent", not "utilization" as in the
                // window objects.
                var (utilization, resetsAt) = ParseUsageWindow(limitItem, "percent");
                // An item with no percentage and nothing identifying it is dropped; a resets_at
                // value on its own is not enough to keep it.
                if (!utilization.HasValue && modelId is null && kind is null && groupType is null)
                {
                    continue;
                }

                // Non-blank model id, kind and group are URI-escaped before they are joined, so
                // characters such as spaces or slashes are percent-encoded inside the dotted id.
                // For example, model "m1" with group "weekly_scoped" gives qualifier
                // "m1.weekly_scoped".
                var scopeParts = new[] { modelId, kind, groupType }
                    .Where(part => !string.IsNullOrWhiteSpace(part))
                    .Select(part => Uri.EscapeDataString(part!))
                    .ToArray();
                // With no usable parts the qualifier falls back to the item's position, e.g.
                // "limit-2" for the second array element.
                var qualifier = scopeParts.Length == 0 ? "limit-" + scopedIndex.ToString(CultureInfo.InvariantCulture) : string.Join('.', scopeParts);
                // Label precedence is model display name, then humanized kind, then humanized
                // group, then "Scoped usage", which Humanize leaves unchanged because it has no
                // underscores.
                var display = modelDisplayName ?? Humanize(kind ?? groupType ?? "Scoped usage");
                // Only the "weekly_scoped" group gets a seven-day length (604800 seconds); every
                // other group leaves the window length null.
                long? sessionSeconds = string.Equals(groupType, "weekly_scoped", StringComparison.Ordinal) ? 7L * 24L * 60L * 60L : null;
                // The model id is attached as a one-element list when present, so each scoped
                // limit names at most one model.
                limits.Add(new($"anthropic.subscription.scoped.{qualifier}",$"{display} usage","percent",default,default,default,utilization,utilization is null?null:100-utilization,resetsAt,sessionSeconds,
                    modelId is null?null:[modelId]));
            }
        }

        // A null extra_usage is treated as absent. Any other value must pass TryParseExtraUsage,
        // or the whole snapshot fails.
        if (usage.TryGetProperty("extra_usage", out var extra) && extra.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
        {
            if (!TryParseExtraUsage(extra, out var extraLimit, out var extraMoney))
            {
                return Error(context, providerId, fetchedAt, sourceKind, "malformed_response", "Anthropic returned invalid extra usage data.");
            }

            if (extraLimit is not null)
            {
                limits.Add(extraLimit);
            }

            if (extraMoney is not null)
            {
                moneyMeters.Add(extraMoney);
            }
        }

        // When profile is null or lacks these objects, the lookups chain to null, leaving no
        // upstream account id and possibly no plan.
        var organization = TryObjectProperty(profile, "organization");
        var account = TryObjectProperty(profile, "account");
        var profileId = TryStringProperty(organization, "uuid");
        var plan = ParsePlan(organization, account);
        var identity = new LlmAccountStatusIdentity(providerId, context.IntegrationAccountId, UpstreamAccountId: profileId, MachineId: context.MachineId);
        return new("ok", identity, fetchedAt, new LlmAccountStatusSource(sourceKind, Provider: "anthropic", InterfaceVersion: SubscriptionInterface), plan, limits, moneyMeters);
    }

    /// <summary>
    /// Lists configured rate limits per group; each entry becomes a limit holding its configured
    /// value with no usage or remaining figures. The data array and every group and entry in it
    /// must be well formed, or the whole report fails.
    /// </summary>
    internal static LlmAccountStatusSnapshot ParseAdminRateLimits(
        JsonElement response,
        LlmAccountStatusContext context,
        string providerId,
        DateTimeOffset fetchedAt)
    {
        var limits = new List<LlmAccountStatusLimit>();
        if (response.ValueKind != JsonValueKind.Object ||
            !response.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Array)
        {
            return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned an invalid rate-limit report.");
        }

        foreach (var item in data.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object ||
                !item.TryGetProperty("limits", out var configured) ||
                configured.ValueKind != JsonValueKind.Array)
            {
                return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned an invalid rate-limit group.");
            }

            var group = TryObjectProperty(item, "group");
            // Label fallback is the group's display_name, then its type, then the fixed "Anthropic
            // API" text.
            var groupName = TryStringProperty(group, "display_name") ?? TryStringProperty(group, "type") ?? "Anthropic API";
            var groupId = TryStringProperty(group, "id");
            // The group id is required because it is part of every limit id from this group.
            if (string.IsNullOrWhiteSpace(groupId))
            {
                return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned a rate-limit group without an identity.");
            }
            // Null when "models" is missing, not an array, or holds no non-blank strings.
            var models = TryStringArray(item, "models");
            foreach (var limitItem in configured.EnumerateArray())
            {
                // A non-object entry yields a null type here and so fails the check below.
                var type = TryStringProperty(limitItem, "type");
                var value = TryDecimalProperty(limitItem, "value");
                // Zero is accepted as a configured value; negative values and non-numeric values
                // fail the report.
                if (string.IsNullOrWhiteSpace(type) || value is null || value < 0)
                {
                    return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned an invalid configured rate limit.");
                }

                // Maps the three known types to display units; any other type string is used as
                // its own unit.
                var unit = type switch
                {
                    "requests_per_minute" => "requests/minute",
                    "input_tokens_per_minute" or "output_tokens_per_minute" => "tokens/minute",
                    _ => type,
                };
                // For group "g1" and type "requests_per_minute" the id is
                // "anthropic.rate_limit.g1.requests_per_minute", and the label is the group name
                // followed by "Requests Per Minute".
                limits.Add(new(
                    $"anthropic.rate_limit.{groupId}.{type}",
                    $"{groupName} {Humanize(type)}",
                    unit,
                    default,
                    value,
                    default,
                    default,
                    default,
                    default,
                    default,
                    models,
                    groupId));
            }
        }

        return new("ok", Identity(context, providerId), fetchedAt,
            new LlmAccountStatusSource("official", Provider: "anthropic", InterfaceVersion: "2023-06-01"),
            Limits: limits,
            Detail: "These are configured organization rate limits. They do not report current usage or remaining capacity.");
    }

    /// <summary>
    /// Sums cost rows across every bucket into one total per currency and cost type. Amounts are
    /// read as minor units and divided by 100. providerAsOf reports the latest completed bucket
    /// end.
    /// </summary>
    internal static LlmAccountStatusSnapshot ParseCostReport(
        JsonElement response,
        LlmAccountStatusContext context,
        string providerId,
        DateTimeOffset fetchedAt,
        out DateTimeOffset? providerAsOf)
    {
        // Set first so the out value is defined on every return path, including early errors.
        providerAsOf = null;
        // has_more must be present and explicitly false. Totals only sum the rows in this
        // response, so a response that signals further pages is rejected.
        if (response.ValueKind != JsonValueKind.Object ||
            !response.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Array ||
            !HasCompletePagination(response))
        {
            return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned an invalid cost report.");
        }

        var totals = new Dictionary<(string Currency, string CostType), decimal>();
        foreach (var bucket in data.EnumerateArray())
        {
            if (bucket.ValueKind != JsonValueKind.Object)
            {
                return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned an invalid cost report bucket.");
            }

            // Keeps the latest ending_at that is not later than fetchedAt. With buckets ending at
            // 10:00 and 11:00 and a fetch at 10:30 it stays 10:00. A missing or unparsable
            // ending_at is skipped, not treated as an error.
            if (TryDateTimeProperty(bucket,"ending_at",out var endingAt) && endingAt <= fetchedAt &&
                (providerAsOf is null || endingAt > providerAsOf.Value))
            {
                providerAsOf = endingAt;
            }
            if (!bucket.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
            {
                return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned an invalid cost report result list.");
            }

            foreach (var row in results.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object)
                {
                    return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned an invalid cost report row.");
                }

                var amountMinorUnits = TryDecimalProperty(row, "amount");
                var currency = TryStringProperty(row, "currency");
                if (amountMinorUnits is null || string.IsNullOrWhiteSpace(currency))
                {
                    return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned a cost report row without a valid amount and currency.");
                }
                // Only USD is accepted (case-insensitive); any other currency fails the whole
                // report with unsupported_currency rather than being skipped.
                if (!string.Equals(currency, "USD", StringComparison.OrdinalIgnoreCase))
                {
                    return Error(context, providerId, fetchedAt, "official", "unsupported_currency", "Anthropic's cost report returned a currency unit this reader cannot safely convert.");
                }

                // Rows without cost_type are pooled under "reported".
                var costType = TryStringProperty(row, "cost_type") ?? "reported";
                // The key keeps the currency exactly as sent, so "usd" and "USD" rows are summed
                // separately and appear as separate meters.
                var key = (currency, costType);
                // The amount is taken as cents: 1234.5 adds 12.345 to the total.
                totals[key] = totals.GetValueOrDefault(key) + amountMinorUnits.Value / 100m;
            }
        }

        // Ordinal sorting by currency and then cost type gives the same meter order for the same
        // input.
        var money = totals
            .OrderBy(pair => pair.Key.Currency, StringComparer.Ordinal)
            .ThenBy(pair => pair.Key.CostType, StringComparer.Ordinal)
            .Select(pair => new LlmAccountStatusMoney(
                $"anthropic.reported_cost.{pair.Key.Currency}.{pair.Key.CostType}",
                $"Reported API cost ({pair.Key.CostType})",
                "period-spend",
                pair.Value,
                pair.Key.Currency))
            .ToArray();
        return new("ok", Identity(context, providerId), fetchedAt,
            new LlmAccountStatusSource("official", Provider: "anthropic", InterfaceVersion: "2023-06-01"),
            Money: money,
            ProviderAsOf: providerAsOf,
            Detail: "Cost report totals cover the requested reporting period and may be delayed; they are not a live balance or remaining subscription allowance.");
    }

    /// <summary>
    /// Sums token counts per model across all buckets and rows, then emits one "tokens" limit per
    /// model. providerAsOf follows the same rule as in the cost report.
    /// </summary>
    internal static LlmAccountStatusSnapshot ParseMessagesUsageReport(
        JsonElement response,
        LlmAccountStatusContext context,
        string providerId,
        DateTimeOffset fetchedAt,
        out DateTimeOffset? providerAsOf)
    {
        providerAsOf = null;
        if (response.ValueKind != JsonValueKind.Object ||
            !response.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Array ||
            !HasCompletePagination(response))
        {
            return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned an invalid usage report.");
        }

        var totals = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var bucket in data.EnumerateArray())
        {
            if (bucket.ValueKind != JsonValueKind.Object)
            {
                return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned an invalid usage report bucket.");
            }

            if (TryDateTimeProperty(bucket,"ending_at",out var endingAt) && endingAt <= fetchedAt &&
                (providerAsOf is null || endingAt > providerAsOf.Value))
            {
                providerAsOf = endingAt;
            }
            if (!bucket.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
            {
                return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned an invalid usage report result list.");
            }

            foreach (var row in results.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object)
                {
                    return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned an invalid usage report row.");
                }

                // Rows without a model are pooled under "all models".
                var model = TryStringProperty(row, "model") ?? "all models";
                // Every token count and the cache_creation object are required; a missing,
                // negative or fractional count fails the whole report.
                if (!TryRequiredTokenCount(row, "uncached_input_tokens", out var uncachedInput)
                    || !TryRequiredTokenCount(row, "cache_read_input_tokens", out var cacheRead)
                    || !TryRequiredTokenCount(row, "output_tokens", out var output)
                    || !row.TryGetProperty("cache_creation", out var cacheCreation)
                    || cacheCreation.ValueKind != JsonValueKind.Object
                    || !TryRequiredTokenCount(cacheCreation, "ephemeral_1h_input_tokens", out var cache1h)
                    || !TryRequiredTokenCount(cacheCreation, "ephemeral_5m_input_tokens", out var cache5m))
                {
                    return Error(context, providerId, fetchedAt, "official", "malformed_response", "Anthropic returned a usage report row with missing or invalid token counts.");
                }
                // Input counts uncached tokens plus both cache-creation counts, and the model
                // total also adds cache reads and output. For example, 100 + 20 + 5 input, 50 read
                // and 30 output add 205.
                var input = uncachedInput + cache1h + cache5m;
                totals[model] = totals.GetValueOrDefault(model) + input + cacheRead + output;
            }
        }

        // Limits are ordered ordinally by model name, and the summed total is the fourth
        // positional value of each limit.
        var limits = totals
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new LlmAccountStatusLimit(
                $"anthropic.reported_tokens.{pair.Key}",
                $"Reported API tokens ({pair.Key})",
                "tokens",
                pair.Value))
            .ToArray();
        return new("ok", Identity(context, providerId), fetchedAt,
            new LlmAccountStatusSource("official", Provider: "anthropic", InterfaceVersion: "2023-06-01"),
            Limits: limits,
            ProviderAsOf: providerAsOf,
            Detail: "Usage report totals cover the requested reporting period and may be delayed; they are not live remaining quota.");
    }

    /// <summary>
    /// A missing has_more counts as incomplete; only a JSON false passes.
    /// </summary>
    private static bool HasCompletePagination(JsonElement response) =>
        response.TryGetProperty("has_more", out var hasMore) && hasMore.ValueKind == JsonValueKind.False;

    /// <summary>
    /// Accepts only non-negative whole numbers, from JSON numbers or numeric strings: 12.0 passes
    /// because truncating it leaves it equal, while 12.5 and -1 fail.
    /// </summary>
    private static bool TryRequiredTokenCount(JsonElement parent, string property, out decimal count)
    {
        count = default;
        return parent.ValueKind == JsonValueKind.Object &&
            parent.TryGetProperty(property, out var value) &&
            TryDecimal(value, out count) &&
            count >= 0 &&
            decimal.Truncate(count) == count;
    }

    /// <summary>
    /// Returns utilization only when it lies within 0..100, so 120 gives null. resets_at is parsed
    /// with AssumeUniversal, so a timestamp without an offset is read as UTC. The two values are
    /// parsed independently of each other.
    /// </summary>
    private static (double? Utilization,DateTimeOffset? ResetsAt) ParseUsageWindow(JsonElement value,string percentProperty)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return (null,null);
        }

        double? utilization=null;
        if (value.TryGetProperty(percentProperty,out var utilizationValue) &&
            TryDouble(utilizationValue,out var parsedUtilization) && parsedUtilization is >= 0 and <= 100)
        {
            utilization=parsedUtilization;
        }

        DateTimeOffset? resetsAt=null;
        if (value.TryGetProperty("resets_at",out var resets) && resets.ValueKind==JsonValueKind.String &&
            DateTimeOffset.TryParse(resets.GetString(),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var parsedResets))
        {
            resetsAt=parsedResets;
        }
        return (utilization,resetsAt);
    }

    /// <summary>
    /// Returns false only for malformed data. Returns true with both outputs null when extra usage
    /// is disabled and reports no amounts. Otherwise it builds a percent limit, a credit meter, or
    /// both.
    /// </summary>
    private static bool TryParseExtraUsage(JsonElement value, out LlmAccountStatusLimit? limit, out LlmAccountStatusMoney? money)
    {
        limit = null;
        money = null;
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Enabled only for a JSON true; a missing, false or non-boolean value counts as disabled.
        var enabled = value.TryGetProperty("is_enabled", out var enabledValue) &&
                      enabledValue.ValueKind is JsonValueKind.True or JsonValueKind.False &&
                      enabledValue.GetBoolean();
        // These presence checks fail on a present but unparsable value. TryDecimalProperty alone
        // would turn such a value into null and hide the problem.
        if (value.TryGetProperty("monthly_limit", out var monthlyValue) &&
            monthlyValue.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined &&
            !TryDecimal(monthlyValue, out _))
        {
            return false;
        }
        if (value.TryGetProperty("used_credits", out var usedValue) &&
            usedValue.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined &&
            !TryDecimal(usedValue, out _))
        {
            return false;
        }
        if (value.TryGetProperty("utilization", out var utilizationValue) &&
            utilizationValue.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined &&
            !TryDouble(utilizationValue, out _))
        {
            return false;
        }

        var monthly = TryDecimalProperty(value, "monthly_limit");
        var used = TryDecimalProperty(value, "used_credits");
        var utilization = TryDoubleProperty(value, "utilization");
        // Negative amounts, or utilization outside 0..100, make the data malformed.
        if ((monthly is < 0) || (used is < 0) || utilization is < 0 or > 100)
        {
            return false;
        }

        if (!enabled && monthly is null && used is null && utilization is null)
        {
            return true;
        }

        // A limit is made when extra usage is enabled or a utilization is reported. The unit and
        // the remaining percentage are set only when a utilization is present.
        if (enabled || utilization is not null)
        {
            limit = new(
                "anthropic.subscription.extra_usage",
                enabled ? "Extra usage enabled" : "Extra usage",
                utilization is null ? null : "percent",
                default,
                default,
                default,
                utilization,
                utilization is null ? null : 100 - utilization);
        }

        // Used credits fill two of the meter's amount slots, and the monthly limit fills another;
        // both stay null when absent.
        if (monthly is not null || used is not null)
        {
            money = new(
                "anthropic.subscription.extra_usage_credits",
                "Anthropic extra usage credits",
                "provider-credit",
                used,
                null,
                monthly,
                used);
        }

        return true;
    }

    /// <summary>
    /// Tier precedence is rate_limit_tier, then organization_type, then billing_type. The evidence
    /// text lists the distinct non-blank values in a different order, joined with " · ". For
    /// example, type "team" with tier "tier_4" gives tier "tier_4" and evidence "team · tier_4".
    /// </summary>
    private static LlmAccountStatusPlan? ParsePlan(JsonElement? organization, JsonElement? account)
    {
        var rateLimitTier = TryStringProperty(organization, "rate_limit_tier");
        var billingType = TryStringProperty(organization, "billing_type");
        var organizationType = TryStringProperty(organization, "organization_type");
        var tier = rateLimitTier ?? organizationType ?? billingType;
        var evidence = new[] { organizationType, billingType, rateLimitTier }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (tier is not null)
        {
            return new(tier, string.Join(" · ", evidence));
        }

        // The account flags are checked only when the organization gives no tier string, and the
        // Max flag wins over Pro.
        if (account is not null)
        {
            var profile = account.GetValueOrDefault();
            if (IsTrue(profile, "has_claude_max"))
            {
                return new("claude_max", "Claude Max (profile flag)");
            }

            if (IsTrue(profile, "has_claude_pro"))
            {
                return new("claude_pro", "Claude Pro (profile flag)");
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike ParseUsage, no upstream account id is set, because the admin reports carry none.
    /// </summary>
    private static LlmAccountStatusIdentity Identity(LlmAccountStatusContext context, string providerId) =>
        new(providerId, context.IntegrationAccountId, MachineId: context.MachineId);

    /// <summary>
    /// The interface version follows sourceKind: "proxy" uses SubscriptionInterface, and every
    /// other kind uses the admin API version string.
    /// </summary>
    private static LlmAccountStatusSnapshot Error(
        LlmAccountStatusContext context,
        string providerId,
        DateTimeOffset fetchedAt,
        string sourceKind,
        string code,
        string message) =>
        new("error", Identity(context, providerId), fetchedAt, new LlmAccountStatusSource(sourceKind,Provider: "anthropic", InterfaceVersion: sourceKind=="proxy"?SubscriptionInterface:"2023-06-01"), Error: new(code, message));

    /// <summary>
    /// Returns the child only when both source and child are objects, so chained lookups such as
    /// scope then model fall through to null instead of throwing.
    /// </summary>
    private static JsonElement? TryObjectProperty(JsonElement? source, string name) =>
        source is { ValueKind: JsonValueKind.Object } value &&
        value.TryGetProperty(name, out var property) &&
        property.ValueKind == JsonValueKind.Object
            ? property
            : null;

    /// <summary>
    /// Blank strings become null, so the ?? fallbacks in the callers move past empty values.
    /// </summary>
    private static string? TryStringProperty(JsonElement? source, string name) =>
        source is { ValueKind: JsonValueKind.Object } value &&
        value.TryGetProperty(name, out var property) &&
        property.ValueKind == JsonValueKind.String
            ? NullIfWhiteSpace(property.GetString())
            : null;

    /// <summary>
    /// Lets callers pass a non-nullable element without casting it.
    /// </summary>
    private static string? TryStringProperty(JsonElement source, string name) =>
        TryStringProperty((JsonElement?)source, name);

    /// <summary>
    /// Returns null both when the property is missing and when it is unparsable; callers that must
    /// tell these apart check presence first.
    /// </summary>
    private static decimal? TryDecimalProperty(JsonElement source, string name)
    {
        if (source.ValueKind != JsonValueKind.Object ||
            !source.TryGetProperty(name, out var property))
        {
            return null;
        }

        return TryDecimal(property, out var number) ? number : null;
    }

    /// <summary>
    /// Uses the invariant culture. NumberStyles.Number allows a sign, a decimal point and thousands
    /// separators but no exponent, so "1,250.5" parses as 1250.5 while "1e3" fails.
    /// </summary>
    private static bool TryDecimal(JsonElement value, out decimal number)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out number))
        {
            return true;
        }

        if (value.ValueKind == JsonValueKind.String &&
            decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out number))
        {
            return true;
        }

        number = default;
        return false;
    }

    private static double? TryDoubleProperty(JsonElement source, string name)
    {
        if (source.ValueKind != JsonValueKind.Object ||
            !source.TryGetProperty(name, out var property) ||
            !TryDouble(property, out var number))
        {
            return null;
        }

        return number;
    }

    /// <summary>
    /// NaN and infinities are rejected even when a string such as "NaN" parses, so later range
    /// checks see only finite numbers.
    /// </summary>
    private static bool TryDouble(JsonElement value, out double number)
    {
        if (value.ValueKind == JsonValueKind.Number &&
            value.TryGetDouble(out number) &&
            double.IsFinite(number))
        {
            return true;
        }

        if (value.ValueKind == JsonValueKind.String &&
            double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) &&
            double.IsFinite(number))
        {
            return true;
        }

        number = 0;
        return false;
    }

    /// <summary>
    /// Fails when the property is missing, is not a string or cannot be parsed; an offset-free
    /// timestamp is read as UTC.
    /// </summary>
    private static bool TryDateTimeProperty(JsonElement source, string name, out DateTimeOffset value)
    {
        value = default;
        return source.ValueKind == JsonValueKind.Object &&
            source.TryGetProperty(name, out var property) &&
            property.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(
                property.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out value);
    }

    /// <summary>
    /// Non-string and blank items are dropped and duplicates are removed ordinally; an empty result
    /// becomes null rather than an empty list.
    /// </summary>
    private static IReadOnlyList<string>? TryStringArray(JsonElement source, string name)
    {
        if (source.ValueKind != JsonValueKind.Object ||
            !source.TryGetProperty(name, out var property) ||
            property.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var values = property.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return values.Length == 0 ? null : values;
    }

    /// <summary>
    /// Only a literal JSON true counts; a missing property or the string "true" does not.
    /// </summary>
    private static bool IsTrue(JsonElement source, string propertyName) =>
        source.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Splits on underscores, dropping empty parts, and uppercases only the first letter of each
    /// part. For example, "seven_day__opus" gives "Seven Day Opus".
    /// </summary>
    private static string Humanize(string value) =>
        string.Join(' ', value.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Length == 0 ? part : char.ToUpperInvariant(part[0]) + part[1..]));

    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
