using Xunit;
using System.Net;
using System.Text;
using System.Text.Json;
using Dramenex.Daemon.Rpc;
using Dramenex.Daemon.Sessions;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.Daemon.Tests;

public class MachineRpcTests
{
    [Fact]
    public async Task RefreshServedModels_AnswersThroughTheMachineRpc()
    {
        var rpc = new RpcHandlerManager("machine-1", new byte[32], NullLogger.Instance);
        // The list holds "auto" and a copy of gpt-a that differs only in case. The answer keeps
        // only gpt-a and gpt-b, the first spelling of the duplicate.
        var models = new ModelsServer("""{"data":[{"id":"gpt-a"},{"id":"auto"},{"id":"GPT-A"},{"id":"gpt-b"}]}""");
        RefreshModelsRpcRouter.Install(
            rpc,
            models,
            _ => Task.FromResult(("http://proxy.invalid/v1/", "key-1")),
            configuredModel: "fallback",
            NullLogger.Instance);

        var ack = await rpc.HandlePlainRequestAsync(RefreshModelsRpcRouter.Method, JsonDocument.Parse("{}").RootElement);

        Assert.True(ack.GetProperty("ok").GetBoolean());
        Assert.Equal(["gpt-a", "gpt-b"], ack.GetProperty("models").EnumerateArray().Select(m => m.GetProperty("value").GetString()));
        Assert.Equal("http://proxy.invalid/v1/models", models.LastUri?.ToString());
        // An unknown method throws InvalidOperationException rather than answering with an error.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            rpc.HandlePlainRequestAsync("noSuchMethod", JsonDocument.Parse("{}").RootElement));
    }

    private sealed class ModelsServer(string body) : HttpMessageHandler, IHttpClientFactory
    {
        public Uri? LastUri { get; private set; }

        /// <summary>
        /// disposeHandler false lets every client share this handler, so disposing a client does
        /// not dispose it and LastUri stays readable.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            LastUri = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            });
        }
    }
}
