/*
 * Text helpers for the step executors. ResolveReferences replaces {{inputs.key}}, {{steps.id}} and
 * {{steps.id.output}} placeholders with values from the envelope, then passes the result through
 * the pack's environment resolver. EvaluateConditionLoose turns resolved when: text into a
 * boolean. Placeholders that cannot be resolved stay in the text unchanged, and a condition that
 * still contains one counts as true.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Dramenex.CodeAgent.Memory.Agents;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Contracts;
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Memory.Workflows;

/// <summary>
/// Resolves <c>{{inputs.x}}</c> and <c>{{steps.id.output}}</c> references in step text and
/// evaluates loose <c>when:</c> conditions for the MAF step executors.
/// </summary>
internal static class WorkflowMafTemplate
{
    /// <summary>
    /// The pattern forbids braces inside the expression and matches lazily, so "{{ a }}{{ b }}"
    /// gives two separate matches.
    /// </summary>
    private static readonly Regex VariablePattern = new(
        @"\{\{\s*(?<expr>[^{}]+?)\s*\}\}",
        RegexOptions.Compiled);

    public static string ResolveReferences(
        string? content,
        IReadOnlyDictionary<string, string> inputs,
        IReadOnlyDictionary<string, string> stepOutputs,
        WorkspaceMemoryPack pack)
    {
        if (string.IsNullOrEmpty(content))
        {
            return content ?? string.Empty;
        }

        string withRefs = VariablePattern.Replace(content, match =>
        {
            string expr = match.Groups["expr"].Value.Trim();
            if (expr.StartsWith("inputs.", StringComparison.Ordinal))
            {
                string key = expr["inputs.".Length..].Trim();
                // The prefix tests are ordinal, so "Inputs.x" stays literal. The key lookup itself
                // uses the dictionary's own comparer.
                return inputs.TryGetValue(key, out string? v) ? v : match.Value;
            }

            if (expr.StartsWith("steps.", StringComparison.Ordinal))
            {
                var rest = expr["steps.".Length..];
                int dot = rest.IndexOf('.');
                string stepId = dot < 0 ? rest : rest[..dot];
                if (!stepOutputs.TryGetValue(stepId, out string? v))
                {
                    return match.Value;
                }

                // Example: {{steps.build}} and {{steps.build.output}} both give build's output,
                // while {{steps.build.log}} stays literal.
                return dot < 0 || rest[(dot + 1)..].Trim() == "output" ? v : match.Value;
            }

            return match.Value;
        });

        return pack.Environment.Resolve(withRefs);
    }

    public static bool EvaluateConditionLoose(string? expr)
    {
        if (string.IsNullOrWhiteSpace(expr))
        {
            return true;
        }

        string trimmed = expr.Trim();
        // "==" is tested before "!=", and an operator at position 0 is ignored. Both sides are
        // trimmed and stripped of quotes and compared without regard to case, so "'Prod' == prod"
        // is true.
        int eq = trimmed.IndexOf("==", StringComparison.Ordinal);
        if (eq > 0)
        {
            string left = trimmed[..eq].Trim().Trim('\'', '"');
            string right = trimmed[(eq + 2)..].Trim().Trim('\'', '"');
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        int ne = trimmed.IndexOf("!=", StringComparison.Ordinal);
        if (ne > 0)
        {
            string left = trimmed[..ne].Trim().Trim('\'', '"');
            string right = trimmed[(ne + 2)..].Trim().Trim('\'', '"');
            return !string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        // Without an operator, only false, 0, no and off (in any case) count as false. Any other
        // text, including an unresolved placeholder, counts as true.
        string lower = trimmed.ToLowerInvariant();
        bool falsyLiteral = lower is "false" or "0" or "no" or "off";
        return !falsyLiteral;
    }
}
