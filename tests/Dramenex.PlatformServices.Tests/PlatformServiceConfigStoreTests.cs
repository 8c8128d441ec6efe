using Dramenex.ServiceCatalog;
using Xunit;

namespace Dramenex.PlatformServices.Tests;

public sealed class PlatformServiceConfigStoreTests
{
    [Fact]
    public void Save_leaves_a_config_json_it_cannot_parse_as_it_was()
    {
        var home = Directory.CreateTempSubdirectory("dramenex-cfg-").FullName;
        try
        {
            var configPath = Path.Combine(home, "config.json");
            const string config = """{"serverUrl": "http://cell.example.net", "autoUpdate": true,}""";
            File.WriteAllText(configPath, config);
            var schema = new ModuleConfigDeclaration { Fields = [new ModuleConfigField { Key = "screenServerPort" }] };

            Assert.ThrowsAny<System.Text.Json.JsonException>(() => new PlatformServiceConfigStore(home).Save("screen", schema,
                new Dictionary<string, string> { ["screenServerPort"] = "8080" }));

            Assert.Equal(config, File.ReadAllText(configPath));
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }
}
