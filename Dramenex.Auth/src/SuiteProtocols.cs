/*
 * Protocol identifiers for the suite shell and the platform, each ending in a v1 suffix.
 */
namespace Dramenex.Auth;

public static class SuiteProtocols
{
    public const string Shell = "suite.shell.v1";
    public const string Platform = "platform.protocol.v1";
}
