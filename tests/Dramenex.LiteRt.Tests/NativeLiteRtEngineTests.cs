using Dramenex.CodeAgent.Providers;
using Dramenex.LiteRt.Native;
using Xunit;

namespace Dramenex.LiteRt.Tests;

public sealed class NativeLiteRtEngineTests
{
    private static NativeLiteRtEngine OpenStandIn(out string modelPath)
    {
        modelPath = Path.GetTempFileName();
        return NativeLiteRtEngine.Open(modelPath, NativeLiteRtBackend.Cpu, 512,
            new NativeLiteRtOptions { LibraryPath = Path.Combine(AppContext.BaseDirectory, "libLiteRtLm.so") });
    }

    [Fact]
    public async Task Engine_loads_library_and_streams_answer_with_truncation_trailer()
    {
        using var engine = OpenStandIn(out var modelPath);
        try
        {
            Assert.True(engine.ModelMetadata.IsLanguageModel);
            Assert.Equal(4, await engine.CountTokensAsync("count these four words"));

            var tokens = new List<LocalLiteRtToken>();
            await foreach (var token in engine.GenerateAsync("stream this short answer", 16))
                tokens.Add(token);
            Assert.Equal("stream this short answer", string.Concat(tokens.Select(t => t.Text)));
            Assert.DoesNotContain(tokens, t => t.IsTruncated);

            tokens.Clear();
            await foreach (var token in engine.GenerateAsync("one two three four", 2))
                tokens.Add(token);
            Assert.Equal(["one", " two", ""], tokens.Select(t => t.Text));
            Assert.True(tokens[^1].IsTruncated);
        }
        finally
        {
            File.Delete(modelPath);
        }
    }

    [Fact]
    public void Open_rejects_context_over_model_maximum()
    {
        var modelPath = Path.GetTempFileName();
        try
        {
            var error = Assert.Throws<NativeLiteRtException>(() => NativeLiteRtEngine.Open(modelPath, NativeLiteRtBackend.Cpu, 100_000,
                new NativeLiteRtOptions { LibraryPath = Path.Combine(AppContext.BaseDirectory, "libLiteRtLm.so") }));
            Assert.Contains("at most", error.Message);
        }
        finally
        {
            File.Delete(modelPath);
        }
    }
}
