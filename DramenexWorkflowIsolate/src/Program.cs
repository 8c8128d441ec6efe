/*
 * Runs one sandboxed script evaluation as a child process. A fixed readiness script must succeed
 * before the ready marker is printed. Then a JSON request is read from standard input, evaluated,
 * and written back as a JSON result, exiting 0 when Ok and 2 otherwise.
 */
using System.Text.Json;
using Dramenex.Contracts.Workflow;

namespace DramenexWorkflowIsolate;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        using (var readinessInput = JsonDocument.Parse("{\"input\":{\"value\":1},\"item\":{\"ready\":true}}"))
        {
            var readiness = SandboxedTypeScript.Evaluate(new SandboxedTypeScript.Request("return ({ ready: item.ready, input: input.value });", readinessInput.RootElement, false, 500, null, null));
            if (!readiness.Ok || readiness.Value is not { } readinessValue)
            {
                throw new InvalidOperationException("The sandbox runtime failed its readiness check.");
            }

            // Serializing the readiness payload uses the same conversion as the real result, so a
            // serialization failure surfaces before the marker is printed.
            _ = JsonSerializer.Serialize(ResultPayload(readiness, readinessValue));
        }
        Console.Out.WriteLine(SandboxedTypeScript.IsolateReadyMarker);
        // Flushing ensures the parent sees the marker before this process blocks reading stdin.
        Console.Out.Flush();
        // ReadToEndAsync returns only once the parent closes stdin.
        using var input = JsonDocument.Parse(await Console.In.ReadToEndAsync());
        var root = input.RootElement;
        // Only "code" is required; absent fields default to no input, preview false, 500 ms, and
        // no expected type or cardinality.
        var result = SandboxedTypeScript.Evaluate(new SandboxedTypeScript.Request(
            root.GetProperty("code").GetString() ?? "",
            root.TryGetProperty("input", out var requestInput) ? requestInput.Clone() : default,
            root.TryGetProperty("preview", out var preview) && preview.GetBoolean(),
            root.TryGetProperty("timeoutMs", out var timeout) ? timeout.GetInt32() : 500,
            root.TryGetProperty("expectedType", out var expectedType) ? expectedType.GetString() : null,
            root.TryGetProperty("expectedCardinality", out var expectedCardinality) ? expectedCardinality.GetString() : null));
        Console.Write(JsonSerializer.Serialize(ResultPayload(result, result.Value)));
        return result.Ok ? 0 : 2;
    }

    internal static Dictionary<string, object?> ResultPayload(SandboxedTypeScript.Result result, JsonElement? value)
    {
        // A present value is copied from its raw text, so the payload no longer refers to the
        // caller's document.
        return new Dictionary<string, object?>
        {
            ["ok"] = result.Ok,
            ["code"] = result.Code,
            ["runtime"] = result.Runtime,
            ["runtimeVersion"] = result.RuntimeVersion,
            ["value"] = value.HasValue ? JsonSerializer.Deserialize<object?>(value.Value.GetRawText()) : null
        };
    }
}
