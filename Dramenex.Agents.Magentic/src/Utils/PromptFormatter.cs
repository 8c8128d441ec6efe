/*
 * Fills {key} placeholders in a template from a dictionary using ordinal matching. Null values
 * become empty text, and unknown placeholders stay as written.
 */
namespace Dramenex.Agents.Magentic.Utils;

internal static class PromptFormatter
{
    public static string Format(string template, IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(values);

        var formatted = template;
        foreach (var (key, value) in values)
        {
            // Keys are applied in dictionary order, so text inserted for one key can itself be
            // replaced by a later key.
            formatted = formatted.Replace("{" + key + "}", value ?? string.Empty, StringComparison.Ordinal);
        }

        return formatted;
    }
}
