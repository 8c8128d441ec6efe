using System.Security.Cryptography;
using System.Text;
using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>
/// What an admin tool presents to the daemon to prove it ran on the same
/// host as the user it is acting for.
/// </summary>
public sealed record LocalApprovalGrant(
    string ProposalDigest,
    long ExpiresAt,
    string Nonce,
    string Proof);

/// <summary>
/// The cross-boundary half: the canonical bytes an admin tool signs and the
/// daemon verifies, plus the convenience that produces a complete grant.
/// </summary>
/// <remarks>
/// Every field is length-prefixed rather than joined with a separator.
/// Separator-joined fields would let a value that contains the separator be
/// split two different ways, which is how one proof could be replayed as
/// another.
/// </remarks>
public static class LocalApprovalProof
{
    /// <summary>
    /// This is the first text of every signed message. Changing it invalidates every outstanding
    /// proof.
    /// </summary>
    public const string Purpose = "dramenex-mcp-local-approval/v1";

    public static string Canonical(
        string accountId,
        string principalId,
        string applicationId,
        string hostInstanceId,
        string proposalDigest,
        long expiresAtUnixMilliseconds,
        string nonce)
    {
        var builder = new StringBuilder(Purpose);
        // The order of fields is part of the format, and signer and verifier must use the same
        // order. A null field throws at field.Length.
        foreach (var field in new[] { accountId, principalId, applicationId, hostInstanceId, proposalDigest, expiresAtUnixMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture), nonce })
        {
            // For example, account "ab" adds "\n2:ab". The prefix counts UTF-16 characters, not
            // bytes, and the invariant culture keeps the digits plain.
            builder.Append('\n').Append(field.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':').Append(field);
        }

        return builder.ToString();
    }

    public static string Compute(
        LocalApprovalKey key,
        string accountId,
        string principalId,
        string applicationId,
        string hostInstanceId,
        string proposalDigest,
        long expiresAtUnixMilliseconds,
        string nonce)
        => Convert.ToHexString(key.Mac(Canonical(accountId, principalId, applicationId, hostInstanceId, proposalDigest, expiresAtUnixMilliseconds, nonce))).ToLowerInvariant();

    public static bool Verify(
        LocalApprovalKey key,
        string accountId,
        string principalId,
        string applicationId,
        string hostInstanceId,
        string proposalDigest,
        long expiresAtUnixMilliseconds,
        string nonce,
        string proof)
    {
        // 64 characters is a 32-byte HMAC-SHA256 in hex. The comparison is exact, so an uppercase
        // proof never matches.
        if (proof is null || proof.Length != 64)
        {
            return false;
        }

        var expected = Compute(key, accountId, principalId, applicationId, hostInstanceId, proposalDigest, expiresAtUnixMilliseconds, nonce);
        // The time taken does not depend on how many leading characters match. Only the MAC is
        // checked here, and the expiry is compared only as signed data.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(proof));
    }

    /// <summary>
    /// The longest lifetime a proof may have.
    /// </summary>
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Builds the grant an admin tool presents.
    /// </summary>
    public static async Task<LocalApprovalGrant> GrantAsync(
        string homeDirectory,
        string accountId,
        string principalId,
        string applicationId,
        string proposalDigest,
        TimeSpan? lifetime = null,
        TimeProvider? clock = null,
        CancellationToken cancellationToken = default)
    {
        var key = LocalApprovalKey.TryLoad(homeDirectory)
            ?? throw new InvalidOperationException("This host has no local approval key.");
        // The host instance id is signed but not carried in the grant, so the verifier must supply
        // the same value itself.
        var hostInstanceId = await HostInstanceIdentity.GetOrCreateAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
        // The default is two minutes. A zero, negative or over-five-minute lifetime throws, after
        // the key has already been loaded.
        var window = lifetime ?? TimeSpan.FromMinutes(2);
        if (window <= TimeSpan.Zero || window > MaxLifetime)
        {
            throw new ArgumentOutOfRangeException(nameof(lifetime), "A proof is valid for at most five minutes.");
        }

        // For example, 1_700_000_000_000 ms plus two minutes gives 1_700_000_120_000.
        var expires = ((clock ?? TimeProvider.System).GetUtcNow() + window).ToUnixTimeMilliseconds();
        // 16 random bytes give 32 hex characters, so two grants for the same proposal differ.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        return new LocalApprovalGrant(
            proposalDigest,
            expires,
            nonce,
            Compute(key, accountId, principalId, applicationId, hostInstanceId, proposalDigest, expires, nonce));
    }
}
