using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Canonical package-contribution identifier helpers (package ID + local contribution ID).
/// </summary>
public static class ContributionIdentity
{
    /// <summary>
    /// Each part must be 2 to 128 characters of lowercase letters, digits, dots and hyphens,
    /// starting with a letter or digit. "a" and "Pkg" are rejected; "ab" is accepted.
    /// </summary>
    private static readonly Regex PackageIdPattern = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    private static readonly Regex LocalIdPattern = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);

    /// <summary>
    /// Formats a validated package-local contribution identifier as <c>packageId:contributionId</c>.
    /// </summary>
    /// <param name="packageId">Unique package identifier.</param>
    /// <param name="contributionId">Package-local contribution identifier.</param>
    /// <returns>A canonical qualified identifier.</returns>
    /// <exception cref="ArgumentException">When either component is null, empty, or malformed.</exception>
    public static string Format(string packageId, string contributionId)
    {
        if (!TryFormat(packageId, contributionId, out var result))
        {
            throw new ArgumentException("package and contribution ids must be package-local identifiers");
        }

        return result;
    }

    /// <summary>
    /// Attempts to format a validated package-local contribution identifier as <c>packageId:contributionId</c>.
    /// </summary>
    /// <param name="packageId">Unique package identifier.</param>
    /// <param name="contributionId">Package-local contribution identifier.</param>
    /// <param name="qualified">Receives the canonical qualified identifier when valid.</param>
    /// <returns>True when both arguments are valid package-local identifiers.</returns>
    public static bool TryFormat(string? packageId, string? contributionId, out string qualified)
    {
        // This stays empty on every failure path.
        qualified = string.Empty;
        if (packageId is null || contributionId is null)
        {
            return false;
        }

        // A colon is reserved as the separator; neither ID may contain one.
        if (contributionId.Contains(':') || packageId.Contains(':'))
        {
            return false;
        }

        if (!PackageIdPattern.IsMatch(packageId) || !LocalIdPattern.IsMatch(contributionId))
        {
            return false;
        }

        qualified = packageId + ":" + contributionId;
        return true;
    }

    /// <summary>
    /// Attempts to parse a canonical package-local identifier into its components.
    /// </summary>
    /// <returns>True when the input is a valid, non-ambiguous package-local qualified identifier.</returns>
    public static bool TryParse(string? qualified, out string packageId, out string contributionId)
    {
        packageId = string.Empty;
        contributionId = string.Empty;
        if (string.IsNullOrWhiteSpace(qualified))
        {
            return false;
        }

        // There must be exactly one colon with text on both sides, so ":x", "pkg:" and "pkg:a:b"
        // are rejected.
        var separatorIndex = qualified.IndexOf(':');
        if (separatorIndex <= 0 || separatorIndex != qualified.LastIndexOf(':') || separatorIndex == qualified.Length - 1)
        {
            return false;
        }

        // The parts are assigned before pattern validation, so after a pattern failure the out
        // values are non-empty. Only the return value says whether they are usable.
        packageId = qualified[..separatorIndex];
        contributionId = qualified[(separatorIndex + 1)..];
        return PackageIdPattern.IsMatch(packageId) && LocalIdPattern.IsMatch(contributionId);
    }
}
