using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// The Qwen chat template for raw-prompt local models: ChatML turns
/// (<c>&lt;|im_start|&gt;role … &lt;|im_end|&gt;</c>), tool declarations in a <c>&lt;tools&gt;</c>
/// block of the system turn, tool calls as <c>&lt;tool_call&gt;{"name":…,"arguments":…}&lt;/tool_call&gt;</c>
/// and tool results as <c>&lt;tool_response&gt;</c> in a user turn. The stream parser hides
/// <c>&lt;think&gt;</c> and tool-call blocks from the visible text and collects the calls.
/// </summary>
internal static class LocalLiteRtQwenProtocol
{
    private const string ToolCallOpen = "<tool_call>";
    private const string ToolCallClose = "</tool_call>";
    private const string ThinkOpen = "<think>";
    private const string ThinkClose = "</think>";

    internal sealed record ToolCall(string CallId, string Name, IDictionary<string, object?> Arguments);

    internal sealed record ParsedResponse(string Text, IReadOnlyList<ToolCall> ToolCalls);

    public static string FormatPrompt(
        IEnumerable<ChatMessage> messages,
        IList<AITool>? tools,
        bool requireToolCall,
        string? requiredFunctionName)
    {
        var list = messages.ToList();
        var prompt = new StringBuilder();
        // All system messages are merged into one system turn. Blank ones are dropped.
        var system = string.Join("\n\n", list.Where(m => m.Role == ChatRole.System).Select(m => m.Text).Where(t => !string.IsNullOrWhiteSpace(t)));
        var declarations = tools?.OfType<AIFunctionDeclaration>()
            .Where(tool => requiredFunctionName is null || tool.Name == requiredFunctionName)
            .ToList() ?? [];
        if (declarations.Count > 0)
        {
            // The tools block follows the existing system text inside the same system turn.
            var toolText = new StringBuilder(system.Length > 0 ? system + "\n\n" : string.Empty);
            toolText.Append("# Tools\n\nYou may call one or more functions to assist with the user query.\n\n");
            toolText.Append("You are provided with function signatures within <tools></tools> XML tags:\n<tools>\n");
            foreach (var tool in declarations)
                toolText.Append(JsonSerializer.Serialize(new
                {
                    type = "function",
                    function = new { name = tool.Name, description = tool.Description, parameters = tool.JsonSchema }
                })).Append('\n');
            toolText.Append("</tools>\n\nFor each function call, return a json object with function name and arguments within <tool_call></tool_call> XML tags:\n");
            toolText.Append("<tool_call>\n{\"name\": <function-name>, \"arguments\": <args-json-object>}\n</tool_call>");
            if (requiredFunctionName is not null)
                toolText.Append($"\n\nCall the function {JsonSerializer.Serialize(requiredFunctionName)} now.");
            else if (requireToolCall)
                toolText.Append("\n\nAnswer with a function call, not plain text.");
            system = toolText.ToString();
        }
        if (system.Length > 0)
            prompt.Append("<|im_start|>system\n").Append(system).Append("<|im_end|>\n");

        foreach (var message in list.Where(m => m.Role != ChatRole.System))
        {
            var results = message.Contents.OfType<FunctionResultContent>().ToList();
            // A message holding any function results becomes one user turn of tool_response
            // blocks. Its other text and calls are not rendered.
            if (results.Count > 0)
            {
                prompt.Append("<|im_start|>user");
                foreach (var result in results)
                    prompt.Append("\n<tool_response>\n").Append(ResultText(result.Result)).Append("\n</tool_response>");
                prompt.Append("<|im_end|>\n");
                continue;
            }
            var assistant = message.Role == ChatRole.Assistant;
            // Every role that is neither assistant nor system renders as a user turn.
            prompt.Append(assistant ? "<|im_start|>assistant\n" : "<|im_start|>user\n").Append(message.Text);
            foreach (var call in message.Contents.OfType<FunctionCallContent>())
                prompt.Append('\n').Append(ToolCallOpen).Append('\n')
                    .Append(JsonSerializer.Serialize(new { name = call.Name, arguments = call.Arguments }))
                    .Append('\n').Append(ToolCallClose);
            prompt.Append("<|im_end|>\n");
        }
        // Leaves an open assistant turn, so the model's output continues as the assistant's reply.
        prompt.Append("<|im_start|>assistant\n");
        return prompt.ToString();
    }

    public static FunctionCallContent ToFunctionCallContent(ToolCall call) =>
        new(call.CallId, call.Name, call.Arguments);

    private static string ResultText(object? result) => result switch
    {
        null => string.Empty,
        string text => text,
        JsonElement { ValueKind: JsonValueKind.String } element => element.GetString() ?? string.Empty,
        _ => JsonSerializer.Serialize(result)
    };

    /// <summary>
    /// Streams visible text as it arrives, holding back any tail that may start a tag, and
    /// collects tool calls. Calls to undeclared tools (or to any tool but the required one) are
    /// rejected at Complete.
    /// </summary>
    internal sealed class ResponseStreamParser
    {
        private readonly HashSet<string> _toolNames;
        private readonly bool _requireToolCall;
        private readonly string? _requiredFunctionName;
        private readonly StringBuilder _pending = new();
        private readonly StringBuilder _visible = new();
        private readonly List<ToolCall> _calls = [];
        private string? _openTag;

        public ResponseStreamParser(IList<AITool>? tools, bool requireToolCall, string? requiredFunctionName)
        {
            _toolNames = new HashSet<string>(tools?.OfType<AIFunctionDeclaration>().Select(tool => tool.Name) ?? [], StringComparer.Ordinal);
            _requireToolCall = requireToolCall;
            _requiredFunctionName = requiredFunctionName;
        }

        /// <summary>
        /// Returns only text that is safe to show now. It can be called once per token.
        /// </summary>
        public IEnumerable<string> Append(string text)
        {
            _pending.Append(text);
            var output = new List<string>();
            while (true)
            {
                var buffer = _pending.ToString();
                if (_openTag is not null)
                {
                    // Inside a tag, nothing is emitted until the matching close tag arrives. An
                    // open tag seen inside a block is not treated as a new block.
                    var close = _openTag == ThinkOpen ? ThinkClose : ToolCallClose;
                    var end = buffer.IndexOf(close, StringComparison.Ordinal);
                    if (end < 0) break;
                    // Think content is discarded. Only a tool-call body is parsed.
                    if (_openTag == ToolCallOpen) AddCall(buffer[..end]);
                    _pending.Remove(0, end + close.Length);
                    _openTag = null;
                    continue;
                }
                var start = IndexOfTag(buffer, out var tag);
                if (start >= 0)
                {
                    Emit(buffer[..start], output);
                    _pending.Remove(0, start + tag!.Length);
                    _openTag = tag;
                    continue;
                }
                // Keep back a tail that could be the start of a tag split across tokens.
                var keep = PartialTagLength(buffer);
                // With keep at 0 the whole buffer is emitted. "abc<tool" keeps 5 and emits only
                // "abc".
                Emit(buffer[..^keep], output);
                _pending.Remove(0, buffer.Length - keep);
                break;
            }
            return output;
        }

        public ParsedResponse Complete()
        {
            // Leftover text with no open tag becomes visible. An unterminated think block is
            // silently dropped, while an unterminated tool call throws.
            if (_openTag is null)
                _visible.Append(_pending);
            else if (_openTag == ToolCallOpen)
                throw new InvalidOperationException("The local model ended inside an unterminated tool call.");
            _pending.Clear();
            // Calls to the wrong tool are checked before missing calls, so the more specific error
            // wins.
            if (_requiredFunctionName is not null && _calls.Any(call => call.Name != _requiredFunctionName))
                throw new InvalidOperationException($"The local model called a tool other than the required {_requiredFunctionName}.");
            if ((_requireToolCall || _requiredFunctionName is not null) && _calls.Count == 0)
                throw new InvalidOperationException("The local model answered without the required tool call.");
            return new ParsedResponse(_visible.ToString(), _calls);
        }

        private void Emit(string text, List<string> output)
        {
            if (text.Length == 0) return;
            _visible.Append(text);
            output.Add(text);
        }

        private void AddCall(string json)
        {
            // Malformed call JSON throws JsonException out of Append.
            using var document = JsonDocument.Parse(json.Trim());
            var root = document.RootElement;
            var name = root.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null;
            if (string.IsNullOrWhiteSpace(name) || !_toolNames.Contains(name))
                throw new InvalidOperationException($"The local model called an undeclared tool '{name}'.");
            var arguments = new Dictionary<string, object?>(StringComparer.Ordinal);
            if (root.TryGetProperty("arguments", out var args) && args.ValueKind == JsonValueKind.Object)
                foreach (var property in args.EnumerateObject())
                    arguments[property.Name] = property.Value.Clone();
            // Ids run call_1, call_2 and so on within a single response.
            _calls.Add(new ToolCall($"call_{_calls.Count + 1}", name, arguments));
        }

        private static int IndexOfTag(string buffer, out string? tag)
        {
            var think = buffer.IndexOf(ThinkOpen, StringComparison.Ordinal);
            var call = buffer.IndexOf(ToolCallOpen, StringComparison.Ordinal);
            if (think < 0 && call < 0) { tag = null; return -1; }
            // When both tags are present, the one that starts earlier wins.
            if (call < 0 || (think >= 0 && think < call)) { tag = ThinkOpen; return think; }
            tag = ToolCallOpen;
            return call;
        }

        private static int PartialTagLength(string buffer)
        {
            // At most 10 characters, one short of "<tool_call>". This also covers every proper
            // prefix of the shorter "<think>".
            for (var length = Math.Min(buffer.Length, ToolCallOpen.Length - 1); length > 0; length--)
            {
                var tail = buffer[^length..];
                if (ToolCallOpen.StartsWith(tail, StringComparison.Ordinal) || ThinkOpen.StartsWith(tail, StringComparison.Ordinal))
                    return length;
            }
            return 0;
        }
    }
}
