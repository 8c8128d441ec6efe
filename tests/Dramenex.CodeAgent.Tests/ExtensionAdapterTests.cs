using System.Text.Json;
using Dramenex.CodeAgent.Runtime;
using Dramenex.CodeAgent.Runtime.Middleware;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.AI;
using Xunit;

namespace Dramenex.CodeAgent.Tests;

public sealed class ExtensionAdapterTests
{
    // A stdio adapter process: answers each request line with the last message upper-cased, then a done event.
    private const string Adapter = """
import sys, json
for line in sys.stdin:
    req = json.loads(line)
    text = req["messages"][-1]["content"].upper()
    print(json.dumps({"delta": req["model"] + ":" + text, "done": False}), flush=True)
    print(json.dumps({"done": True, "finishReason": "length", "inputTokens": len(req["messages"]), "outputTokens": len(text)}), flush=True)
""";

    [Fact]
    public async Task ChatRunsThroughTheExtensionAdapterProcess()
    {
        using var client = new ExtensionProxyChatClient(
            new AdapterProcessConfig("python3", ["-c", Adapter], new Dictionary<string, string>()), "adapter-model");

        var first = await client.GetResponseAsync([new ChatMessage(ChatRole.User, "hello")]);
        // ModelId in the options replaces "adapter-model" for this call only, which the "other:"
        // prefix below shows.
        var second = await client.GetResponseAsync([new ChatMessage(ChatRole.System, "s"), new ChatMessage(ChatRole.User, "again")],
            new ChatOptions { ModelId = "other" });

        Assert.Equal("adapter-model:HELLO", first.Text);
        // The adapter's "length" finish reason must map to ChatFinishReason.Length.
        Assert.Equal(ChatFinishReason.Length, first.FinishReason);
        Assert.Equal("other:AGAIN", second.Text);
        // 2 input tokens (two messages) plus 5 output tokens ("AGAIN") gives 7.
        Assert.Equal(7, second.Usage?.TotalTokenCount);
    }

    [Fact]
    public async Task MiddlewarePatchesTheProviderRequestAndABlockingFailureStopsIt()
    {
        var factory = new InstalledMessageMiddlewarePipelineFactory(
            (_, _) => Task.FromResult<IReadOnlyList<InstalledMessageMiddleware>>([Middleware("redact", 1, MessageMiddlewareFailurePolicy.Continue)]),
            new Guest());
        var pipeline = factory.Create(new ExtensionExecutionContext("acct", "s1", null, new Dictionary<string, string>()));
        var conversation = new MessageMiddlewareConversation([
            new MessageMiddlewareMessage("m1", "user", [new MessageMiddlewarePart("p1", "text", "my secret")], false)]);

        await pipeline.RefreshAsync(default);
        var result = await pipeline.BeforeProviderRequestAsync(conversation, default);

        // Only the word "secret" is patched. The patch is addressed by message id and part id, so
        // "my " is kept.
        Assert.Equal("my [redacted]", result.Transformed.Messages[0].Parts[0].Text);
        // One installed middleware gives exactly one audit entry.
        Assert.Equal("succeeded", Assert.Single(result.Audit).Outcome);

        var blocking = new InstalledMessageMiddlewarePipeline(new ExtensionExecutionContext("acct", "s1", null, new Dictionary<string, string>()),
            [Middleware("broken", 1, MessageMiddlewareFailurePolicy.Block)], new Guest());
        // With the Block policy, a guest that throws (any id but "redact") stops the request with
        // MessageMiddlewareBlockedException and code "guest_failed".
        var error = await Assert.ThrowsAsync<MessageMiddlewareBlockedException>(() => blocking.BeforeProviderRequestAsync(conversation, default).AsTask());
        Assert.Equal("guest_failed", error.FailureCode);
    }

    /// <summary>
    /// Both tests use order 1 and register for BeforeProviderRequest only.
    /// </summary>
    private static InstalledMessageMiddleware Middleware(string id, int order, MessageMiddlewareFailurePolicy policy) => new(
        "pkg", id, "component", "1.0.0", "sha256:00", [MessageMiddlewareOperation.BeforeProviderRequest], order, policy, 1000, 65536,
        new HashSet<string>());

    /// <summary>Stand-in for the WASM guest: "redact" replaces the word "secret" in every text part; anything else fails.</summary>
    private sealed class Guest : IMessageMiddlewareGuestInvoker
    {
        /// <summary>
        /// The preparation holds nothing, so disposing it does nothing.
        /// </summary>
        public ValueTask<IAsyncDisposable> PrepareAsync(InstalledMessageMiddleware contribution, MessageMiddlewareOperation operation,
            ExtensionExecutionContext context, CancellationToken cancellationToken) => ValueTask.FromResult<IAsyncDisposable>(new Nothing());

        public ValueTask<JsonElement> InvokeAsync(InstalledMessageMiddleware contribution, MessageMiddlewareOperation operation, JsonElement request,
            ExtensionExecutionContext context, CancellationToken cancellationToken, IAsyncDisposable? preparation = null)
        {
            if (contribution.ContributionId != "redact") throw new InvalidOperationException("guest trapped");
            // Web options are needed so the guest reads the camelCase JSON the pipeline sends.
            var conversation = request.GetProperty("conversation").Deserialize<MessageMiddlewareConversation>(JsonSerializerOptions.Web)!;
            // A part without "secret" gets no patch, so an empty patch list leaves the
            // conversation unchanged.
            var patches = conversation.Messages.SelectMany(m => m.Parts.Where(p => p.Text?.Contains("secret") == true)
                .Select(p => new MessageMiddlewareTextPatch(m.Id, p.Id, p.Text!.Replace("secret", "[redacted]"))));
            return ValueTask.FromResult(JsonSerializer.SerializeToElement(new MessageMiddlewareResponse(patches.ToArray()), JsonSerializerOptions.Web));
        }
    }

    private sealed class Nothing : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
