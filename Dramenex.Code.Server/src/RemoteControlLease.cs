/*
 * Issues and checks short-lived random tokens, each bound to a scope and an optional client id and
 * kept in memory under its SHA-256 hex hash. Issue revokes every lease of the same scope, prunes
 * expired entries and evicts by earliest expiry below 4096 before storing a new lease for five
 * minutes. Validate hashes the trimmed token and drops the entry on expiry or scope mismatch. It
 * compares the client id only when the caller supplies one.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Dramenex.Code.Server;

// Capabilidade efêmera que prova que o cliente ligado ao Relay WebSocket já
// autenticou o controle remoto no plano REST. Armazena apenas o SHA-256 do token
// em memória; o valor puro pertence exclusivamente à resposta daquela troca.
internal sealed record RemoteControlLeaseScope(
    string AccountId,
    string MachineId,
    string SessionId,
    string ResourceId,
    string SourceId = null
);

/// <summary>
/// Token is the raw value, returned once to the issuer; the store keeps only its hash.
/// </summary>
internal sealed record RemoteControlLease(string Token, DateTimeOffset ExpiresAt);

internal sealed class RemoteControlLeaseStore
{
    private const int MaxLeases = 4096;
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Keys are lowercase hex hashes, so ordinal comparison is exact.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lease> _leases = new(StringComparer.Ordinal);

    public RemoteControlLease Issue(RemoteControlLeaseScope scope, string clientId)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var now = DateTimeOffset.UtcNow;
        // A autorização idempotente renova a capacidade. Tokens anteriores do
        // mesmo escopo não podem sobreviver em paralelo e ampliar a janela.
        Revoke(scope);
        PruneExpired(now);
        // Runs before insertion and loops until the count is below 4096, leaving room for the new
        // lease.
        TrimToCapacity();
        var tokenBytes = RandomNumberGenerator.GetBytes(32);
        try
        {
            // 32 random bytes encode to a 44-character Base64 token.
            var token = Convert.ToBase64String(tokenBytes);
            var lease = new Lease(scope, clientId, now + Lifetime);
            _leases[Hash(token)] = lease;
            return new RemoteControlLease(token, lease.ExpiresAt);
        }
        finally
        {
            // Clears the raw bytes; the Base64 string returned to the caller is not cleared.
            CryptographicOperations.ZeroMemory(tokenBytes);
        }
    }

    public bool Validate(
        string token,
        RemoteControlLeaseScope scope,
        string clientId = null
    )
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;
        var key = Hash(token.Trim());
        if (!_leases.TryGetValue(key, out var lease))
            return false;
        // Record equality compares all five scope fields, including SourceId, and presenting a
        // token under the wrong scope removes that lease.
        if (lease.ExpiresAt <= DateTimeOffset.UtcNow || !lease.Scope.Equals(scope))
        {
            _leases.TryRemove(key, out _);
            return false;
        }
        // A blank clientId skips the client check; otherwise it must equal the stored id
        // ordinally, so a lease issued with a null client id fails any non-blank clientId.
        return string.IsNullOrWhiteSpace(clientId) || string.Equals(
            lease.ClientId,
            clientId,
            StringComparison.Ordinal
        );
    }

    public void Revoke(RemoteControlLeaseScope scope)
    {
        // Iterates a snapshot so entries can be removed during the loop.
        foreach (var entry in _leases.ToArray())
        {
            if (entry.Value.Scope.Equals(scope))
                _leases.TryRemove(entry.Key, out _);
        }
    }

    private void PruneExpired(DateTimeOffset now)
    {
        foreach (var entry in _leases.ToArray())
        {
            if (entry.Value.ExpiresAt <= now)
                _leases.TryRemove(entry.Key, out _);
        }
    }

    private void TrimToCapacity()
    {
        while (_leases.Count >= MaxLeases)
        {
            // Sorts all entries by expiry for each eviction, removing the lease closest to
            // expiring first.
            var oldest = _leases.OrderBy(pair => pair.Value.ExpiresAt).FirstOrDefault();
            if (oldest.Key is null || !_leases.TryRemove(oldest.Key, out _))
                break;
        }
    }

    private static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    private sealed record Lease(
        RemoteControlLeaseScope Scope,
        string ClientId,
        DateTimeOffset ExpiresAt
    );
}
