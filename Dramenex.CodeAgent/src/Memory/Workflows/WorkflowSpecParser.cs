/*
 * Turns the text of a workflow markdown file into a WorkflowSpec. Parse strips blank edge lines
 * and the outer `---` fences, then hands the rest to a small YAML reader. That reader
 * (ParseMapping, ParseSequence, ParseBlockScalar) builds nested Dictionary<string, object>,
 * List<object> and string nodes. It works from one shared line array and a moving index passed by
 * ref. Parse then reads inputs, outputs and steps out of that tree through GetScalar and validates
 * each step in ParseStep. Every problem surfaces as a WorkflowParseException; SplitFrontmatter is
 * a separate helper that Parse does not call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dramenex.CodeAgent.Memory.Workflows;

/// <summary>
/// Parses a single .dramenex/workflows/&lt;slug&gt;.md file into a WorkflowSpec.
/// Supports a YAML frontmatter (between leading and trailing `---` markers)
/// with the minimal subset of YAML we need (mapping + list + block / literal
/// scalars) — see the contract on <see cref="WorkflowSpec"/>.
/// </summary>
public static class WorkflowSpecParser
{
    public static WorkflowSpec Parse(string slug, string content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(slug);
        ArgumentNullException.ThrowIfNull(content);

        var normalized = NormalizeWorkflowYaml(content);
        if (string.IsNullOrWhiteSpace(normalized))
            throw new WorkflowParseException($"Workflow '{slug}' has no YAML content.", 0);

        var root = ParseYaml(normalized);
        // An empty `name:` parses as an empty nested mapping, which GetScalar reports as null, so
        // the slug is used instead.
        var name = GetScalar(root, "name") ?? slug;
        var description = GetScalar(root, "description") ?? string.Empty;

        var inputs = new Dictionary<string, WorkflowInputSpec>(StringComparer.OrdinalIgnoreCase);
        // Inputs are optional: a missing or non-mapping `inputs` node leaves the set empty, and
        // keys that differ only by case collapse into one entry.
        if (root.TryGetValue("inputs", out var rawInputs) && rawInputs is Dictionary<string, object> inputMap)
        {
            foreach (var (key, node) in inputMap)
            {
                if (node is not Dictionary<string, object> sub)
                    throw new WorkflowParseException($"inputs.{key} must be a mapping.", 0);
                var type = GetScalar(sub, "type") ?? "string";
                // Only `true` or `yes`, in any case, make an input required; an absent value or
                // any other text means optional.
                var required = ParseBool(GetScalar(sub, "required"));
                var descr = GetScalar(sub, "description");
                var def = GetScalar(sub, "default");
                inputs[key] = new WorkflowInputSpec(key, type, required, descr, def);
            }
        }

        var outputs = new Dictionary<string, WorkflowOutputSpec>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetValue("outputs", out var rawOutputs) && rawOutputs is Dictionary<string, object> outputMap)
        {
            foreach (var (key, node) in outputMap)
            {
                // An output may be a mapping, or a bare scalar such as `summary: markdown`, which
                // is then taken as its type with no description or source.
                switch (node)
                {
                    case Dictionary<string, object> sub:
                        {
                            var type = GetScalar(sub, "type") ?? "string";
                            var descr = GetScalar(sub, "description");
                            // `source` wins over `from`, which wins over `value`.
                            var src = GetScalar(sub, "source") ?? GetScalar(sub, "from") ?? GetScalar(sub, "value");
                            outputs[key] = new WorkflowOutputSpec(key, type, descr, src);
                            break;
                        }
                    default:
                        outputs[key] = new WorkflowOutputSpec(key, node?.ToString() ?? "string", null, null);
                        break;
                }
            }
        }

        // A `steps` key written as a mapping or scalar, or a list with no items, is rejected the
        // same way as a missing one.
        if (!root.TryGetValue("steps", out var rawSteps) || rawSteps is not List<object> stepList || stepList.Count == 0)
            throw new WorkflowParseException($"Workflow '{slug}' must declare at least one step.", 0);

        var steps = new List<WorkflowStepSpec>();
        // Ids compare ignoring case, so `Build` and `build` clash; defaulted ids count too, so two
        // unnamed steps using the same agent are duplicates.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (node, idx) in stepList.Select((node, idx) => (node, idx)))
        {
            if (node is not Dictionary<string, object> map)
                throw new WorkflowParseException($"steps[{idx}] must be a mapping.", 0);
            var step = ParseStep(map, idx);
            if (!seenIds.Add(step.Id))
                throw new WorkflowParseException($"Duplicate step id '{step.Id}'.", 0);
            steps.Add(step);
        }

        return new WorkflowSpec(slug, name, description, inputs, outputs, steps);
    }

    /// <summary>
    /// Splits a raw markdown workflows file into its YAML frontmatter and the
    /// body that follows the closing `---`. Returns `(yaml, body)`.
    /// When no frontmatter is detected, returns `(string.Empty, content)`.
    /// </summary>
    public static (string Yaml, string Body) SplitFrontmatter(string content)
    {
        if (string.IsNullOrEmpty(content)) return (string.Empty, string.Empty);

        // The opening fence must be the very first line, so a leading blank line means no
        // frontmatter. Example: "---\na: 1\n---\nbody" gives yaml "a: 1" plus a newline and body
        // "body"; without a closing fence the whole content comes back as body.
        var lines = content.Split('\n');
        if (lines.Length == 0 || !IsFrontmatterFence(lines[0])) return (string.Empty, content);

        var yamlLines = new StringBuilder();
        var closeIndex = -1;
        for (var i = 1; i < lines.Length; i++)
        {
            if (IsFrontmatterFence(lines[i])) { closeIndex = i; break; }
            // YAML lines lose their \r and are rejoined with the platform newline, while the body
            // keeps its original line endings.
            yamlLines.AppendLine(lines[i].TrimEnd('\r'));
        }
        if (closeIndex < 0) return (string.Empty, content);

        var body = string.Join('\n', lines.Skip(closeIndex + 1));
        return (yamlLines.ToString(), body);
    }

    /// <summary>
    /// A fence is exactly `---`, allowing trailing spaces or \r but not leading spaces or extra
    /// dashes.
    /// </summary>
    private static bool IsFrontmatterFence(string line) => line.TrimEnd('\r', ' ') == "---";

    private static string NormalizeWorkflowYaml(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return string.Empty;

        // Workflow files are usually authored as `.dramenex/workflows/<slug>.md`.
        // Before the YAML mapping sees them, leading and trailing blank lines
        // are dropped, then a `---` fence on the first line and one on the
        // last line are removed.
        var lines = content.Replace("\r\n", "\n").Split('\n').ToList();
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[0])) lines.RemoveAt(0);
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1])) lines.RemoveAt(lines.Count - 1);

        // Only one fence at each end is removed, after the blank lines are gone; "---\n---"
        // therefore ends up empty and Parse reports no YAML content.
        if (lines.Count > 0 && IsFrontmatterFence(lines[0])) lines.RemoveAt(0);
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[0])) lines.RemoveAt(0);

        if (lines.Count > 0 && IsFrontmatterFence(lines[^1]))
            lines.RemoveAt(lines.Count - 1);

        return string.Join('\n', lines);
    }

    private static WorkflowStepSpec ParseStep(Dictionary<string, object> map, int index)
    {
        var id = GetScalar(map, "id");
        var agent = GetScalar(map, "agent");
        var subWorkflow = GetScalar(map, "sub_workflow");
        var gateOnly = GetScalar(map, "gate");

        // Exactly one of these must be non-blank; the gate value only marks the step kind and is
        // not stored anywhere.
        var typeCount = new[] { agent, subWorkflow, gateOnly }.Count(t => !string.IsNullOrWhiteSpace(t));
        if (typeCount == 0)
            throw new WorkflowParseException($"steps[{index}] must declare agent, sub_workflow or gate.", 0);
        if (typeCount > 1)
            throw new WorkflowParseException($"steps[{index}] declares more than one of agent / sub_workflow / gate.", 0);

        var prompt = GetScalar(map, "prompt");
        var when = GetScalar(map, "when");
        var phase = GetScalar(map, "phase");
        // `view_mode` is read first, and `viewMode` only when it is absent.
        var viewMode = GetScalar(map, "view_mode") ?? GetScalar(map, "viewMode");
        var risk = GetScalar(map, "risk");
        var effect = GetScalar(map, "effect");
        var requires = ParseStringList(map.TryGetValue("requires", out var rawRequires) ? rawRequires : null);
        var label = GetScalar(map, "label");
        var loopUntilGate = GetScalar(map, "loop_until_gate");
        // on_deny is validated for every step, so a bad value on an agent step still fails even
        // though only gate steps keep the result.
        var onDeny = ParseOnDeny(GetScalar(map, "on_deny"), index);
        var inputOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (map.TryGetValue("inputs", out var rawInputs) && rawInputs is Dictionary<string, object> inputMap)
        {
            // Override values are stored as their ToString text.
            foreach (var (k, v) in inputMap) inputOverrides[k] = v?.ToString() ?? string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(agent))
        {
            // An unnamed agent step takes the agent name as its id; prompt is kept only for agent
            // steps, and label only for gates.
            id ??= agent;
            return new WorkflowStepSpec(
                id, WorkflowStepKind.Agent, agent, null,
                prompt, when, phase, viewMode, risk, effect, requires, null, loopUntilGate, inputOverrides, WorkflowGateOnDeny.Halt);
        }

        if (!string.IsNullOrWhiteSpace(subWorkflow))
        {
            id ??= subWorkflow;
            return new WorkflowStepSpec(
                id, WorkflowStepKind.SubWorkflow, null, subWorkflow,
                null, when, phase, viewMode, risk, effect, requires, null, loopUntilGate, inputOverrides, WorkflowGateOnDeny.Halt);
        }

        // gate: without an explicit id, the step's position names it.
        id ??= $"gate-{index}";
        return new WorkflowStepSpec(
            id, WorkflowStepKind.Gate, null, null,
            null, when, phase, viewMode, risk, effect, requires, label, loopUntilGate, inputOverrides, onDeny);
    }

    /// <summary>
    /// Accepts the synonyms we want to tolerate in a `.dramenex/workflows/&lt;slug&gt;.md`
    /// file so users can write a review gate without having to memorise the exact
    /// framework vocabulary:
    /// <list type="bullet">
    ///   <item><description><c>halt</c> / <c>stop</c> / <c>abort</c> → <see cref="WorkflowGateOnDeny.Halt"/></description></item>
    ///   <item><description><c>continue</c> / <c>proceed</c> / <c>skip-next</c> (and underscore variants) → <see cref="WorkflowGateOnDeny.Continue"/></description></item>
    /// </list>
    /// Unknown values are rejected at parse time so a typo never silently weakens
    /// the gate the author thought they had configured.
    /// </summary>
    private static WorkflowGateOnDeny ParseOnDeny(string? raw, int stepIndex)
    {
        if (string.IsNullOrWhiteSpace(raw)) return WorkflowGateOnDeny.Halt;

        return raw.Trim().ToLowerInvariant() switch
        {
            "halt" or "stop" or "abort" => WorkflowGateOnDeny.Halt,
            "continue" or "proceed" or "skip-next" or "skip_next" => WorkflowGateOnDeny.Continue,
            _ => throw new WorkflowParseException(
                $"steps[{stepIndex}] on_deny: '{raw}' is not a valid value. Expected 'halt' or 'continue'.", 0),
        };
    }

    /// <summary>
    /// Block-style lists from the reader only ever hold mappings, because a bare `- a` fails in
    /// ParseSequence. String lists therefore usually arrive in flow form, kept as one string.
    /// Example: `[a, 'b', ]` gives ["a", "b"], and a plain `a` gives ["a"]. Null or a mapping gives
    /// an empty list.
    /// </summary>
    internal static IReadOnlyList<string> ParseStringList(object? node)
    {
        if (node is List<object> list)
            return list.Select(item => item?.ToString()?.Trim() ?? string.Empty).Where(item => item.Length > 0).ToArray();

        if (node is string scalar)
        {
            // YAML flow-sequence shorthand `[a, b]` flattened to a single string by
            // the parser; split on commas manually so the simplest config shape still works.
            var trimmed = scalar.Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
            {
                return trimmed[1..^1]
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(StripQuotes)
                    .Where(item => item.Length > 0)
                    .ToArray();
            }
            return trimmed.Length == 0 ? Array.Empty<string>() : new[] { StripQuotes(trimmed) };
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// Mappings and sequences count as absent, so callers see null both for a missing key and for a
    /// key holding a nested block.
    /// </summary>
    internal static string? GetScalar(Dictionary<string, object> map, string key)
        => map.TryGetValue(key, out var node) && node is not Dictionary<string, object> && node is not List<object>
            ? node?.ToString()
            : null;

    private static bool ParseBool(string? value)
        => string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value?.Trim(), "yes", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Minimal block-style YAML parser sufficient for workflow specs:
    /// nested mappings, block-style sequences of mappings, and scalars.
    /// Rejects everything else with a clear error.
    /// </summary>
    internal static Dictionary<string, object> ParseYaml(string text)
    {
        // The cast holds because ParseMapping only builds dictionaries. Reading starts at indent
        // 0, where no line can be shallower, so the root consumes every line. Reported line
        // numbers are 1-based within this text, which for Parse starts after the leading blank
        // lines and the opening fence.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var idx = 0;
        return (Dictionary<string, object>)ParseMapping(lines, ref idx, 0);
    }

    /// <summary>
    /// Reads `key: value` lines at exactly `indent` spaces and returns at the first shallower line,
    /// leaving index on it for the caller. Children must sit exactly two spaces deeper, so
    /// four-space nesting fails with Unexpected indent. A repeated key keeps its last value.
    /// </summary>
    private static object ParseMapping(string[] lines, ref int index, int indent)
    {
        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        while (index < lines.Length)
        {
            var raw = lines[index];
            if (IsBlank(raw) || IsComment(raw)) { index++; continue; }

            var (indentLength, content) = MeasureIndent(raw);
            if (indentLength < indent) break;
            if (indentLength > indent)
                throw new WorkflowParseException($"Unexpected indent at line {index + 1}.", index + 1);

            // Bare `- item` is a sequence parse; mapping should not see it here.
            if (content.StartsWith('-'))
                throw new WorkflowParseException($"Unexpected list item where mapping expected at line {index + 1}.", index + 1);

            var colon = FindMappingColon(content);
            if (colon < 0)
                throw new WorkflowParseException($"Expected 'key: value' at line {index + 1}.", index + 1);

            var key = content[..colon].Trim();
            var rest = content[(colon + 1)..].Trim();
            index++;

            // If the next non-blank line is not deeper, the nested ParseMapping call returns an
            // empty mapping at once.
            if (rest.Length == 0)
            {
                // Either nested mapping or sequence at indent + 2.
                if (PeekListItem(lines, index, indent + 2))
                    result[key] = ParseSequence(lines, ref index, indent + 2);
                else
                    result[key] = ParseMapping(lines, ref index, indent + 2);
                continue;
            }

            // `|` and `|-` keep line breaks, while `>` and `>-` fold lines into one. The `-` forms
            // behave like the plain ones, since ParseBlockScalar always trims the end.
            if (rest == "|" || rest == "|-" || rest == ">" || rest == ">-")
            {
                result[key] = ParseBlockScalar(lines, ref index, indent + 2, preserveNewlines: rest[0] == '|');
                continue;
            }

            // Any other text is a plain scalar: one matching pair of outer quotes is removed and
            // nothing else is interpreted, so `[a, b]` stays a string.
            result[key] = StripQuotes(rest);
        }
        return result;
    }

    /// <summary>
    /// Reads `-` items at exactly `indent` and always yields a list of mappings. A lone `-` starts
    /// a mapping on the following deeper lines, and `- key: v` starts one on the same line.
    /// </summary>
    private static object ParseSequence(string[] lines, ref int index, int indent)
    {
        var items = new List<object>();
        while (index < lines.Length)
        {
            var raw = lines[index];
            if (IsBlank(raw) || IsComment(raw)) { index++; continue; }

            var (indentLength, content) = MeasureIndent(raw);
            if (indentLength < indent) break;
            if (indentLength > indent)
                throw new WorkflowParseException($"Unexpected indent at line {index + 1}.", index + 1);
            if (!content.StartsWith('-'))
                throw new WorkflowParseException($"Expected '-' list item at line {index + 1}.", index + 1);

            // Example at indent 2: `  - agent: coder` followed by `    prompt: hi` becomes one
            // item with both keys, because the rewritten first line and the next both sit at
            // indent 4.
            var rest = content[1..].TrimStart();
            index++;

            if (rest.Length == 0)
            {
                items.Add(ParseMapping(lines, ref index, indent + 2));
                continue;
            }

            // Inline item: replace this line so the inner mapping parser sees the trimmed
            // content at indent+2, then resume at the same index. The substituted line is
            // restored on the way back so the caller keeps a readable buffer.
            var idxOfInline = index - 1;
            var original = lines[idxOfInline];
            lines[idxOfInline] = new string(' ', indent + 2) + rest;
            var sub = idxOfInline;
            var child = ParseMapping(lines, ref sub, indent + 2);
            lines[idxOfInline] = original;
            index = sub;
            items.Add(child);
        }
        return items;
    }

    /// <summary>
    /// Looks only at the first non-blank, non-comment line from `from`, choosing between sequence
    /// and mapping without moving the caller's index.
    /// </summary>
    private static bool PeekListItem(string[] lines, int from, int indent)
    {
        for (var i = from; i < lines.Length; i++)
        {
            if (IsBlank(lines[i]) || IsComment(lines[i])) continue;
            var (indentLength, content) = MeasureIndent(lines[i]);
            return indentLength == indent && content.StartsWith('-');
        }
        return false;
    }

    /// <summary>
    /// Takes every line indented at least `indent` spaces, cutting exactly `indent` columns so
    /// deeper lines keep their extra spaces. `#` lines count as content here, and blank lines are
    /// kept as line breaks. Example: with `&gt;`, the lines `  a` and `  b` give "a b"; with `|`
    /// they give "a\nb" using the platform newline.
    /// </summary>
    private static string ParseBlockScalar(string[] lines, ref int index, int indent, bool preserveNewlines)
    {
        var sb = new StringBuilder();
        while (index < lines.Length)
        {
            var raw = lines[index];
            if (IsBlank(raw)) { sb.AppendLine(); index++; continue; }

            var (indentLength, content) = MeasureIndent(raw);
            if (indentLength < indent) break;

            var stripped = raw.Length >= indent ? raw[indent..] : content;
            if (preserveNewlines) sb.AppendLine(stripped.TrimEnd('\r'));
            else
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(stripped.TrimEnd('\r').Trim());
            }
            index++;
        }
        return preserveNewlines ? sb.ToString().TrimEnd() : sb.ToString().Trim();
    }

    /// <summary>
    /// Only spaces count as indentation, and a stray trailing \r is dropped from the content.
    /// </summary>
    private static (int Indent, string Content) MeasureIndent(string line)
    {
        var indent = 0;
        while (indent < line.Length && line[indent] == ' ') indent++;
        return (indent, line[indent..].TrimEnd('\r'));
    }

    private static bool IsBlank(string line) => string.IsNullOrWhiteSpace(line);
    private static bool IsComment(string line) => line.TrimStart().StartsWith('#');

    private static int FindMappingColon(string content)
    {
        for (var i = 0; i < content.Length; i++)
        {
            if (content[i] != ':') continue;
            if (i + 1 == content.Length || content[i + 1] == ' ') return i;
        }
        return -1;
    }

    /// <summary>
    /// Removes one pair only when both ends use the same quote mark; `"a'` and a lone `"` come back
    /// unchanged.
    /// </summary>
    private static string StripQuotes(string value)
    {
        if (value.Length < 2) return value;
        if ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\''))
            return value[1..^1];
        return value;
    }
}

/// <summary>
/// Line holds the 1-based line within the parsed YAML text, or 0 when the error concerns structure
/// rather than a specific line.
/// </summary>
public sealed class WorkflowParseException : Exception
{
    public int Line { get; }
    public WorkflowParseException(string message, int line) : base(message) => Line = line;
}
