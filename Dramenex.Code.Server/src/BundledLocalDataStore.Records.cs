using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore
{
    /// <summary>
    /// An LLM integration account with its provider's routing and the decrypted secrets, as
    /// ToLlmCredentialProfile builds it.
    /// </summary>
    public sealed partial record LlmCredentialProfile(
        string Id,
        string Provider,
        string ProviderLabel,
        string? Label,
        string? SiteOrOrg,
        string Adapter,
        string SecretScope,
        IReadOnlyDictionary<string, string> Secrets,
        LlmProviderModelRouting ModelRouting,
        LlmProviderModelDiscovery? ModelDiscovery,
        IReadOnlyList<string> Models,
        IReadOnlyDictionary<string, ModelCatalogEntry> ModelCatalog,
        string? MachineId,
        string? AuthMethodId,
        IReadOnlyList<string> Scopes,
        bool ScopesProviderObserved);

    internal sealed partial record WorkspaceDeletionResult
    {
        private int _workspaces = Workspaces;
        private int _sessions = Sessions;
        private int _messages = Messages;
    }
}

internal sealed partial class BundledLocalDataStore
{
    /// <summary>The account's memory provider ("local" or "mem0") and whether a Mem0 key is stored.</summary>
    internal sealed record MemoryProviderSettings(string Provider, bool HasApiKey);

    /// <summary>The Mem0 Platform key handed to the memory service while mem0 is selected.</summary>
    internal sealed record Mem0CredentialProfile(string ApiKey);
}
