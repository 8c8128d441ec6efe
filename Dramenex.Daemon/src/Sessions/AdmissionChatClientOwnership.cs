using Microsoft.Extensions.AI;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Owns RAII-opened model clients from account refresh through session
/// registration. Activation reuses or takes ownership of the active client
/// before closing the opener, so an activation failure cannot strand an
/// unregistered client and a queued client cannot race outside a held slot.
/// </summary>
internal sealed class AdmissionChatClientOwnership : IDisposable
{
    private IChatClient? _owned;

    public T Own<T>(T client) where T : class, IChatClient
    {
        ArgumentNullException.ThrowIfNull(client);
        // Dispose releases only the client most recently passed here.
        Volatile.Write(ref _owned, client);
        return client;
    }
    /// <summary>
    /// Exchanging to null makes Dispose idempotent; a second call finds nothing to dispose.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _owned, null)?.Dispose();
}
