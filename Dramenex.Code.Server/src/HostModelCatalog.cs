using Dramenex.CodeAgent.Providers;

namespace Dramenex.Code.Server;

/// <summary>
/// Default model ids of the host's own LLM transports, keyed by implementation id (which is also
/// the provider id of the built-in descriptor that runs on it). The local LiteRT transport lists
/// its models without a runtime, so it is listed here whether or not this host runs one.
/// </summary>
internal static class HostModelCatalog
{
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Defaults { get; } =
        BuiltInLlmTransportCatalog.Create().Values.Append(new LocalLiteRtTransportFactory(null!)).ToDictionary(
            factory => factory.ImplementationId, factory => factory.Models, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The defaults for a built-in provider id, or for the implementation that built-in runs on
    /// (for example "ollama" runs on openai-compatible). Unknown ids give an empty list.
    /// </summary>
    public static IReadOnlyList<string> Resolve(string homeDir, string providerId)
    {
        if (Defaults.TryGetValue(providerId, out var models))
            return models;
        var builtIn = BuiltInLlmDescriptors.All.FirstOrDefault(provider =>
            string.Equals(provider.Id, providerId, StringComparison.OrdinalIgnoreCase));
        return builtIn is not null && Defaults.TryGetValue(builtIn.ImplementationId, out models) ? models : [];
    }
}
