/*
 * Fetches the models a CLIProxy endpoint serves, with bounded retries, and turns them into
 * deduplicated model options. FetchAsync returns an empty list instead of throwing on request
 * failure or caller cancellation, and BuildOptions treats an empty list as the cue to offer only
 * the configured model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.CodeAgent.Cli;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

internal static class ServedModels
{
    /// <summary>
    /// Queries the CLIProxy for live models, retrying briefly on failure/empty.
    /// Returns empty on full failure so callers may degrade gracefully to the configured model.
    /// </summary>
    public static async Task<IReadOnlyList<string>> FetchAsync(
        HttpClient http,
        string baseUrl,
        string apiKey,
        int attempts,
        int perAttemptTimeoutSeconds,
        ILogger logger,
        CancellationToken ct)
    {
        // A blank base URL skips the network and yields the empty fallback.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return Array.Empty<string>();
        }

        for (var attempt = 0; attempt < attempts; attempt++)
        {
            if (attempt > 0)
            {
                try
                {
                    // Backoff grows linearly: with attempts set to 3, the waits before the second
                    // and third tries are 400 ms and 800 ms.
                    await Task.Delay(400 * attempt, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return Array.Empty<string>();
                }
            }

            try
            {
                // The linked source limits each attempt to its own timeout while still honoring
                // the caller's token.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(perAttemptTimeoutSeconds));
                var served = await new CliProxyClient(http, baseUrl, apiKey).ListModelsAsync(timeout.Token).ConfigureAwait(false);
                // An empty list counts as failure and moves on to the next attempt without
                // logging.
                if (served.Count > 0)
                {
                    return served;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return Array.Empty<string>();
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex,
                    "CLIProxy served-models list failed (attempt {Attempt}/{Total}); will degrade to the configured model if all attempts fail.",
                    attempt + 1,
                    attempts);
            }
        }

        return Array.Empty<string>();
    }

    public static IReadOnlyList<ModelOption> BuildOptions(string configuredModel, IReadOnlyList<string> servedModels)
    {
        // Matching ignores case, so served ids "A" and "a" yield one option that keeps the first
        // spelling and position.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<string>();
        var haveServed = false;
        if (servedModels is { Count: > 0 })
        {
            haveServed = true;
            foreach (var id in servedModels)
            {
                Add(id);
            }
        }

        // The configured model is offered only when nothing was served, so it never appears beside
        // a live list.
        if (!haveServed)
        {
            Add(configuredModel);
        }

        return ordered.Select(id => new ModelOption(id, id, Description: null)).ToList();

        void Add(string? id)
        {
            var trimmed = id?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return;
            }

            // The pseudo-model "auto" is dropped from served ids and the configured model alike.
            if (string.Equals(trimmed, "auto", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (seen.Add(trimmed))
            {
                ordered.Add(trimmed);
            }
        }
    }
}
