/*
 * Decides whether an installed extension may move to a catalog version, collecting errors and
 * notes instead of throwing. Evaluate parses both version strings with the private SemanticVersion
 * parser and compares them. It then checks that the target lists the required update channel.
 * UpdateAvailable is true only for a strictly newer target, and CanUpdate also needs an empty
 * error list. Equal versions return early with a note and skip the channel check. A downgrade
 * still runs the channel check, so every problem is reported together.
 */
using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

public sealed record ModuleUpdatePolicyResult(
    bool UpdateAvailable,
    bool CanUpdate,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Notes);

public static class ModuleUpdatePolicy
{
    public static ModuleUpdatePolicyResult Evaluate(
        string installedVersion,
        string targetVersion,
        IReadOnlyList<string> targetUpdateChannels,
        UpdateChannel requiredChannel = UpdateChannel.Stable)
    {
        List<string> errors = [];
        List<string> notes = [];
        // A null channel list is treated as empty, so it ends in the "does not declare
        // updateChannels" error rather than an exception.
        IReadOnlyList<string> channels = targetUpdateChannels ?? [];
        // The parse is short-circuited, so an unparsable installed version leaves the target
        // unparsed; one combined message covers both, and both flags come back false.
        if (!SemanticVersion.TryParse(installedVersion, out SemanticVersion? installed) ||
            !SemanticVersion.TryParse(targetVersion, out SemanticVersion? target))
        {
            errors.Add($"Extension versions must use semantic versioning for updates. Installed version: {installedVersion}; catalog version: {targetVersion}.");
            return new(false, false, errors, notes);
        }

        int comparison = installed.CompareTo(target);
        if (comparison == 0)
        {
            notes.Add("Installed version already matches the selected catalog version.");
            return new(false, false, errors, notes);
        }
        // A downgrade is recorded as an error but does not return, so channel problems are still
        // added.
        if (comparison > 0)
        {
            errors.Add($"Refusing to downgrade extension from {installedVersion} to {targetVersion}.");
        }

        // The enum name is lower-cased, e.g. Stable becomes "stable", and is matched against the
        // declared channels ignoring case.
        string requiredChannelName = ChannelName(requiredChannel);
        if (channels.Count == 0)
        {
            errors.Add($"Target extension does not declare updateChannels; {requiredChannelName} updates require an explicit channel.");
        }
        else if (!channels.Any(channel => string.Equals(channel, requiredChannelName, StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add($"Target extension is not published for the {requiredChannelName} update channel.");
        }

        // For example, installed 1.2.0, target 1.3.0 and channels ["Stable"] give comparison -1
        // with no errors, so the result is (true, true); going from 2.0 to 1.9 gives (false,
        // false).
        return new(comparison < 0, comparison < 0 && errors.Count == 0, errors, notes);
    }

    private static string ChannelName(UpdateChannel channel)
        => channel.ToString().ToLowerInvariant();

    /// <summary>
    /// A version is a numeric core of any length plus dot-separated pre-release identifiers; build
    /// metadata is not kept.
    /// </summary>
    private sealed record SemanticVersion(IReadOnlyList<int> Core, IReadOnlyList<string> PreRelease) : IComparable<SemanticVersion>
    {
        public static bool TryParse(string value, out SemanticVersion version)
        {
            version = new([], []);
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            // "+build" is dropped first, so "1.2.3-beta.1+abc" becomes core "1.2.3" and
            // pre-release "beta.1".
            string withoutBuild = value.Trim().Split('+', 2)[0];
            string[] releaseParts = withoutBuild.Split('-', 2);
            // Each core part must parse as a non-negative int or the whole parse fails; empty
            // segments are removed, so "1..2" parses as [1, 2].
            int?[] core = releaseParts[0].Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(static part => int.TryParse(part, out int number) && number >= 0 ? number : (int?)null)
                .ToArray();
            if (core.Length == 0 || core.Any(static part => part is null))
            {
                return false;
            }
            // Empty identifiers are dropped, so "1.0-" has no pre-release and compares like "1.0".
            string[] prerelease = releaseParts.Length > 1
                ? releaseParts[1].Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : [];
            version = new(core.Select(static part => part!.Value).ToArray(), prerelease);
            return true;
        }

        public int CompareTo(SemanticVersion? other)
        {
            if (other is null)
            {
                return 1;
            }
            // Missing core parts count as zero, so "1.2" equals "1.2.0".
            int length = Math.Max(Core.Count, other.Core.Count);
            for (int index = 0; index < length; index++)
            {
                int left = index < Core.Count ? Core[index] : 0;
                int right = index < other.Core.Count ? other.Core[index] : 0;
                int comparison = left.CompareTo(right);
                if (comparison != 0)
                {
                    return comparison;
                }
            }
            // Without a pre-release a version ranks higher, so 1.0.0 is above 1.0.0-rc.
            if (PreRelease.Count == 0 && other.PreRelease.Count == 0)
            {
                return 0;
            }
            if (PreRelease.Count == 0)
            {
                return 1;
            }
            if (other.PreRelease.Count == 0)
            {
                return -1;
            }
            int preleaseLength = Math.Max(PreRelease.Count, other.PreRelease.Count);
            // When all shared identifiers match, the shorter list ranks lower, so "alpha" is below
            // "alpha.1".
            for (int index = 0; index < preleaseLength; index++)
            {
                if (index >= PreRelease.Count)
                {
                    return -1;
                }
                if (index >= other.PreRelease.Count)
                {
                    return 1;
                }
                string left = PreRelease[index];
                string right = other.PreRelease[index];
                bool leftIsNumeric = int.TryParse(left, out int leftNumber);
                bool rightIsNumeric = int.TryParse(right, out int rightNumber);
                // Two numbers compare numerically ("rc.2" is below "rc.10"), and a number ranks
                // below text; otherwise an ordinal string compare is used.
                int comparison = leftIsNumeric && rightIsNumeric
                    ? leftNumber.CompareTo(rightNumber)
                    : leftIsNumeric
                        ? -1
                        : rightIsNumeric
                            ? 1
                            : string.Compare(left, right, StringComparison.Ordinal);
                if (comparison != 0)
                {
                    return comparison;
                }
            }
            return 0;
        }
    }
}
