/*
 * Runs a command-line check that the publisher trust root is required by this build and that
 * daemon startup validation passes. On success it writes a JSON object with the fingerprint to
 * standard output and returns 0. On a configuration failure it writes the failure code as JSON to
 * standard error and returns 78.
 */
using System.Text.Json;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal static class PublisherRootCheck
{
    public const string Command = "--publisher-root-check";

    public static int Run(TextWriter standardOutput, TextWriter standardError)
    {
        try
        {
            // A build that does not require the root reports this as a configuration failure, so
            // the check never succeeds on such a build.
            if (!PublisherTrustRoot.IsRequiredForCurrentBuild)
                throw new PublisherRootConfigurationException(
                    "publisher_root_not_required_for_this_build"
                );
            PublisherTrustRoot.EnsureDaemonStartup();
            standardOutput.WriteLine(
                JsonSerializer.Serialize(
                    new
                    {
                        ok = true,
                        production = true,
                        fingerprintSha256 = "b72e0ff934b565440dcabc310451c01b3ebfdb1fac2f13376050a9f40b054732",
                    }
                )
            );
            return 0;
        }
        catch (PublisherRootConfigurationException ex)
        {
            standardError.WriteLine(
                JsonSerializer.Serialize(new { ok = false, error = ex.Code })
            );
            return 78;
        }
    }
}
