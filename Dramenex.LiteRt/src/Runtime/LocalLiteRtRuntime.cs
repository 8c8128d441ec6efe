using Dramenex.CodeAgent.Providers;
using Dramenex.LiteRt.Models;

namespace Dramenex.LiteRt.Runtime;

/// <summary>
/// Opens an engine for an installed, verified model by id (the seam the local LiteRT transport
/// uses). Models run on the CPU backend.
/// </summary>
public sealed class LocalLiteRtRuntime : ILocalLiteRtRuntime
{
    private readonly LocalLiteRtModelStore _store;
    private readonly ILocalLiteRtEngineFactory _engineFactory;

    public LocalLiteRtRuntime(LocalLiteRtModelStore store, ILocalLiteRtEngineFactory engineFactory)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _engineFactory = engineFactory ?? throw new ArgumentNullException(nameof(engineFactory));
    }

    public async Task<ILocalLiteRtEngine> OpenAsync(
        string modelId,
        int contextTokenLimit,
        CancellationToken cancellationToken = default)
    {
        var model = await _store.GetVerifiedModelAsync(modelId, null, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Local model '{modelId}' is not installed or failed verification.");
        return await _engineFactory.OpenAsync(model.FullPath, LocalLiteRtBackend.Cpu, contextTokenLimit, cancellationToken)
            .ConfigureAwait(false);
    }
}

/// <summary>The catalog's models and their install status.</summary>
public sealed class LocalLiteRtModelService
{
    private readonly LocalLiteRtModelStore _store;
    private readonly ILocalLiteRtRuntime _runtime;

    public LocalLiteRtModelService(LocalLiteRtModelStore store, ILocalLiteRtRuntime runtime)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    public IReadOnlyList<LocalLiteRtModelDefinition> GetAvailableModels() => _store.Catalog.GetAll();

    /// <summary>"downloaded" when the pinned file is installed and verified, else "not_downloaded".</summary>
    public async Task<LocalLiteRtStatus> GetStatusAsync(string modelId, CancellationToken cancellationToken)
    {
        if (!_store.Catalog.TryGet(modelId, out var definition))
            throw new ArgumentException($"Unknown local model '{modelId}'.", nameof(modelId));
        var model = await _store.GetVerifiedModelAsync(modelId, definition, cancellationToken).ConfigureAwait(false);
        var length = new FileInfo(_store.GetModelPath(modelId)) is { Exists: true } file ? file.Length : 0;
        return new LocalLiteRtStatus(
            modelId,
            model is null ? "not_downloaded" : "downloaded",
            model?.ByteLength ?? Math.Min(length, definition.ByteLength),
            definition.ByteLength,
            definition.Sha256,
            nameof(LocalLiteRtBackend.Cpu).ToLowerInvariant(),
            string.Empty,
            model is null && length > 0 ? "The installed file does not match its pinned length and SHA-256." : string.Empty,
            DateTimeOffset.UtcNow);
    }
}
