/*
 * Builds chat clients and secret leases from provider profiles, and defines an optional token
 * budget check for chat requests. Adapt wraps an IDramenexLlmProvider in a new client. ToLease
 * hands a Profile's scope, secrets and configuration to LlmSecretLease.FromHostSecrets. Budget
 * providers return a ChatRequestBudget whose Fits reports whether the prompt fits the context
 * window after room is kept for output and a safety margin.
 */
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.AI;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Dramenex.CodeAgent.Runtime;

public static class ChatClientFactory
{
    /// <summary>
    /// ToLease reads only SecretScope, Secrets, PublicConfiguration, SecretSlotNames and
    /// NativeServiceCredentialBinding; the other fields are carried but not used by this class.
    /// </summary>
    public sealed record Profile(
        string Provider,
        string Adapter,
        IReadOnlyDictionary<string, string> Secrets,
        string DefaultModel,
        string SecretScope,
        string? ContributionId = null,
        string? ClaimedAccountId = null,
        string? ClaimedApplicationId = null,
        string? ClaimedPrincipalKind = null,
        string? ClaimedPrincipalId = null,
        JsonElement? PublicConfiguration = null,
        IReadOnlyList<string>? SecretSlotNames = null,
        Dramenex.Extensions.Abstractions.Context.NativeServiceCredentialBinding? NativeServiceCredentialBinding = null,
        string? IntegrationAccountId = null);

    /// <summary>
    /// Each call returns a new DramenexLlmProviderChatClient. defaultModel is the model passed to
    /// that client.
    /// </summary>
    public static IChatClient Adapt(
        IDramenexLlmProvider provider,
        string defaultModel,
        Action<bool>? reportOutcome = null,
        IMessageMiddlewarePipeline? messageMiddlewarePipeline = null) =>
        new DramenexLlmProviderChatClient(provider, defaultModel, reportOutcome, messageMiddlewarePipeline);

    public static LlmSecretLease ToLease(Profile profile) =>
        Dramenex.Extensions.Abstractions.Llm.LlmSecretLease.FromHostSecrets(
            profile.SecretScope,
            profile.Secrets,
            profile.PublicConfiguration,
            profile.SecretSlotNames,
            profile.NativeServiceCredentialBinding);

    public static string ToPublicConfiguration(IReadOnlyList<string> requiredKeys) =>
        LlmPublicConfiguration.ForRequiredKeys(requiredKeys);
}

/// <summary>
/// Optional client-side request-budget contract for providers that expose an exact local
/// prompt accountant.
/// </summary>
public interface IChatRequestBudgetProvider
{
    ValueTask<ChatRequestBudget?> GetRequestBudgetAsync(
        IReadOnlyList<ChatMessage> messages,
        ChatOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body reports true, so an implementer that does not override it is treated as
    /// able to measure every request.
    /// </summary>
    ValueTask<bool> CanMeasureRequestAsync(
        ChatOptions options,
        CancellationToken cancellationToken = default) => ValueTask.FromResult(true);
}

public readonly record struct ChatRequestBudget(
    int InputTokens,
    int ContextWindowTokens,
    int MaxOutputTokens,
    int SafetyMarginTokens = 0)
{
    /// <summary>
    /// Checked arithmetic throws OverflowException instead of wrapping; for example, a window of
    /// 8192 with 1024 output and 192 margin leaves 6976 input tokens.
    /// </summary>
    public int AvailableInputTokens => checked(
        ContextWindowTokens - MaxOutputTokens - SafetyMarginTokens);

    /// <summary>
    /// The sign checks come first, so AvailableInputTokens is evaluated only when they pass; with
    /// the numbers above, 7000 input tokens give false and 6976 give true.
    /// </summary>
    public bool Fits =>
        InputTokens >= 0
        && ContextWindowTokens > 0
        && MaxOutputTokens >= 0
        && SafetyMarginTokens >= 0
        && InputTokens <= AvailableInputTokens;
}
