/*
 * Entity classes for accounts, their per-account settings and the identities an account owns. The
 * database context maps these onto tables with check constraints and cascading deletes.
 */
namespace Dramenex.Cell.Db.Entities;

public class AuthAccount
{
    public string Id { get; set; } = null!;
    public DateTimeOffset CreatedAt { get; set; }

    public AuthAccountSettings Settings { get; set; } = null!;
    public List<AuthPrincipal> Principals { get; set; } = [];
    public List<AuthOwnedIdentity> OwnedIdentities { get; set; } = [];
}

public class AuthAccountSettings
{
    public string AccountId { get; set; } = null!;
    public int AccessTokenLifetimeMinutes { get; set; }
    public int RefreshTokenLifetimeDays { get; set; }
    public int ChallengeLifetimeMinutes { get; set; }

    public AuthAccount Account { get; set; } = null!;
}

public class AuthOwnedIdentity
{
    public string Id { get; set; } = null!;
    public string AccountId { get; set; } = null!;
    public string PrincipalId { get; set; } = null!;
    public AuthPrincipalKind PrincipalKind { get; set; }
    public AuthInitialCredentialKind InitialCredentialKind { get; set; }
    /// <summary>
    /// Stays null for an identity that has not been retired; once it is set, the database requires
    /// it to be no earlier than CreatedAt.
    /// </summary>
    public DateTimeOffset? RetiredAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    public AuthAccount Account { get; set; } = null!;
}
