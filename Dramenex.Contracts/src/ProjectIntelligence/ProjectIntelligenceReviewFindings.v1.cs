/*
 * Builds stable SHA-256 fingerprints for review findings and decides whether a finding qualifies
 * to become a bug.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Dramenex.Contracts.ProjectIntelligence;

public static class ProjectIntelligenceReviewFindings
{
    public static string Fingerprint(string repositoryId, string category, string component, string trigger)
    {
        static string Normalize(string text) => string.Join(' ', (text ?? "")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        // Backslashes become slashes and any '#' suffix is dropped, so "Src\\A.cs#L10" yields
        // "src/a.cs".
        component = Normalize((component ?? "").Replace('\\', '/').Split('#')[0]);
        // repositoryId is hashed as given, while the other parts are whitespace-collapsed and
        // lowercased.
        var value = string.Join('\u000A', [repositoryId, Normalize(category), component, Normalize(trigger)]);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Cheap field checks run first, and because &amp;&amp; short-circuits, full validation runs
    /// only when all of them pass.
    /// </summary>
    public static bool CanCreateBug(ProjectIntelligenceReviewFindingRevision finding) =>
        finding.Category == "bug" && finding.Status == "supported" &&
        finding.EvidenceStrength is "reproduced" or "code_path" && finding.Scope.RepositoryId is not null &&
        (finding.Evidence?.Count ?? 0) > 0 && ProjectIntelligenceValidation.Validate(finding).IsValid;
}
