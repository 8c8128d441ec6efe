/*
 * Seven lifecycle strings for a package digest: missing, staged, active, superseded, revoked,
 * disabled and quarantined.
 */
namespace Dramenex.Auth;

public static class PackageDigestLifecycles
{
    public const string Missing = "missing";
    public const string Staged = "staged";
    public const string Active = "active";
    public const string Superseded = "superseded";
    public const string Revoked = "revoked";
    /// <summary>
    /// Disabled and Quarantined use the same text as InstalledApplicationLifecycles but belong to a
    /// separate class.
    /// </summary>
    public const string Disabled = "disabled";
    public const string Quarantined = "quarantined";
}
