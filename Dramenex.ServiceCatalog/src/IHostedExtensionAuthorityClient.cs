using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Dramenex.Contracts;

namespace Dramenex.ServiceCatalog;

/// <summary>Bounded authority check for the exact package and grant being delegated.</summary>
public interface IHostedExtensionAuthorityClient
{
    /// <summary>Checks whether the principal is still entitled for one package invocation.</summary>
    Task<HostedExtensionAuthorityDecision> CheckAsync(
        HostedExtensionAuthorityRequest request,
        CancellationToken cancellationToken = default);
}
