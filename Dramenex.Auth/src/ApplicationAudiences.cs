/*
 * Lists three audience strings: public client, daemon control and internal service.
 */
namespace Dramenex.Auth;

public static class ApplicationAudiences
{
    public const string PublicClient = "public-client";
    public const string DaemonControl = "daemon-control";
    public const string InternalService = "internal-service";
}
