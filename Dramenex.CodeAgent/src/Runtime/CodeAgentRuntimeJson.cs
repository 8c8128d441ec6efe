/*
 * Turns an arguments JSON string into a standalone element, using an empty object for null, blank
 * or malformed input.
 */
namespace Dramenex.CodeAgent.Runtime;

using System.Text.Json;

internal static class CodeAgentRuntimeJson
{
    public static JsonElement ParseArgs(string argumentsJson)
    {
        try
        {
            using var document = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            // Cloning keeps the element usable after the document is disposed.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            using var document = JsonDocument.Parse("{}");
            return document.RootElement.Clone();
        }
    }
}
