/*
 * Gets the invocation configuration for an installed contribution by asking the configuration
 * service to resolve it from the context's extension id, package digest and contribution id; a
 * failed resolution throws.
 */
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.Code.Server;

internal sealed class InstalledInvocationConfigurationReader : IInstalledInvocationConfigurationReader
{
    /// <summary>
    /// Invoked once per ReadAsync call to obtain the service.
    /// </summary>
    private readonly Func<ContributionConfigurationService> _service;

    public InstalledInvocationConfigurationReader(Func<ContributionConfigurationService> service)
    {
        _service = service;
    }

    public async Task<ContributionInvocationConfiguration> ReadAsync(
        ExtensionExecutionContext context,
        CancellationToken cancellationToken)
    {
        var result = await _service().ResolveExecutionConfigurationAsync(
            context,
            context.ExtensionId,
            context.PackageDigest,
            context.ContributionId,
            cancellationToken).ConfigureAwait(false);
        // A null configuration counts as failure even when Ok is true; the result's Code becomes
        // the exception message.
        if (!result.Ok || result.Configuration is null)
            throw new InvalidOperationException(result.Code);

        return result.Configuration;
    }
}
