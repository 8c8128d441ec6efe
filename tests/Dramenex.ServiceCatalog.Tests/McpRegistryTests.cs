using System.Net;
using System.Text;
using Dramenex.ServiceCatalog;
using Xunit;

namespace Dramenex.ServiceCatalog.Tests;

/// <summary>
/// Checks that a Model Context Protocol registry entry maps to a module manifest, and that a server
/// whose packages include an oci entry is refused.
/// </summary>
public sealed class McpRegistryTests
{
    private const string Weather = """
        {"server":{"name":"io.example/weather","description":"Weather lookups","version":"1.2.0",
          "packages":[{"registryType":"npm","identifier":"@example/weather-mcp","version":"1.2.0",
            "environmentVariables":[{"name":"WEATHER_API_KEY","isRequired":true,"isSecret":true}]}]}}
        """;

    /// <summary>
    /// The oci package comes before an npm one. The test still expects a refusal whose error names
    /// oci, so the npm fallback must not rescue it.
    /// </summary>
    private const string Container = """
        {"server":{"name":"io.example/boxed","version":"0.1.0","packages":[{"registryType":"oci","identifier":"example/boxed"},{"registryType":"npm","identifier":"boxed"}]}}
        """;

    [Fact]
    public async Task Registry_entry_from_the_stand_in_maps_to_a_module_manifest_and_a_container_package_is_refused()
    {
        // The registry stand-in: the two version pages over loopback HTTP.
        using var listener = new HttpListener();
        var baseUrl = $"http://localhost:{CatalogPackageTests.FreePort()}/";
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener stops at dispose, and returning ends
                // the serving loop.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                // The server names contain a slash, which a client may send percent-encoded.
                // Unescaping lets either form match the literal paths below.
                var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
                var body = path == "/v0/servers/io.example/weather/versions/1.2.0" ? Weather
                    : path == "/v0/servers/io.example/boxed/versions/latest" ? Container : null;
                // Any path other than the two pages answers 404.
                if (body is null) context.Response.StatusCode = 404;
                else await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        using var registry = new McpRegistryClient(new HttpClient { BaseAddress = new Uri(baseUrl) });

        var server = await registry.GetServerAsync("io.example/weather", "1.2.0");
        var mapped = McpRegistryModuleMapper.TryMap(server);
        Assert.True(mapped.Succeeded, mapped.Error);
        var manifest = McpRegistryModuleMapper.BuildManifest(server, mapped.Contribution!);

        Assert.StartsWith("mcp.registry", manifest.Id);
        Assert.Equal("1.2.0", manifest.Version);
        Assert.Contains("capability.dramenex.agent.mcp.register", manifest.Permissions);
        var entry = manifest.Extensions!["contributes"].GetProperty("mcpServers")[0];
        Assert.Equal("npx", entry.GetProperty("command").GetString());
        Assert.Contains(entry.GetProperty("args").EnumerateArray(), arg => arg.GetString()!.StartsWith("@example/weather-mcp", StringComparison.Ordinal));
        Assert.Empty(new ModuleManifestValidator().Validate(manifest).Errors);

        // The empty version only reaches a page if it is requested as versions/latest, the sole
        // path served for boxed.
        var boxed = McpRegistryModuleMapper.TryMap(await registry.GetServerAsync("io.example/boxed", ""));
        Assert.False(boxed.Succeeded);
        Assert.Contains("oci", boxed.Error);
    }
}
