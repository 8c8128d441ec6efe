namespace Dramenex.LiteRt.Native;

/// <summary>
/// Represents native litert model metadata.
/// </summary>
/// <param name="IsLanguageModel">Whether the model is a language model.</param>
/// <param name="MaximumContextTokens">Maximum context tokens.</param>
/// <param name="IsDynamicContext">Whether context length is dynamic.</param>
/// <param name="SupportsFunctionCalling">Whether the model supports function calling.</param>
public sealed record NativeLiteRtModelMetadata(
    bool IsLanguageModel,
    uint MaximumContextTokens,
    bool IsDynamicContext,
    bool SupportsFunctionCalling)
{
    /// <summary>
    /// Internal, so it is visible only inside this assembly; as a const its value is compiled into
    /// each place that uses it.
    /// </summary>
    internal const int LanguageModelType = 1;
}
