/*
 * Holds an outcome flag, a code string and an optional configuration.
 */
namespace Dramenex.Code.Server;

internal sealed record ContributionInvocationConfigurationResult(
    bool Ok,
    string Code,
    ContributionInvocationConfiguration? Configuration = null)
{
    /// <summary>
    /// Failures built here always leave Configuration null.
    /// </summary>
    public static ContributionInvocationConfigurationResult Fail(string code)
    {
        return new ContributionInvocationConfigurationResult(false, code);
    }
}
