/*
 * Resolves an application installed on a host instance into a verified launch target,
 * asynchronously.
 */
namespace Dramenex.Auth;

public interface IInstalledApplicationLaunchResolver
{
    Task<VerifiedInstalledLaunchTarget> ResolveAsync(
        string hostInstanceId,
        string applicationId,
        CancellationToken cancellationToken = default);
}
