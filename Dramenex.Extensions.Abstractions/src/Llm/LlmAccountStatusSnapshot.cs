/*
 * Records one account-status result, where status, identity, fetch time and source are required
 * and the rest default to null, with IsStale false. The Unsupported factory builds a snapshot
 * whose status is "unsupported", copying the context's account and machine ids into its identity.
 */
namespace Dramenex.Extensions.Abstractions.Llm;

using System.Text.Json.Serialization;

public sealed record LlmAccountStatusSnapshot(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("identity")] LlmAccountStatusIdentity Identity,
    [property: JsonPropertyName("fetchedAt")] DateTimeOffset FetchedAt,
    [property: JsonPropertyName("source")] LlmAccountStatusSource Source,
    [property: JsonPropertyName("plan")] LlmAccountStatusPlan? Plan = null,
    [property: JsonPropertyName("limits")]
    IReadOnlyList<LlmAccountStatusLimit>? Limits = null,
    [property: JsonPropertyName("money")]
    IReadOnlyList<LlmAccountStatusMoney>? Money = null,
    [property: JsonPropertyName("providerAsOf")]
    DateTimeOffset? ProviderAsOf = null,
    [property: JsonPropertyName("detail")] string? Detail = null,
    [property: JsonPropertyName("error")] LlmAccountStatusError? Error = null,
    [property: JsonPropertyName("isStale")]
    bool IsStale = false)
{
    public static LlmAccountStatusSnapshot Unsupported(
        LlmAccountStatusContext context,
        string providerId,
        LlmAccountStatusSource source,
        DateTimeOffset fetchedAt,
        string? detail = null)
    {
        // A null context or source, or a null, empty or whitespace provider id, throws before
        // anything is built.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentNullException.ThrowIfNull(source);

        // Upstream, workspace and project ids, plan, limits, money and error stay null here.
        return new LlmAccountStatusSnapshot(
            Status: "unsupported",
            Identity: new LlmAccountStatusIdentity(
                ProviderId: providerId,
                IntegrationAccountId: context.IntegrationAccountId,
                MachineId: context.MachineId),
            FetchedAt: fetchedAt,
            Source: source,
            Detail: detail);
    }
}
