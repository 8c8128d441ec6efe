using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.ML.Tokenizers;

namespace Dramenex.CodeAgent.Runtime.Compaction;

/// <summary>
/// Character-estimate fallback ported from MAF
/// (<c>Microsoft.Agents.AI/Compaction/CharacterEstimatorTokenizer.cs</c>):
/// <c>Math.Max(1, text.Length * 1000 / 3500)</c>. Rounds shorter inputs to
/// the floor and applies a per-character weight calibrated against
/// typical English + JSON content. Used when the configured tokenizer
/// fails to load (e.g. <c>o200k_base</c> when the offline bundle isn't
/// next to the runtime assembly).
/// </summary>
public sealed class CharacterEstimatorTokenizer : ITokenizer
{
    /// <summary>
    /// The estimate is about 3.5 characters per token, floored, with a minimum of 1. Seven
    /// characters give 2, three give 1, and null gives 1.
    /// </summary>
    public int CountTokens(string text) => Math.Max(1, (text?.Length ?? 0) * 1000 / 3500);
}

/// <summary>
/// o200k_base tokenizer via Microsoft.ML.Tokenizers'
/// <see cref="TiktokenTokenizer"/>. The encoding bundle is loaded lazily
/// on first <see cref="CountTokens"/> call and cached thereafter; if the
/// .tiktoken pair is missing from the runtime output the constructor
/// fails (once) and every subsequent call falls through to
/// <see cref="CharacterEstimatorTokenizer"/> so the rest of the loop
/// stays working.
///
/// Microsoft.ML.Tokenizers v3.x's packaged <c>Cl100kBaseTokenizerData</c>
/// / <c>O200kBaseTokenizerData</c> are NuGet contentFiles
/// (<c>PreserveNewest</c>) that don't flow through to downstream
/// consumers of the ML.Tokenizers package. The .tiktoken rank files are
/// instead copied into the runtime output via the <c>CopyO200kEncoding</c>
/// MSBuild target in the csproj; the offline-restored source data lives
/// at <c>%USERPROFILE%\.nuget\offlinepackages\</c>.
/// </summary>
public sealed class TiktokenizerAdapter : ITokenizer
{
    private const string EncodingName = "o200k_base";

    private readonly ILogger _logger;
    private readonly CharacterEstimatorTokenizer _fallback = new();
    private readonly object _gate = new();

    private TiktokenTokenizer? _inner;
    private bool _initialized;
    private bool _degraded;

    public TiktokenizerAdapter(ILogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    public int CountTokens(string text)
    {
        // This matches the estimator's floor of 1 for empty input and avoids loading the encoding.
        if (string.IsNullOrEmpty(text)) return 1;

        var inner = GetTokenizer();
        if (inner is null) return _fallback.CountTokens(text);

        try
        {
            // The minimum of 1 keeps both paths agreeing that any text costs at least one token.
            return Math.Max(1, inner.CountTokens(text));
        }
        catch (Exception ex)
        {
            // Only this call falls back. _inner is kept, so the next call tries the tokenizer
            // again.
            DegradeOnce(ex, "counting tokens");
            return _fallback.CountTokens(text);
        }
    }

    private TiktokenTokenizer? GetTokenizer()
    {
        // Once initialisation has been attempted, this fast path skips the lock.
        if (_initialized) return _inner;

        lock (_gate)
        {
            // The flag is rechecked under the lock so only one thread tries to create the
            // tokenizer.
            if (_initialized) return _inner;

            try
            {
                _inner = TiktokenTokenizer.CreateForEncoding(EncodingName);
            }
            catch (Exception ex)
            {
                DegradeOnce(ex, "initializing o200k_base tokenizer");
                _inner = null;
            }
            finally
            {
                // This is set even when creation fails, so loading is tried once and later calls
                // get null and use the estimator.
                _initialized = true;
            }

            return _inner;
        }
    }

    private void DegradeOnce(Exception ex, string phase)
    {
        // Each instance logs one warning, whichever phase fails first.
        if (_degraded) return;
        _degraded = true;
        _logger.LogWarning(ex,
            "TiktokenizerAdapter failed while {Phase}; falling back to the character-estimate tokenizer for the rest of this process.",
            phase);
    }
}
