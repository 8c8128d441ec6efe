namespace Dramenex.ServiceCatalog;

/// <summary>Per-home capability broker instances.</summary>
public static class ExtensionCapabilityBrokers
{
    // One broker per extension *home* — exactly the state it gates: a lease minted in one
    // home must never be redeemable through another home's broker. Tests isolate by their
    // own temp home.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,
        Dramenex.Extensions.Broker.IExtensionCapabilityBroker> Brokers =
            new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The capability broker gating extension authority for a machine home.</summary>
    public static Dramenex.Extensions.Broker.IExtensionCapabilityBroker ForHome(
        string homeDir) =>
        Brokers.GetOrAdd(Path.GetFullPath(homeDir), home =>
            new Dramenex.Extensions.Broker.ExtensionCapabilityBroker(
                state: new Dramenex.Extensions.Broker.ExtensionStateStore(
                    Path.Combine(home, "extensions", "private-state"))));

    /// <summary>Drops a home's broker instance — the dispose/test-isolation seam.</summary>
    public static bool Forget(string homeDir) =>
        Brokers.TryRemove(Path.GetFullPath(homeDir), out _);
}
