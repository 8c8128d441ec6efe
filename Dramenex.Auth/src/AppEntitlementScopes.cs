/*
 * Names the two scope strings an app entitlement can carry: contribution and package.
 */
namespace Dramenex.Auth;

public static class AppEntitlementScopes
{
    public const string Contribution = "contribution";
    public const string Package = "package";
}
