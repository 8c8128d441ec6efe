/*
 * Holds one workflow activation's subscription to a resource URI on a shared MCP server, together
 * with mutable state for the last resource digest and the notification sequence.
 */
namespace Dramenex.Daemon.Mcp;

/// <summary>Daemon-owned live MCP server and resource subscription for an active workflow resource reference.</summary>
internal sealed class WorkflowMcpObservationLease(
    string accountId,
    string activationId,
    string fingerprint,
    SharedMcpServer server,
    string uri,
    long sequence) : IAsyncDisposable
{
	/// <summary>
	/// Gate starts with one free slot out of a maximum of one, so at most one holder can pass it at
	/// a time.
	/// </summary>
	public string AccountId { get; } = accountId; public string ActivationId { get; } = activationId; public string Fingerprint { get; } = fingerprint; public SharedMcpServer Server { get; } = server; public string Uri { get; } = uri; public SemaphoreSlim Gate { get; } = new(1, 1);
    public string? LastResourceDigest { get; set; }
    public long NotificationSequence = sequence;
    public bool BaselineEstablished;
    public IAsyncDisposable? Subscription { get; set; }
    /// <summary>
    /// The subscription is disposed and cleared before the server, so a second call skips it and
    /// disposes only the server.
    /// </summary>
    public async ValueTask DisposeAsync() { if (Subscription != null) { await Subscription.DisposeAsync().ConfigureAwait(false); Subscription = null; } await Server.DisposeAsync().ConfigureAwait(false); }
}
