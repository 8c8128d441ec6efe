/*
 * Declares small records carrying memory settings, code-note, digest-candidate and fact fields,
 * and lists the chat models an installed LLM provider profile offers. Model listing picks a path
 * from the profile's discovery kind. Static or undeclared discovery returns the manifest's model
 * ids directly. Recognized kinds first check the registry's cached ids against a one-hour window.
 * When the cache is stale or a refresh is forced, the matching provider fetch runs and its
 * filtered result is written back to the cache. A failed fetch falls back to the cached list when
 * that list is nonempty.
 */
using Dramenex.Wire;
using System.Collections.Concurrent;
using System.Runtime.Loader;
using System.Text.Json;
using System.Threading.Channels;
using Dramenex.Hosting.Abstractions;
using Dramenex.Contracts;
using Dramenex.Roaming;
using Dramenex.Cell.Db;
using Dramenex.NativeProcessIsolation;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial record LocalRuntimeConfig;

    /// <summary>
    /// All three members are nullable, so an instance can carry any subset of them.
    /// </summary>
    private sealed record MemorySettingsUpdateBody(
        string? Provider,
        string? Mem0ApiKey,
        bool? ClearMem0ApiKey);

    /// <summary>
    /// Text is the only required value; EntityType defaults to null, so positional construction may
    /// omit it.
    /// </summary>
    private sealed record LocalMemoryCodeNoteBody(
        string Text,
        string? WorkspaceId,
        string? SessionId,
        string? EntityType = null);

    /// <summary>
    /// SessionId and CandidateId are non-nullable, while the nullable Text and EntityType have no
    /// defaults, so all five arguments must be supplied.
    /// </summary>
    private sealed record LocalSessionDigestCandidateAcceptBody(
        string? WorkspaceId,
        string SessionId,
        string CandidateId,
        string? Text,
        string? EntityType);

    /// <summary>
    /// Id and Text are required; EntityType defaults to null and may be omitted.
    /// </summary>
    private sealed record LocalMemoryFactBody(
        string Id,
        string Text,
        string? WorkspaceId,
        string? EntityType = null);

    internal static partial class LlmProviderModelProbe
    {
        // Installed-provider model discovery: the provider's declared modelDiscovery kind selects how
        // the model list is fetched; results are cached for one hour unless a refresh is forced.
        private const long DiscoveryCacheTtlMs = 60L * 60L * 1000L;

        /// <summary>
        /// Returns the model list, whether it came from cache, a note or null, and any usage-limit
        /// status; the fresh-cache path always reports a null usage limit.
        /// </summary>
        internal static async Task<(IReadOnlyList<ServedModelOption> Models, bool FromCache, string? Note, ProviderUsageLimitStatus? UsageLimit)> ListModelsAsync(
            BundledLocalDataStore.LlmCredentialProfile profile,
            InstalledLlmProviderRegistry registry,
            string extensionId,
            bool forceRefresh = false,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // On this path the cache is never read or written; matching "static" ignores casing.
            if (profile.ModelDiscovery is null
                || string.Equals(profile.ModelDiscovery.Kind, "static", StringComparison.OrdinalIgnoreCase))
            {
                // Manifest-only provider: the declared `models` list is the catalog.
                return profile.Models.Count > 0
                    ? (ModelOptionsFromIds(profile.Models), false, null, null)
                    : ([], false, "Provider declares no model discovery and ships no static models in its manifest.", null);
            }

            var kind = profile.ModelDiscovery.Kind;
            var isAnthropic = string.Equals(kind, "anthropic-models", StringComparison.OrdinalIgnoreCase);
            var isGemini = string.Equals(kind, "gemini-models", StringComparison.OrdinalIgnoreCase);
            // The openai-oauth adapter selects the Codex fetch even under another kind, unless the
            // kind is Anthropic or Gemini, which the dispatch below checks first.
            var isOpenAiCodex = string.Equals(kind, "openai-codex-models", StringComparison.OrdinalIgnoreCase)
                || string.Equals(profile.Adapter, "openai-oauth", StringComparison.OrdinalIgnoreCase);
            // Any kind outside the four recognized values returns an empty list before the cache
            // is touched.
            if (!isAnthropic && !isGemini && !isOpenAiCodex
                && !string.Equals(kind, "openai-compatible-models", StringComparison.OrdinalIgnoreCase))
            {
                return ([], false, $"Unsupported modelDiscovery kind '{kind}'.", null);
            }

            // The cache is read even when a refresh is forced, because it is the fallback if the
            // live fetch fails.
            var cached = registry.ReadDiscoveredModels(extensionId, profile.Id);
            var cachedModels = cached.Models;
            var discoveredAtMs = cached.DiscoveredAtMs;
            // Only ids are cached, so eligibility is checked against an empty JsonElement rather
            // than provider metadata.
            var routedCached = FilterToDeclaredRouting(ModelOptionsFromIds(cachedModels), profile.ModelRouting)
                .Where(model => DiscoveredChatModelPolicy.IsEligible(model.Id, default(JsonElement), profile.Adapter))
                .ToArray();
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A zero timestamp counts as never discovered. For example, discovery at 1,000,000 ms
            // with now at 4,000,000 ms gives an age of 3,000,000, under 3,600,000, so the cache is
            // used.
            if (!forceRefresh && discoveredAtMs > 0 && nowMs - discoveredAtMs < DiscoveryCacheTtlMs)
            {
                return (
                    ApplyAccountContextWindow(routedCached, profile),
                    true,
                    routedCached.Length == 0 ? "The provider has no active chat models available for this account." : null,
                    null);
            }

            IReadOnlyList<ServedModelOption> candidates;
            string? refreshError;
            ProviderUsageLimitStatus? usageLimit;
            if (isAnthropic)
            {
                (candidates, refreshError, usageLimit) = await TryAnthropicAsync(profile, cancellationToken);
            }
            else if (isGemini)
            {
                (candidates, refreshError, usageLimit) = await TryGeminiAsync(profile, cancellationToken);
            }
            else if (isOpenAiCodex)
            {
                (candidates, refreshError, usageLimit) = await TryOpenAiOAuthAsync(profile, cancellationToken);
            }
            else
            {
                (candidates, refreshError, usageLimit) = await TryOpenAiCompatibleAsync(profile, cancellationToken);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Live candidates keep only those marked Listable, unlike cached ids, which pass
            // through the eligibility policy instead.
            var filtered = FilterToDeclaredRouting(candidates, profile.ModelRouting)
                .Where(model => model.Listable)
                .ToArray();
            // On error the cache is left unchanged, and any routed cached models are returned with
            // FromCache true and the error as the note.
            if (refreshError is null)
            {
                // The cache is stamped with nowMs taken before the fetch. An empty list is written
                // too, so later cache hits report the no-active-models note.
                registry.WriteDiscoveredModels(extensionId, profile.Id, filtered.Select(model => model.Id), nowMs);
                return (
                    ApplyAccountContextWindow(filtered, profile),
                    false,
                    filtered.Length == 0 ? "The provider has no active chat models available for this account." : null,
                    usageLimit);
            }

            // A failed refresh still carries whatever usage-limit status the provider reported, so
            // surface it even when the live candidate list is empty.
            return routedCached.Length > 0
                ? (
                    ApplyAccountContextWindow(routedCached, profile),
                    true,
                    refreshError,
                    usageLimit)
                : ([], false, refreshError, usageLimit);
        }

    }
}
