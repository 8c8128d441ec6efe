using Dramenex.CodeAgent.Runtime.Compaction;
using Microsoft.Extensions.AI;
using Xunit;

namespace Dramenex.CodeAgent.Tests;

public sealed class CompactionTests
{
    [Fact]
    public void Tokenizer_counts_with_o200k_encoding()
    {
        // The character estimator would give 3 for this text; o200k_base gives 2.
        Assert.Equal(2, new TiktokenizerAdapter().CountTokens("hello world"));
    }

    [Fact]
    public async Task Default_pipeline_shrinks_long_history_under_its_token_budget()
    {
        var tokenizer = new TiktokenizerAdapter();
        var history = new List<ChatMessage> { new(ChatRole.System, "You are a coding agent.") };
        for (var i = 0; i < 40; i++)
        {
            history.Add(new ChatMessage(ChatRole.User, $"Step {i}: read file {i}."));
            history.Add(new ChatMessage(ChatRole.Assistant, [new FunctionCallContent($"call_{i}", "read_file", new Dictionary<string, object?> { ["path"] = $"f{i}.txt" })]));
            // Each tool result repeats one word 200 times, so the 160-message history is far over
            // the 2,000-token budget.
            history.Add(new ChatMessage(ChatRole.Tool, [new FunctionResultContent($"call_{i}", string.Join(' ', Enumerable.Repeat($"line{i}", 200)))]));
            history.Add(new ChatMessage(ChatRole.Assistant, $"File {i} read."));
        }
        const int budget = 2_000;
        int Tokens(IEnumerable<ChatMessage> messages) => messages.Sum(m => tokenizer.CountTokens(MessageText(m)));
        Assert.True(Tokens(history) > budget);

        var result = await new Compactor(DefaultCompactionPipeline.Create(tokenizer, budget), tokenizer).ApplyAsync(history);

        Assert.True(result.PostCount < result.PreCount);
        Assert.True(Tokens(result.Projected) <= budget, $"{Tokens(result.Projected)} tokens left");
        Assert.Equal(ChatRole.System, result.Projected[0].Role);
        // Compaction must keep the system prompt first and the newest assistant reply last.
        Assert.Equal("File 39 read.", result.Projected[^1].Text);
    }

    /// <summary>
    /// Only plain text, tool-result text and call names are measured; call arguments never count
    /// towards the budget check.
    /// </summary>
    private static string MessageText(ChatMessage message) => string.Concat(message.Contents.Select(content => content switch
    {
        TextContent text => text.Text,
        FunctionResultContent result => result.Result?.ToString(),
        FunctionCallContent call => call.Name,
        _ => null
    }));
}
