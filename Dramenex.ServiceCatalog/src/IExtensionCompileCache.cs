using System.Security.Principal;
using Dramenex.ExtensionHost;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Compiles one WASM component under the shared compile-cache gate.
/// </summary>
public interface IExtensionCompileCache
{
    /// <summary>Compiles (or loads from cache) the component.</summary>
    Task<ExtensionCompileCacheResult> CompileAsync(
        ExtensionCompileCacheRequest request,
        CancellationToken ct = default);
}
