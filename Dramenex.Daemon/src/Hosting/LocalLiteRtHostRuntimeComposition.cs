/*
 * Registers the local model runtime around one home directory. The model store is rooted at that
 * directory, the runtime combines the store with the native engine factory, and the model service
 * combines the store and the runtime. Every registration uses TryAddSingleton, so anything
 * registered earlier for a service type is kept.
 */
using Dramenex.CodeAgent.Providers;
using Dramenex.LiteRt.Models;
using Dramenex.LiteRt.Native;
using Dramenex.LiteRt.Runtime;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Dramenex.Daemon.Hosting;

public static class LocalLiteRtHostRuntimeComposition
{
    /// <summary>
    /// Must match the variable name read in AddDramenexDaemonCore.
    /// </summary>
    public const string HostHomeDirectoryEnvironmentVariable =
        "DRAMENEX_LITERT_HOST_HOME_DIR";

    public static void Add(IServiceCollection services, string hostHomeDirectory)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(hostHomeDirectory);
        // Relative paths are made absolute against the current working directory when this runs.
        // Later changes to the working directory therefore do not move the store.
        var fullHome = Path.GetFullPath(hostHomeDirectory);
        services.TryAddSingleton(new LocalLiteRtHostHomeDirectory(fullHome));
        services.TryAddSingleton(
            sp => new LocalLiteRtModelStore(
                sp.GetRequiredService<LocalLiteRtHostHomeDirectory>().Path));
        services.TryAddSingleton(
            _ => new NativeLiteRtEngineFactory(nativeOptions: null));
        // The interface resolves to the same engine factory singleton as the concrete type.
        services.TryAddSingleton<ILocalLiteRtEngineFactory>(
            sp => sp.GetRequiredService<NativeLiteRtEngineFactory>());
        services.TryAddSingleton<ILocalLiteRtRuntime>(
            sp => new LocalLiteRtRuntime(
                sp.GetRequiredService<LocalLiteRtModelStore>(),
                sp.GetRequiredService<ILocalLiteRtEngineFactory>()));
        services.TryAddSingleton(
            sp => new LocalLiteRtModelService(
                sp.GetRequiredService<LocalLiteRtModelStore>(),
                sp.GetRequiredService<ILocalLiteRtRuntime>()));
    }
}
