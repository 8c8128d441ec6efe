/*
 * Wraps a replaceable inner IChatClient behind one stable instance. Before every chat, streaming
 * and budget call it asks the credential cache for a fresh credential, and it rebuilds the inner
 * client when the cache returns a different credential object. Each inner client lives in a
 * ClientEntry that counts its outstanding ClientLease handles, and an entry is disposed only after
 * it is retired and its last lease is released. This keeps a swap from disposing a client in the
 * middle of a request. _stateGate guards the published entry and the disposal flag, while
 * _buildGate serializes the building of replacements.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Daemon.Api;
using Microsoft.Extensions.AI;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Presents one in-memory session credential as the lifetime-stable chat client
/// used by the agent runtime. When the cache holds a newer credential, the
/// next operation builds a replacement adapter for that credential.
/// </summary>
public sealed class LlmCredentialRefreshingChatClient : IChatClient, IChatRequestBudgetProvider
{
    private readonly LlmCredentialCache _credentials;
    private readonly string _sessionId;
    private readonly string _providerAccountId;
    private readonly Func<LlmCredentialDto, CancellationToken, Task<IChatClient>> _buildClient;
    /// <summary>
    /// A one-slot async semaphore so that at most one replacement is built at a time; it is held
    /// across the awaited build, which a lock cannot span.
    /// </summary>
    private readonly SemaphoreSlim _buildGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Guards _current and _disposed, and is held only for short synchronous reads and swaps.
    /// </summary>
    private readonly object _stateGate = new object();
    /// <summary>
    /// The published entry, which is null after Dispose or after a failed refresh retired it; in
    /// that case the next call builds a new one.
    /// </summary>
    private ClientEntry? _current;
    private bool _disposed;

    /// <summary>Initializes a client seeded with the credential and client it was built from.</summary>
    public LlmCredentialRefreshingChatClient(
        LlmCredentialCache credentials,
        string sessionId,
        string providerAccountId,
        LlmCredentialDto initialCredential,
        IChatClient initialClient,
        Func<LlmCredentialDto, CancellationToken, Task<IChatClient>> buildClient)
    {
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(providerAccountId);
        _sessionId = sessionId;
        _providerAccountId = providerAccountId;
        _buildClient = buildClient ?? throw new ArgumentNullException(nameof(buildClient));
        // The seed entry pairs the initial client with the initial credential, so the first call
        // reuses it when the cache still returns that same credential object.
        _current = new ClientEntry(
            initialCredential ?? throw new ArgumentNullException(nameof(initialCredential)),
            initialClient ?? throw new ArgumentNullException(nameof(initialClient)));
    }

    /// <inheritdoc />
    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        using ClientLease client = await AcquireClientAsync(cancellationToken).ConfigureAwait(false);
        // The lease is disposed only after the inner response completes, so a concurrent swap
        // cannot dispose this inner client while it is still in use.
        return await client.Client.GetResponseAsync(messages, options, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using ClientLease client = await AcquireClientAsync(cancellationToken).ConfigureAwait(false);
        // In an async iterator, AcquireClientAsync runs when enumeration starts, not at call time,
        // and the lease is held until enumeration ends or the enumerator is disposed.
        await foreach (ChatResponseUpdate update in client.Client.GetStreamingResponseAsync(messages, options, cancellationToken).ConfigureAwait(false))
        {
            yield return update;
        }
    }

    /// <inheritdoc />
    public async ValueTask<ChatRequestBudget?> GetRequestBudgetAsync(
        IReadOnlyList<ChatMessage> messages,
        ChatOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(options);

        using ClientLease client = await AcquireClientAsync(cancellationToken).ConfigureAwait(false);
        // The budget comes from whatever provider the current inner client exposes, and a null
        // result means that client offers none.
        return client.Client.GetService(typeof(IChatRequestBudgetProvider)) is IChatRequestBudgetProvider provider
            ? await provider.GetRequestBudgetAsync(messages, options, cancellationToken).ConfigureAwait(false)
            : null;
    }

    /// <inheritdoc />
    public async ValueTask<bool> CanMeasureRequestAsync(
        ChatOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        using ClientLease client = await AcquireClientAsync(cancellationToken).ConfigureAwait(false);
        return client.Client.GetService(typeof(IChatRequestBudgetProvider)) is IChatRequestBudgetProvider provider &&
            await provider.CanMeasureRequestAsync(options, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public object? GetService(Type serviceType, object? serviceKey = null)
    {
        if (serviceType is null)
        {
            return null;
        }

        // Requests for this type, or for any interface it implements, return the wrapper itself so
        // callers keep the refreshing behaviour; other services are looked up on the current inner
        // client, or return null when no entry is published.
        if (serviceType.IsInstanceOfType(this))
        {
            return this;
        }

        lock (_stateGate)
        {
            return _current?.Client.GetService(serviceType, serviceKey);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        ClientEntry? current;
        lock (_stateGate)
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set and the entry cleared under the lock so a concurrent build sees
            // _disposed when it publishes; retiring outside the lock lets in-flight leases finish
            // before the inner client is disposed.
            _disposed = true;
            current = _current;
            _current = null;
        }

        current?.Retire();
    }

    private async Task<ClientLease> AcquireClientAsync(CancellationToken cancellationToken)
    {
        // This is an early, unlocked check; the checks inside TryAcquireCurrent and the publish
        // step decide the outcome.
        ObjectDisposedException.ThrowIf(_disposed, this);
        LlmCredentialDto credential = await GetFreshOrRetireAsync(cancellationToken).ConfigureAwait(false);

        // The fast path reuses the published entry when its credential is the same object the
        // cache just returned.
        if (TryAcquireCurrent(credential, out ClientLease? lease))
        {
            return lease!;
        }

        // Only one replacement client is built at a time. Waiting callers re-check the published
        // entry and lease it instead of constructing a client for the credential they resolved.
        await _buildGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The credential is fetched again after the wait because another caller may have built
            // and published an entry for the latest credential in the meantime.
            credential = await GetFreshOrRetireAsync(cancellationToken).ConfigureAwait(false);
            if (TryAcquireCurrent(credential, out lease))
            {
                return lease!;
            }

            IChatClient replacement = await _buildClient(credential, cancellationToken).ConfigureAwait(false);
            var entry = new ClientEntry(credential, replacement);
            ClientEntry? old;
            try
            {
                // If Dispose ran during the build, the throw here is caught and the new entry is
                // retired; since it has no leases, its replacement client is disposed at once.
                lock (_stateGate)
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    old = _current;
                    _current = entry;
                }
            }
            catch
            {
                entry.Retire();
                throw;
            }

            // The old entry is retired after the swap, so it is disposed now if idle, or later
            // when its last lease is released.
            old?.Retire();
            // Leasing can still fail if Dispose retired the newly published entry between the swap
            // and this point.
            if (!entry.TryAcquire(out lease))
            {
                throw new ObjectDisposedException(nameof(LlmCredentialRefreshingChatClient));
            }

            return lease!;
        }
        finally
        {
            _buildGate.Release();
        }
    }

    /// <summary>
    /// Cancellation passes straight through, while any other refresh failure may first unpublish
    /// the current entry.
    /// </summary>
    private async Task<LlmCredentialDto> GetFreshOrRetireAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _credentials.GetFreshAsync(_sessionId, _providerAccountId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The refresh failed. Stop offering the current client to new turns when its
            // credential is no longer the one held by the cache, then let the failure surface.
            LlmCredentialDto? latest = _credentials.TryGet(_sessionId, _providerAccountId);
            ClientEntry? retired = null;
            lock (_stateGate)
            {
                ClientEntry? current = _current;
                // For example, if the entry was built for credential A but the cache now holds B,
                // or holds nothing, the failed refresh retires A's entry so the next successful
                // refresh builds for B; if the cache still holds A itself, the entry stays
                // published.
                if (current is not null && !ReferenceEquals(latest, current.Credential))
                {
                    retired = current;
                    _current = null;
                }
            }

            retired?.Retire();
            throw;
        }
    }

    private bool TryAcquireCurrent(LlmCredentialDto credential, out ClientLease? lease)
    {
        lock (_stateGate)
        {
            ClientEntry? current = _current;
            // Credentials are compared by reference, so a new credential object from the cache
            // triggers a rebuild even when its contents match.
            if (!_disposed &&
                current is not null &&
                ReferenceEquals(current.Credential, credential) &&
                current.TryAcquire(out lease))
            {
                return true;
            }
        }

        lease = null;
        return false;
    }

    /// <summary>
    /// Reference-counts leases on one inner client: Retire stops new leases, and the client is
    /// disposed once the entry is retired and the count reaches zero.
    /// </summary>
    private sealed class ClientEntry
    {
        private readonly object _gate = new object();
        private int _active;
        private bool _retired;
        private bool _disposed;

        public ClientEntry(LlmCredentialDto credential, IChatClient client)
        {
            Credential = credential;
            Client = client;
        }

        public LlmCredentialDto Credential { get; }
        public IChatClient Client { get; }

        public bool TryAcquire(out ClientLease? lease)
        {
            lock (_gate)
            {
                if (_retired || _disposed)
                {
                    lease = null;
                    return false;
                }

                _active++;
                lease = new ClientLease(this);
                return true;
            }
        }

        public void Retire()
        {
            lock (_gate)
            {
                _retired = true;
                DisposeIfIdle();
            }
        }

        public void Release()
        {
            lock (_gate)
            {
                _active--;
                DisposeIfIdle();
            }
        }

        private void DisposeIfIdle()
        {
            // This guard disposes the client at most once, only after retirement with no active
            // leases, and always while _gate is held.
            if (!_retired || _active != 0 || _disposed)
            {
                return;
            }

            _disposed = true;
            Client.Dispose();
        }
    }

    private sealed class ClientLease : IDisposable
    {
        private readonly ClientEntry _entry;
        private int _disposed;

        public ClientLease(ClientEntry entry)
        {
            _entry = entry;
        }

        public IChatClient Client => _entry.Client;

        public void Dispose()
        {
            // The interlocked flag makes a repeated Dispose release the entry only once, so one
            // lease can never decrement _active twice.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _entry.Release();
            }
        }
    }
}
