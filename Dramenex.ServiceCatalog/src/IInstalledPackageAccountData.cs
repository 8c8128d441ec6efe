using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Wire;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.ServiceCatalog;

/// <summary>Deletes package-owned durable account namespaces after package removal.</summary>
public interface IInstalledPackageAccountData
{
    /// <summary>Deletes all owned state, checkpoint, and receipt rows for the package.</summary>
    Task<int> DeleteAsync(
        string packageId,
        CancellationToken cancellationToken = default);
}
