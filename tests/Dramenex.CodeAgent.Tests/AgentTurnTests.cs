using Dramenex.CodeAgent.Cli;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Stubs.Llm;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Xunit;

namespace Dramenex.CodeAgent.Tests;

public sealed class AgentTurnTests
{
    [Fact]
    public async Task Agent_turn_calls_read_tool_through_chat_completions_and_answers_from_its_result()
    {
        using var provider = new ChatCompletionsStandIn();
        var workspace = Directory.CreateTempSubdirectory("dramenex-agent-").FullName;
        try
        {
            await File.WriteAllTextAsync(Path.Combine(workspace, "notes.txt"), "alpha beta gamma");
            var readFile = AIFunctionFactory.Create(
                (string path) => File.ReadAllText(Path.Combine(workspace, path)),
                "read_file",
                "Reads a file of the workspace.");
            using var http = new HttpClient();
            var chatClient = new CliProxyChatClient(new CliProxyClient(http, provider.BaseUrl), "stand-in-model");
            var agent = new ChatClientAgent(chatClient, instructions: "You are a coding agent.", tools: [readFile]);

            var text = new System.Text.StringBuilder();
            await foreach (var update in agent.RunStreamingAsync("Please read notes.txt"))
                text.Append(update.Text);

            Assert.Equal("Tool result: alpha beta gamma", text.ToString());
            // Two provider requests are expected: the first offers the read_file tool, and the
            // second carries the tool result and produces the final text.
            Assert.Equal(2, provider.Requests.Count);
            Assert.True((bool?)provider.Requests[0]["stream"]);
            Assert.Equal("read_file", (string?)provider.Requests[0]["tools"]![0]!["function"]!["name"]);
            // The tool result must arrive as the last message of the follow-up request, with role
            // "tool" and the file text unchanged.
            var toolMessage = provider.Requests[1]["messages"]!.AsArray().Last()!;
            Assert.Equal("tool", (string?)toolMessage["role"]);
            Assert.Equal("alpha beta gamma", (string?)toolMessage["content"]);
        }
        finally
        {
            // Recursive, because notes.txt is still in the directory.
            Directory.Delete(workspace, recursive: true);
        }
    }
}
