using Dramenex.CodeAgent.Providers;
using Dramenex.LiteRt.Native;

namespace Dramenex.LiteRt.Runtime;

/// <summary>Whether the native LiteRT-LM library could be loaded on this host, and from where.</summary>
public sealed record NativeLiteRtAvailability(bool Available, string? LibraryPath, string? Reason);

/// <summary>Opens <see cref="NativeLiteRtEngine"/> instances from the pinned native library.</summary>
public sealed class NativeLiteRtEngineFactory : ILocalLiteRtEngineFactory
{
    private readonly NativeLiteRtOptions? _nativeOptions;

    public NativeLiteRtEngineFactory(NativeLiteRtOptions? nativeOptions = null)
    {
        _nativeOptions = nativeOptions;
    }

    /// <summary>Loading the model is blocking native work, so it runs on the thread pool.</summary>
    public Task<ILocalLiteRtEngine> OpenAsync(
        string modelPath,
        LocalLiteRtBackend backend,
        int contextTokenLimit,
        CancellationToken cancellationToken = default)
    {
        var nativeBackend = backend switch
        {
            LocalLiteRtBackend.Cpu => NativeLiteRtBackend.Cpu,
            LocalLiteRtBackend.Gpu => NativeLiteRtBackend.Gpu,
            _ => throw new ArgumentOutOfRangeException(nameof(backend))
        };
        return Task.Run<ILocalLiteRtEngine>(
            () => NativeLiteRtEngine.Open(modelPath, nativeBackend, contextTokenLimit, _nativeOptions),
            cancellationToken);
    }

    /// <summary>Loads and releases the library once to report whether it is usable.</summary>
    public NativeLiteRtAvailability GetAvailability()
    {
        try
        {
            using var api = NativeLiteRtApi.Load(_nativeOptions);
            return new NativeLiteRtAvailability(true, api.LibraryPath, null);
        }
        catch (NativeLiteRtException exception)
        {
            return new NativeLiteRtAvailability(false, exception.LibraryPath, exception.Message);
        }
    }
}
