namespace Dramenex.Code.Server;

/// <summary>
/// Code-session authority renewal, mapped with the device-auth routes.
/// </summary>
internal static class CodeSessionAuthorityRenewalEndpoints
{
    // No route of its own: no client of this program calls a code-session authority renewal route.
    public static void Map(IEndpointRouteBuilder app) => ArgumentNullException.ThrowIfNull(app);
}
