namespace Dramenex.Code.Server;

/// <summary>An account's memory provider ("local" or "mem0") and whether a Mem0 Platform API key is stored for it.</summary>
internal sealed record MemoryProviderSettings(string Provider, bool HasMem0ApiKey);
