namespace Dramenex.Daemon.Auth;

/// <summary>
/// The account the daemon acts for. With a trusted machine-membership account, local memory is
/// written only for a token of exactly that account; without one, the token's own account is used.
/// Null means no account may be written for.
/// </summary>
public sealed class DaemonAccountContext(string? trustedAccountId)
{
    public string? TrustedAccountId { get; } = string.IsNullOrWhiteSpace(trustedAccountId) ? null : trustedAccountId;

    public string? ResolveMemoryAccountId(CoreAuthTokenContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (string.IsNullOrWhiteSpace(context.AccountId))
        {
            return null;
        }

        if (TrustedAccountId is null)
        {
            return context.AccountId;
        }

        return string.Equals(context.AccountId, TrustedAccountId, StringComparison.Ordinal)
            ? TrustedAccountId
            : null;
    }
}
