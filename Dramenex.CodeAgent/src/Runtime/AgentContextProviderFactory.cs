/*
 * Assembles the context providers for an agent run, in a fixed order: project intelligence,
 * semantic memory, and then extension skills when present. It also builds a notice sink that
 * forwards at most one service notice to the runtime event channel.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Agents.AI;

namespace Dramenex.CodeAgent.Runtime;

internal static class AgentContextProviderFactory
{
    public static Func<CodeAgentServiceEvent, CancellationToken, ValueTask> CreateProjectIntelligenceNoticeSink(
        ChannelWriter<CodeAgentRuntimeEvent> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // Shared flag captured by the returned delegate; the atomic exchange lets only the first
        // call forward a notice, even under concurrent calls.
        var reported = 0;
        return (notice, _) =>
        {
            if (Interlocked.Exchange(ref reported, 1) != 0)
            {
                return ValueTask.CompletedTask;
            }

            // The TryWrite result is ignored, so a notice the channel rejects is dropped, and no
            // later notice replaces it.
            sink.TryWrite(notice);
            return ValueTask.CompletedTask;
        };
    }

    public static IReadOnlyList<AIContextProvider> Build(CodeAgentRunOptions options,
        ExtensionSkillContext? extensionSkills, ILogger logger,
        Func<CodeAgentServiceEvent, CancellationToken, ValueTask>? emitServiceNotice = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);
        var providers = new List<AIContextProvider>
        {
            new ProjectIntelligenceMessageAIContextProvider(options, logger, emitServiceNotice),
        };
        // The shared memory client is reused when supplied; otherwise a
        // dedicated client with a 15-second request timeout is created.
        var memoryHttpClient = options.SharedMemoryHttpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The server URL is passed only when a workspace id is set; with a blank workspace id the
        // client gets null instead.
        providers.Add(new SemanticMemoryContextProvider(
            new SemanticMemoryClient(memoryHttpClient,
                string.IsNullOrWhiteSpace(options.WorkspaceId) ? null : options.DramenexServerUrl,
                options.DramenexServerToken, options.Memory,
                options.WorkspaceId,
                options.SessionId,
                logger),
            logger));
        // Skills are added only when the extension context produces a provider, so the list holds
        // two or three entries.
        var skillProvider = extensionSkills?.BuildProvider();
        if (skillProvider is not null)
        {
            providers.Add(skillProvider);
        }

        return providers;
    }
}
