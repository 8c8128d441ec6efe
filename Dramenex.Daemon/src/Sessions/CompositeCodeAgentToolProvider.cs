/*
 * Merges the tools of several providers into a single provider's list. On each call, every
 * provider is asked in list order. When two tools share a name, only the first one seen is kept.
 */
using Dramenex.CodeAgent;

namespace Dramenex.Daemon.Sessions;

public sealed class CompositeCodeAgentToolProvider : ICodeAgentToolProvider
{
    private readonly IReadOnlyList<ICodeAgentToolProvider> _providers;

    public CompositeCodeAgentToolProvider(params ICodeAgentToolProvider[] providers)
        : this((IReadOnlyList<ICodeAgentToolProvider>)providers)
    {
    }

    public CompositeCodeAgentToolProvider(IReadOnlyList<ICodeAgentToolProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);
        _providers = providers;
    }

    public IReadOnlyList<ToolDefinition> GetTools()
    {
        List<ToolDefinition> tools = [];
        HashSet<string> emittedNames = new(StringComparer.Ordinal);

        foreach (ICodeAgentToolProvider provider in _providers)
        {
            foreach (ToolDefinition tool in provider.GetTools())
            {
                // Add returns false for a name already seen, so any later tool with that name is
                // dropped. Names are compared ordinally, so "Read" and "read" both pass.
                if (emittedNames.Add(tool.Name))
                {
                    tools.Add(tool);
                }
            }
        }

        return tools;
    }
}
