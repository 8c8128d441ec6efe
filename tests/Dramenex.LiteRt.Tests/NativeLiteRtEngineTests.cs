using System.Security.Cryptography;
using Dramenex.CodeAgent.Providers;
using Dramenex.LiteRt.Models;
using Dramenex.LiteRt.Native;
using Dramenex.LiteRt.Runtime;
using Xunit;

namespace Dramenex.LiteRt.Tests;

public sealed class NativeLiteRtEngineTests : IDisposable
{
    private const string ModelId = "stand-in-model";
    private readonly string _home = Directory.CreateTempSubdirectory("dramenex-litert-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    /// <summary>Installs a model file and a catalog pinning its length and SHA-256.</summary>
    private LocalLiteRtRuntime InstallModel(byte[] pinnedContent, byte[] installedContent)
    {
        // Length and SHA-256 come from pinnedContent only, so installing different bytes must fail
        // verification.
        var definition = new LocalLiteRtModelDefinition(ModelId, "Stand-in", pinnedContent.Length,
            Convert.ToHexStringLower(SHA256.HashData(pinnedContent)), new Uri("https://models.invalid/stand-in"), 512);
        var store = new LocalLiteRtModelStore(_home, new LocalLiteRtModelCatalog([definition]));
        Directory.CreateDirectory(store.ModelDirectory);
        File.WriteAllBytes(store.GetModelPath(ModelId), installedContent);
        var factory = new NativeLiteRtEngineFactory(new NativeLiteRtOptions
        {
            LibraryPath = Path.Combine(AppContext.BaseDirectory, "libLiteRtLm.so")
        });
        return new LocalLiteRtRuntime(store, factory);
    }

    [Fact]
    public async Task Runtime_opens_verified_model_on_native_library_and_streams_answer()
    {
        var runtime = InstallModel("model-bytes"u8.ToArray(), "model-bytes"u8.ToArray());
        using var engine = await runtime.OpenAsync(ModelId, 512);
        // One token per word is expected here: four words give 4.
        Assert.Equal(4, await engine.CountTokensAsync("count these four words"));

        var tokens = new List<LocalLiteRtToken>();
        await foreach (var token in engine.GenerateAsync("stream this short answer", 16))
            tokens.Add(token);
        // Tokens carry their own leading spaces (" two"), so joining them rebuilds the prompt
        // exactly.
        Assert.Equal("stream this short answer", string.Concat(tokens.Select(t => t.Text)));
        Assert.DoesNotContain(tokens, t => t.IsTruncated);

        // At the output limit the engine ends with an empty truncation trailer.
        tokens.Clear();
        // A limit of 2 against four words gives two text tokens, then an empty trailer flagged
        // IsTruncated.
        await foreach (var token in engine.GenerateAsync("one two three four", 2))
            tokens.Add(token);
        Assert.Equal(["one", " two", ""], tokens.Select(t => t.Text));
        Assert.True(tokens[^1].IsTruncated);
    }

    [Fact]
    public async Task Runtime_refuses_model_file_that_does_not_match_its_pin()
    {
        // The pin covers "model-bytes" but "other-bytes" is installed, so opening must throw.
        var runtime = InstallModel("model-bytes"u8.ToArray(), "other-bytes"u8.ToArray());
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.OpenAsync(ModelId, 512));
        Assert.Contains("failed verification", error.Message);
    }
}
