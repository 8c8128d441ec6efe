/*
 * Maps the manager's next-speaker name to a participant. An exact case-sensitive match wins;
 * otherwise only "coder", in any case, resolves, to the first participant whose name starts with
 * "coder_". Blank or unmatched names give null, while "Coder" with writer and coder_py gives
 * coder_py.
 */
namespace Dramenex.Agents.Magentic.Utils;

internal static class MagenticParticipantResolver
{
    public static string? ResolveName(string? requestedName, IEnumerable<string> participantNames)
    {
        ArgumentNullException.ThrowIfNull(participantNames);

        if (string.IsNullOrWhiteSpace(requestedName))
        {
            return null;
        }

        var names = participantNames.Where(name => !string.IsNullOrWhiteSpace(name)).ToArray();

        var exact = names.FirstOrDefault(name => string.Equals(name, requestedName, StringComparison.Ordinal));
        if (exact is not null)
        {
            return exact;
        }

        if (!string.Equals(requestedName, "coder", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return names.FirstOrDefault(name => name.StartsWith("coder_", StringComparison.OrdinalIgnoreCase));
    }
}
