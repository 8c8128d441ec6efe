using Dramenex.Code.Server;
using Xunit;

namespace Dramenex.Code.Server.Tests;

public sealed class ProviderTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("dramenex-provider-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public void LlmProviderListServesBuiltInsWithVerifiedFamilyAssetsAndSavedModels()
    {
        var registry = new InstalledLlmProviderRegistry(_home, true);

        var anthropic = registry.FindProvider("Anthropic");
        Assert.NotNull(anthropic);
        Assert.Equal("built-in", anthropic.Origin);
        Assert.Contains(registry.ListFamilies(), family => family.Id == anthropic.FamilyId);
        var family = registry.ListFamilies().Single(family => family.Id == anthropic.FamilyId);
        var asset = registry.FindVerifiedFamilyAssetByDigest(family.Branding.ColorPng.Digest);
        Assert.Equal("image/png", asset?.MediaType);

        Assert.True(registry.WriteUserModels(anthropic.Id, [" claude-x ", "claude-x", ""]));
        Assert.Equal(["claude-x"], registry.ReadUserModels(anthropic.Id));
        Assert.Empty(new InstalledLlmProviderRegistry(_home, false).ListProviders());
    }
}
