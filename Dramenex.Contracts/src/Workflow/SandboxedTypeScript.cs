/*
 * Evaluates a small TypeScript-like expression language over JSON workflow data by interpreting
 * the text directly. Evaluate first runs Scan, which rejects empty or oversized code, banned
 * identifiers and open-ended loops by regular expression. It then copies the input, removing
 * secrets in preview mode, and hands the copy to a private Interpreter. The interpreter strips an
 * arrow or return wrapper and recursively splits the text on ternaries, logical and comparison
 * operators, arithmetic, unary not, literals and dotted member paths, sharing one depth counter
 * across the recursion. The result is checked for size, a "$ref" marker and the expected type,
 * then returned as a detached JSON element, with every failure surfacing as a short code rather
 * than an exception.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

public static class SandboxedTypeScript
{
    public const string RuntimeId = "dramenex-workflow-ts";
    public const string RuntimeVersion = "1.0.0";
    public const string IsolateReadyMarker = "\u001eDRAMENEX_WORKFLOW_ISOLATE_READY";
    /// <summary>
    /// Limit on the UTF-8 byte size of the code text, checked in Scan; 16 * 1024 is 16,384 bytes.
    /// </summary>
    public const int MaxCodeBytes = 16 * 1024;
    public const int MaxPayloadBytes = 256 * 1024;
    /// <summary>
    /// Compared with the UTF-8 size of the rendered JSON result in Evaluate.
    /// </summary>
    public const int MaxOutputBytes = 64 * 1024;
    public const int DefaultTimeoutMs = 500;
    /// <summary>
    /// Matched anywhere in the code, including inside string literals, so a string such as 'window'
    /// is rejected too. Whole words are required, so 'windows' passes, while 'from' followed by a
    /// quote and 'new Function' match as phrases.
    /// </summary>
    private static readonly Regex Forbidden = new(@"\b(import|require|eval|Function|process|Deno|Bun|globalThis|global|window|document|constructor|__proto__|prototype|fs|net|child_process|worker_threads|vm|fetch|WebSocket|XMLHttpRequest|Atomics|SharedArrayBuffer|dynamic\s+import)\b|from\s+['""]|new\s+Function", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Input is the scope object whose top-level properties become the interpreter's identifiers.
    /// Preview removes secrets, and ExpectedType, when set, is checked against the inferred type of
    /// the result.
    /// </summary>
    public sealed record Request(
        string Code,
        JsonElement Input,
        bool Preview = false,
        int TimeoutMs = DefaultTimeoutMs,
        string? ExpectedType = null,
        string? ExpectedCardinality = null);

    /// <summary>
    /// On failure Ok is false and Code holds a short reason such as type_mismatch; on success Value
    /// holds the result and Code is null.
    /// </summary>
    public sealed record Result(
        bool Ok,
        string? Code = null,
        JsonElement? Value = null,
        string Runtime = RuntimeId,
        string RuntimeVersion = SandboxedTypeScript.RuntimeVersion);

    public static Result Evaluate(Request request)
    {
        // Scan's failure result is returned unchanged, so callers see the same codes from either
        // entry point.
        var prepared = Scan(request.Code);
        if (!prepared.Ok) return prepared;

        try
        {
            // Round-tripping through JSON text gives a JsonElement owned by a local document; the
            // interpreter copies what it reads, so disposing the document afterwards is fine.
            using var inputDocument = JsonDocument.Parse(RedactPreview(request.Input, request.Preview).ToJsonString());
            var interpreter = new Interpreter(inputDocument.RootElement, request.Preview);
            var output = interpreter.Evaluate(request.Code.Trim());
            // A null result, such as the literal null or a path to a missing property, is reported
            // as empty_result.
            if (output is null) return Fail("empty_result");
            var rendered = output.ToJsonString();
            if (Encoding.UTF8.GetByteCount(rendered) > MaxOutputBytes) return Fail("output_too_large");
            // Runs after the size check, so an oversized output reports output_too_large even if
            // it also contains the marker.
            if (HasCycleMarker(output)) return Fail("cyclic_value");
            using var resultDocument = JsonDocument.Parse(rendered);
            var actualType = WorkflowValues.InferValueType(resultDocument.RootElement);
            if (request.ExpectedType is not null)
            {
                var expectedType = WorkflowValues.NormalizeValueType(request.ExpectedType);
                // schema and json accept any result, and object also accepts an array. Example:
                // expected number with actual string fails, while expected object with actual
                // array passes.
                if (expectedType is not ("schema" or "json") && actualType != expectedType &&
                    !(expectedType == "object" && actualType is "object" or "array"))
                    return Fail("type_mismatch");
            }
            // Clone detaches the element, because resultDocument is disposed when the method
            // returns.
            return new Result(true, Value: resultDocument.RootElement.Clone());
        }
        catch (SandboxException failure)
        {
            // Codes thrown inside the interpreter, such as unknown_identifier, become the failure
            // code.
            return Fail(failure.Code);
        }
        catch (Exception)
        {
            // Any other exception, such as a JSON parse error from a double-quoted literal, is
            // reported only as runtime_error.
            return Fail("runtime_error");
        }
    }

    public static Result Scan(string? code)
    {
        // Checks run in order, so code that is both too large and contains a banned word reports
        // code_too_large.
        if (string.IsNullOrWhiteSpace(code)) return Fail("empty_code");
        if (Encoding.UTF8.GetByteCount(code) > MaxCodeBytes) return Fail("code_too_large");
        if (Forbidden.IsMatch(code)) return Fail("forbidden_construct");
        // Rejects any 'while (' and a for loop whose header opens with an empty initializer, such
        // as 'for (;'.
        if (Regex.IsMatch(code, @"\bwhile\s*\(|\bfor\s*\(\s*;", RegexOptions.CultureInvariant))
            return Fail("unbounded_loop");
        return new Result(true);
    }

    public static bool EvaluatePredicate(string code, JsonElement item, JsonElement payload)
    {
        // The scope a per-item predicate sees: item, a one-element items array, the payload as
        // trigger, and empty vars and steps.
        var scope = new JsonObject
        {
            ["item"] = JsonNode.Parse(item.GetRawText()),
            ["items"] = new JsonArray(JsonNode.Parse(item.GetRawText())),
            ["trigger"] = JsonNode.Parse(payload.GetRawText()),
            ["vars"] = new JsonObject(),
            ["steps"] = new JsonObject()
        };
        using var document = JsonDocument.Parse(scope.ToJsonString());
        var result = Evaluate(new Request(code, document.RootElement));
        // Only a boolean true counts: a failure, or a truthy non-boolean such as 1 or 'yes',
        // yields false. Preview mode is never used here.
        return result.Ok && result.Value is { ValueKind: JsonValueKind.True };
    }

    private static JsonObject RedactPreview(JsonElement input, bool preview)
    {
        // Input that is not a JSON object, such as an array or a number, is replaced by an empty
        // object, so only the interpreter's defaults apply.
        var copy = JsonNode.Parse(input.GetRawText()) as JsonObject ?? new JsonObject();
        // Only the top-level secrets property is removed. The interpreter takes its preview flag
        // from the constructor, not from the added property.
        if (preview) { copy.Remove("secrets"); copy["preview"] = true; }
        return copy;
    }

    /// <summary>
    /// Serializes the node again and looks for the quoted text $ref, so a string value equal to
    /// $ref matches as well as a property name.
    /// </summary>
    private static bool HasCycleMarker(JsonNode node) =>
        node.ToJsonString().Contains("\"$ref\"", StringComparison.Ordinal);

    private static Result Fail(string code) => new(false, code);

    /// <summary>
    /// Carries a failure code out of deep recursion; Evaluate turns it into a failed Result.
    /// </summary>
    private sealed class SandboxException(string code) : Exception(code)
    {
        public string Code { get; } = code;
    }

    /// <summary>
    /// Holds the per-evaluation state: the locals built from the input and the current recursion
    /// depth. Evaluate creates a fresh instance for each request.
    /// </summary>
    private sealed class Interpreter(JsonElement input, bool preview)
    {
        /// <summary>
        /// Bounds nested Eval calls, counting every split, parenthesis and literal entry and not
        /// only brackets. Depths 0 to 63 are allowed, so the 65th nested call fails with
        /// invalid_expression.
        /// </summary>
        private const int MaxExpressionDepth = 64;
        /// <summary>
        /// Limits the number of non-empty entries in a single object or array literal.
        /// </summary>
        private const int MaxLiteralEntries = 256;
        /// <summary>
        /// Each name reads the top-level input property of the same name. Missing collections
        /// default to empty, while item, error and outcome stay null. input prefers an explicit
        /// input property and otherwise copies item, so in EvaluatePredicate's scope input and item
        /// hold equal values.
        /// </summary>
        private readonly Dictionary<string, JsonNode?> _locals = new(StringComparer.Ordinal)
        {
            ["input"] = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("input", out _) ? Read(input, "input") : Read(input, "item"),
            ["item"] = Read(input, "item"),
            ["items"] = Read(input, "items") ?? new JsonArray(),
            ["trigger"] = Read(input, "trigger") ?? new JsonObject(),
            ["vars"] = Read(input, "vars") ?? new JsonObject(),
            ["steps"] = Read(input, "steps") ?? new JsonObject(),
            ["nodes"] = Read(input, "nodes") ?? new JsonObject(),
            ["error"] = Read(input, "error"),
            ["outcome"] = Read(input, "outcome"),
            ["preview"] = preview
        };

        private int _expressionDepth;

        public JsonNode? Evaluate(string code)
        {
            var body = Unwrap(code);
            // Trailing semicolons go after unwrapping, so 'return a + 1;' and '(x) => a + 1' both
            // evaluate 'a + 1'. Parameter names are dropped, so the body must use the scope's
            // identifiers.
            return Eval(body.Trim().TrimEnd(';'));
        }

        private static string Unwrap(string code)
        {
            var trimmed = code.Trim();
            // Matches a bare identifier or a parenthesized parameter list before =>; the only
            // capture is everything after the arrow.
            var arrow = Regex.Match(trimmed, @"^(?:\([^)]*\)|[A-Za-z_][A-Za-z0-9_]*)\s*=>\s*(.+)$", RegexOptions.Singleline);
            if (arrow.Success) return arrow.Groups[1].Value.Trim();
            var ret = Regex.Match(trimmed, @"^return\s+(.+)$", RegexOptions.Singleline);
            return ret.Success ? ret.Groups[1].Value.Trim() : trimmed;
        }

        private JsonNode? Eval(string expr)
        {
            if (_expressionDepth >= MaxExpressionDepth) throw new SandboxException("invalid_expression");
            _expressionDepth++;
            try { return EvalCore(expr); }
            finally { _expressionDepth--; }
        }

        private JsonNode? EvalCore(string expr)
        {
            expr = expr.Trim();
            // Empty text evaluates to null, which Evaluate reports as empty_result at the top
            // level.
            if (expr.Length == 0) return null;
            // Only parentheses that enclose the whole expression are removed; '(a) + (b)' is left
            // to the operator splits.
            if (IsWrappedByParentheses(expr)) return Eval(expr[1..^1]);
            var ternary = SplitTernary(expr);
            // Example: "a ? b : c ? d : e" splits at the first top-level '?' and the matching ':'
            // after it. That gives condition "a", true branch "b" and false branch "c ? d : e".
            if (ternary is not null) return Eval(IsTruthy(Eval(ternary.Value.Condition)) ? ternary.Value.WhenTrue : ternary.Value.WhenFalse);

            // Operators are tried from loosest to tightest, each split at its rightmost top-level
            // occurrence, so 'a || b && c' becomes a || (b && c). '===' comes before '==' and '<='
            // before '<' so the longer token wins.
            foreach (var op in new[] { "||", "&&", "===", "!==", "==", "!=", "<=", ">=", "<", ">" })
                if (TrySplit(expr, op, out var left, out var right)) return Compare(Eval(left), op, Eval(right));
            // '+' and '-' are tried before '*' and '/', so they bind more loosely. Example: '10 -
            // 4 - 3' splits at the last '-' into '10 - 4' and '3', giving 6 - 3 = 3. Text that
            // starts with '-' skips the minus split so the sign stays with the number.
            foreach (var op in new[] { "+", "-", "*", "/" })
                if (op != "-" || !expr.StartsWith('-'))
                    if (TrySplit(expr, op, out var left, out var right)) return Arithmetic(Eval(left), op, Eval(right));
            // Only an operand that is boolean true yields false. Numbers, strings and null all
            // yield true here, unlike the IsTruthy rules.
            if (expr.StartsWith('!') && !expr.StartsWith("!=")) return !(Eval(expr[1..]) is JsonValue value && value.TryGetValue<bool>(out var truthy) && truthy);

            // Every path under actions is refused, with a different code in preview mode.
            if (expr.StartsWith("actions.", StringComparison.Ordinal))
                throw new SandboxException(preview ? "preview_forbidden" : "capability_denied");
            // Braced or bracketed text is built entry by entry rather than parsed as JSON, so
            // entries may themselves be expressions.
            if (expr[0] == '{' && expr[^1] == '}') return EvaluateObjectLiteral(expr[1..^1]);
            if (expr[0] == '[' && expr[^1] == ']') return EvaluateArrayLiteral(expr[1..^1]);
            if (expr is "true" or "false" or "null") return Literal(expr);
            // Dotted paths and method calls resolve here; anything else must be a literal or it
            // throws.
            if (TryMember(expr, out var member)) return member;
            return Literal(expr);
        }

        private JsonObject EvaluateObjectLiteral(string source)
        {
            var result = new JsonObject();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var entries = SplitTopLevel(source, ',');
            // Only non-empty entries count toward the 256 limit, so one trailing comma is not
            // counted.
            if (entries.Where(property => property.Trim().Length != 0).Count() > MaxLiteralEntries)
                throw new SandboxException("collection_too_large");
            for (var index = 0; index < entries.Count; index++)
            {
                var entry = entries[index].Trim();
                if (entry.Length == 0)
                {
                    // An empty entry is allowed only in last place. This permits one trailing
                    // comma and an empty '{}', but rejects ',,' and a leading comma.
                    if (index != entries.Count - 1) throw new SandboxException("invalid_expression");
                    continue;
                }
                // An entry with no top-level colon is shorthand. Example: 'a: 1, item' yields a =
                // 1 and item = the item local's value.
                var separator = FindTopLevelDelimiter(entry, ':');
                var key = ReadObjectKey(separator < 0 ? entry : entry[..separator].Trim());
                // These three names are refused as keys even when written in quotes.
                if (key is "constructor" or "__proto__" or "prototype") throw new SandboxException("prototype_pollution");
                // A repeated key fails rather than overwriting the earlier value.
                if (!keys.Add(key)) throw new SandboxException("invalid_expression");
                var valueSource = separator < 0 ? entry : entry[(separator + 1)..].Trim();
                if (valueSource.Length == 0) throw new SandboxException("invalid_expression");
                // DeepClone is needed because a JsonNode can have only one parent, and resolved
                // values are still attached to the locals.
                result.Add(key, Eval(valueSource)?.DeepClone());
            }
            return result;
        }

        private JsonArray EvaluateArrayLiteral(string source)
        {
            var result = new JsonArray();
            var entries = SplitTopLevel(source, ',');
            if (entries.Where(element => element.Trim().Length != 0).Count() > MaxLiteralEntries)
                throw new SandboxException("collection_too_large");
            for (var index = 0; index < entries.Count; index++)
            {
                var trimmed = entries[index].Trim();
                if (trimmed.Length == 0)
                {
                    if (index != entries.Count - 1) throw new SandboxException("invalid_expression");
                    continue;
                }
                // Cloned under the same one-parent rule as object values; a null result is kept as
                // a JSON null element.
                result.Add(Eval(trimmed)?.DeepClone());
            }
            return result;
        }

        /// <summary>
        /// Accepts an identifier as written, a double-quoted key decoded by JSON string rules, or a
        /// single-quoted key allowing only backslash, quote, n, r and t escapes.
        /// </summary>
        private static string ReadObjectKey(string key)
        {
            if (Regex.IsMatch(key, "^[A-Za-z_$][A-Za-z0-9_$]*$")) return key;
            if (key.Length >= 2 && key[0] == '"' && key[^1] == '"')
                try { return JsonSerializer.Deserialize<string>(key) ?? throw new SandboxException("invalid_expression"); }
                catch (JsonException) { throw new SandboxException("invalid_expression"); }
            if (key.Length >= 2 && key[0] == '\'' && key[^1] == '\'')
            {
                var raw = new StringBuilder(key.Length - 2);
                for (var index = 1; index < key.Length - 1; index++)
                {
                    // An unescaped quote inside means the outer quotes do not pair up.
                    if (key[index] == '\'') throw new SandboxException("invalid_expression");
                    if (key[index] != '\\') { raw.Append(key[index]); continue; }
                    // A backslash just before the closing quote has nothing to escape.
                    if (++index >= key.Length - 1) throw new SandboxException("invalid_expression");
                    raw.Append(key[index] switch
                    {
                        '\\' => '\\',
                        '\'' => '\'',
                        'n' => '\n',
                        'r' => '\r',
                        't' => '\t',
                        _ => throw new SandboxException("invalid_expression")
                    });
                }
                return raw.ToString();
            }
            throw new SandboxException("invalid_expression");
        }

        /// <summary>
        /// Example: 'a: 1, b: [2, 3]' yields 'a: 1' and ' b: [2, 3]', because the comma inside
        /// brackets is nested. Empty text yields one empty entry, which the literal builders accept
        /// as an empty collection.
        /// </summary>
        private static List<string> SplitTopLevel(string expression, char delimiter)
        {
            var result = new List<string>();
            var start = 0;
            foreach (var index in FindTopLevelDelimiters(expression, delimiter, firstOnly: false))
            {
                result.Add(expression[start..index]);
                start = index + 1;
            }
            result.Add(expression[start..]);
            return result;
        }

        /// <summary>
        /// Returns -1 when there is no top-level delimiter.
        /// </summary>
        private static int FindTopLevelDelimiter(string expression, char delimiter) =>
            FindTopLevelDelimiters(expression, delimiter, firstOnly: true).FirstOrDefault(-1);

        /// <summary>
        /// Delimiters inside strings or any kind of bracket are skipped. A stray closer, an
        /// unclosed quote or unbalanced brackets throw invalid_expression. With firstOnly the scan
        /// stops at the first match, and the remaining text is not balance-checked.
        /// </summary>
        private static List<int> FindTopLevelDelimiters(string expression, char delimiter, bool firstOnly)
        {
            var result = new List<int>();
            var parentheses = 0;
            var braces = 0;
            var brackets = 0;
            var quote = '\0';
            var escaped = false;
            for (var index = 0; index < expression.Length; index++)
            {
                var current = expression[index];
                if (quote != '\0')
                {
                    // A backslash consumes the next character, so an escaped quote does not close
                    // the string.
                    if (escaped) escaped = false;
                    else if (current == '\\') escaped = true;
                    else if (current == quote) quote = '\0';
                    continue;
                }
                if (current is '"' or '\'') { quote = current; continue; }
                if (current == delimiter && parentheses == 0 && braces == 0 && brackets == 0)
                {
                    result.Add(index);
                    if (firstOnly) return result;
                    continue;
                }
                switch (current)
                {
                    case '(': parentheses++; break;
                    case ')': parentheses--; break;
                    case '{': braces++; break;
                    case '}': braces--; break;
                    case '[': brackets++; break;
                    case ']': brackets--; break;
                }
                if (parentheses < 0 || braces < 0 || brackets < 0) throw new SandboxException("invalid_expression");
            }
            if (quote != '\0' || parentheses != 0 || braces != 0 || brackets != 0) throw new SandboxException("invalid_expression");
            return result;
        }

        /// <summary>
        /// Example: '(a) + (b)' returns false because depth returns to zero at the first ')',
        /// before the end of the text.
        /// </summary>
        private static bool IsWrappedByParentheses(string expression)
        {
            if (expression.Length < 2 || expression[0] != '(' || expression[^1] != ')') return false;
            var depth = 0;
            var quote = '\0';
            var escaped = false;
            for (var index = 0; index < expression.Length; index++)
            {
                var current = expression[index];
                if (quote != '\0')
                {
                    if (escaped) escaped = false;
                    else if (current == '\\') escaped = true;
                    else if (current == quote) quote = '\0';
                    continue;
                }
                if (current is '"' or '\'') { quote = current; continue; }
                if (current == '(') depth++;
                else if (current == ')')
                {
                    depth--;
                    if (depth == 0 && index != expression.Length - 1) return false;
                    if (depth < 0) return false;
                }
            }
            return depth == 0 && quote == '\0';
        }

        private bool TryMember(string expr, out JsonNode? value)
        {
            value = null;
            // Example: item.name.startsWith('x') gives target path item.name, method startsWith
            // and argument 'x'. The whole text between the outer parentheses is evaluated as one
            // expression.
            var call = Regex.Match(expr, @"^([A-Za-z_][A-Za-z0-9_\.]*)\.([A-Za-z_][A-Za-z0-9_]*)\((.*)\)$");
            if (call.Success)
            {
                var target = Resolve(call.Groups[1].Value);
                var method = call.Groups[2].Value;
                // An empty argument list passes null, which the string methods treat as an empty
                // string.
                var arg = string.IsNullOrWhiteSpace(call.Groups[3].Value) ? null : Eval(call.Groups[3].Value);
                value = Invoke(target, method, arg);
                return true;
            }
            if (Regex.IsMatch(expr, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
            {
                value = Resolve(expr);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Example: 'items.length' gives the array's count, and 'trigger.missing.x' gives null
        /// rather than failing. Only an unknown first name throws.
        /// </summary>
        private JsonNode? Resolve(string path)
        {
            var parts = path.Split('.');
            if (!_locals.TryGetValue(parts[0], out var current)) throw new SandboxException("unknown_identifier");
            for (var i = 1; i < parts.Length; i++)
            {
                if (parts[i] is "constructor" or "__proto__" or "prototype") throw new SandboxException("prototype_pollution");
                switch (current)
                {
                    case JsonObject obj when obj.TryGetPropertyValue(parts[i], out var child): current = child; break;
                    // length is the only property read from arrays; a path such as items.0
                    // resolves to null.
                    case JsonArray array when parts[i] == "length": current = array.Count; break;
                    default: return null;
                }
            }
            return current;
        }

        /// <summary>
        /// Strings support includes and startsWith with ordinal comparison, and arrays support
        /// includes. Every other combination throws unknown_method.
        /// </summary>
        private static JsonNode? Invoke(JsonNode? target, string method, JsonNode? arg)
        {
            if (method is "constructor" or "bind" or "apply" or "call") throw new SandboxException("forbidden_construct");
            if (target is JsonValue value && value.TryGetValue<string>(out var text))
            {
                if (method == "includes") return text.Contains(arg?.ToString() ?? "", StringComparison.Ordinal);
                if (method == "startsWith") return text.StartsWith(arg?.ToString() ?? "", StringComparison.Ordinal);
            }
            if (target is JsonArray array && method == "includes")
                return array.Any(item => item?.ToJsonString() == arg?.ToJsonString());
            throw new SandboxException("unknown_method");
        }

        private static JsonNode? Compare(JsonNode? left, string op, JsonNode? right)
        {
            // Both operands are already evaluated, so && and || return an operand JavaScript-style
            // without skipping the right side. Equality holds when the JSON texts match or the
            // string forms match, so 1 == '1' and 1 === '1' are both true, because AsString gives
            // '1' for each.
            var equal = left?.ToJsonString() == right?.ToJsonString() || (AsString(left) is { } l && AsString(right) is { } r && l == r);
            return op switch
            {
                "===" or "==" => equal,
                "!==" or "!=" => !equal,
                "&&" => IsTruthy(left) ? right : left,
                "||" => IsTruthy(left) ? left : right,
                "<" => AsNumber(left) < AsNumber(right),
                ">" => AsNumber(left) > AsNumber(right),
                "<=" => AsNumber(left) <= AsNumber(right),
                ">=" => AsNumber(left) >= AsNumber(right),
                _ => false
            };
        }

        private static JsonNode? Arithmetic(JsonNode? left, string op, JsonNode? right)
        {
            // If either side is a string, '+' concatenates the string forms, so 'id-' + 3 gives
            // 'id-3'. Otherwise both sides go through AsNumber and the result is always a double.
            if (op == "+" && ((left as JsonValue)?.TryGetValue<string>(out _) == true || (right as JsonValue)?.TryGetValue<string>(out _) == true))
                return AsString(left) + AsString(right);
            var a = AsNumber(left);
            var b = AsNumber(right);
            double result = op switch
            {
                "+" => a + b,
                "-" => a - b,
                "*" => a * b,
                "/" => b == 0 ? throw new SandboxException("runtime_error") : a / b,
                _ => throw new SandboxException("runtime_error")
            };
            return result;
        }

        private JsonNode? Literal(string expr)
        {
            if (expr == "true") return true;
            if (expr == "false") return false;
            if (expr == "null") return null;
            // Single-quoted text is returned without processing escapes, while double-quoted text
            // is decoded as a JSON string. Numbers are parsed with the invariant culture into
            // doubles.
            if (expr.Length >= 2 && expr[0] == '\'' && expr[^1] == '\'') return expr[1..^1];
            if (double.TryParse(expr, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return number;
            if ((expr.StartsWith('{') && expr.EndsWith('}')) || (expr.StartsWith('[') && expr.EndsWith(']')))
                try { return JsonNode.Parse(expr.Replace('\'', '\"')); }
                catch { throw new SandboxException("invalid_literal"); }
            if (expr.Length >= 2 && expr[0] == '"' && expr[^1] == '"')
                return JsonNode.Parse(expr);
            throw new SandboxException("invalid_expression");
        }

        /// <summary>
        /// Scans right to left, so the rightmost top-level match wins and operators of equal
        /// precedence group from the left. Because the scan runs backward, a closer raises depth.
        /// Index 0 is never a split point, which leaves a leading sign to the literal.
        /// </summary>
        private static bool TrySplit(string expr, string op, out string left, out string right)
        {
            var depth = 0;
            var quote = '\0';
            for (var i = expr.Length - 1; i >= 1; i--)
            {
                var ch = expr[i];
                if (quote != '\0')
                {
                    // Scanning backward, a quote closes the string only when an even number of
                    // backslashes precedes it.
                    if (ch == quote && !IsEscaped(expr, i)) quote = '\0';
                    continue;
                }
                if (ch is '"' or '\'') { quote = ch; continue; }
                if (ch is ')' or ']' or '}') depth++;
                else if (ch is '(' or '[' or '{') depth--;
                if (depth == 0 && i + op.Length <= expr.Length && expr.AsSpan(i, op.Length).SequenceEqual(op) && !IsPartOfIdent(expr, i, op.Length))
                {
                    left = expr[..i];
                    right = expr[(i + op.Length)..];
                    // The first match from the right ends the search; an empty side reports no
                    // split rather than trying further left.
                    return left.Length > 0 && right.Length > 0;
                }
            }
            left = right = "";
            return false;
        }

        /// <summary>
        /// Example: 'a ? b ? c : d : e' counts the second '?' as nested, so the first ':' pairs
        /// with it. That gives condition 'a', true branch 'b ? c : d' and false branch 'e'.
        /// </summary>
        private static (string Condition, string WhenTrue, string WhenFalse)? SplitTernary(string expr)
        {
            var depth = 0;
            var question = -1;
            var nested = 0;
            var quote = '\0';
            var escaped = false;
            for (var i = 0; i < expr.Length; i++)
            {
                var ch = expr[i];
                if (quote != '\0')
                {
                    if (escaped) escaped = false;
                    else if (ch == '\\') escaped = true;
                    else if (ch == quote) quote = '\0';
                    continue;
                }
                if (ch is '"' or '\'') { quote = ch; continue; }
                if (ch is '(' or '[' or '{') { depth++; continue; }
                if (ch is ')' or ']' or '}') { depth--; continue; }
                if (depth != 0) continue;
                if (ch == '?') { if (question < 0) question = i; else nested++; }
                else if (ch == ':' && question >= 0)
                {
                    if (nested > 0) nested--;
                    else return (expr[..question], expr[(question + 1)..i], expr[(i + 1)..]);
                }
            }
            return null;
        }

        private static bool IsEscaped(string expr, int index)
        {
            var count = 0;
            // An odd run of backslashes before the index escapes the character; two backslashes
            // escape each other.
            for (var j = index - 1; j >= 0 && expr[j] == '\\'; j--) count++;
            return count % 2 == 1;
        }

        private static bool IsPartOfIdent(string expr, int index, int length)
        {
            // True means the sign at this index is not a binary operator; only single-character
            // '+' and '-' are ever exempted.
            if (length != 1 || expr[index] is not ('+' or '-')) return false;
            // A sign right after another operator is unary, as in "a * -1", and one after a digit's
            // "e" belongs to the number, as in "1e-5".
            var before = expr[..index].TrimEnd();
            return before.Length == 0 || "+-*/<>=!&|?:(,".Contains(before[^1]) || (index >= 2 && expr[index - 1] is 'e' or 'E' && char.IsDigit(expr[index - 2]));
        }

        /// <summary>
        /// null, false, 0, the empty string, and empty arrays and objects count as false. Booleans
        /// are tested before numbers.
        /// </summary>
        private static bool IsTruthy(JsonNode? node) => node switch
        {
            null => false,
            JsonValue value when value.TryGetValue<bool>(out var boolean) => boolean,
            JsonValue value when value.TryGetValue<double>(out var number) => number != 0,
            JsonValue value when value.TryGetValue<int>(out var count) => count != 0,
            JsonValue value when value.TryGetValue<string>(out var text) => text.Length > 0,
            JsonArray values => values.Count > 0,
            JsonObject values => values.Count > 0,
            _ => true
        };

        /// <summary>
        /// Non-string nodes use their JSON text with outer quotes trimmed: the number 3 gives '3',
        /// and an object gives its JSON text. A null node gives null.
        /// </summary>
        private static string? AsString(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : node?.ToJsonString().Trim('"');

        /// <summary>
        /// Anything that is not a number is parsed from its string form, and unparseable values,
        /// including null and booleans, become 0.
        /// </summary>
        private static double AsNumber(JsonNode? node) => node is JsonValue value && value.TryGetValue<double>(out var number)
            ? number
            : double.TryParse(AsString(node), CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;

        /// <summary>
        /// Copies the property into a fresh node tree, so the locals do not depend on the input
        /// document. A non-object input or a missing property gives null.
        /// </summary>
        private static JsonNode? Read(JsonElement input, string name) =>
            input.ValueKind == JsonValueKind.Object && input.TryGetProperty(name, out var child)
                ? JsonNode.Parse(child.GetRawText())
                : null;
    }
}
