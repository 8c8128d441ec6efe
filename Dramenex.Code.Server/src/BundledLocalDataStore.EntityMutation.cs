namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore
{
    /// <summary>
    /// One persisted change, raised through EntityChanged after the write is saved. A mutation with
    /// an InvalidationTopic invalidates only that topic (CellWebHost relays it to the account).
    /// </summary>
    internal sealed record EntityMutation(string AccountId, string EntityType, string? EntityId, string? InvalidationTopic);
}
