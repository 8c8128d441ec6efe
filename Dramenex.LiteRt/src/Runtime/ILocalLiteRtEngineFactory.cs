/*
 * Opens an engine asynchronously for a model path, backend and context token limit, and the call
 * can be cancelled.
 */
using Dramenex.CodeAgent.Providers;

namespace Dramenex.LiteRt.Runtime;

public interface ILocalLiteRtEngineFactory
{
    Task<ILocalLiteRtEngine> OpenAsync(
        string modelPath,
        LocalLiteRtBackend backend,
        int contextTokenLimit,
        CancellationToken cancellationToken = default);
}
