using Microsoft.Extensions.AI;
using Microsoft.Agents.AI;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Adds OpenTelemetry decoration to MAF chat clients and agents with sensitive data
/// disabled. Logging falls back to a no-op logger factory unless the caller supplies one.
/// </summary>
public static class MafObservability
{
    /// <summary>
    /// Clients and agents share this name; listeners must subscribe to it.
    /// </summary>
    public const string SourceName = "Dramenex.CodeAgent";

    public static IChatClient InstrumentChatClient(IChatClient chatClient, Microsoft.Extensions.Logging.ILoggerFactory? loggerFactory = null)
    {
        ArgumentNullException.ThrowIfNull(chatClient);
        // Sensitive data is forced off so prompts and replies stay out of traces.
        return chatClient.AsBuilder().UseOpenTelemetry(
            loggerFactory ?? NullLoggerFactory.Instance,
            SourceName,
            telemetry => telemetry.EnableSensitiveData = false).Build();
    }

    public static AIAgent InstrumentAgent(AIAgent agent)
    {
        ArgumentNullException.ThrowIfNull(agent);
        // Agent traces likewise exclude content.
        return new OpenTelemetryAgent(agent, SourceName) { EnableSensitiveData = false };
    }
}
