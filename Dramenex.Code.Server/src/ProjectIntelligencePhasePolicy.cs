/*
 * Holds a fixed table of phase policy templates and derives stable text, hashes and identifiers
 * from them. Each phase's rules are the two baseline rules followed by one rule specific to that
 * phase. Templates can be looked up or listed, and turned into a line-based manifest whose SHA-256
 * digest is the content fingerprint. RecordId and IdempotencyKey both embed Version, so raising it
 * yields new identifiers for the same inputs.
 */
namespace Dramenex.Code.Server;
using Dramenex.Contracts.ProjectIntelligence;

internal sealed record ProjectIntelligencePhasePolicyRuleTemplate(string Key, string Statement);
internal sealed record ProjectIntelligencePhasePolicyTemplate(string Phase, IReadOnlyList<ProjectIntelligencePhasePolicyRuleTemplate> Rules);

internal static class ProjectIntelligencePhasePolicy
{
    public const int Version = 1;
    public const string DecisionMakerId = "dramenex:project-intelligence-phase-policy-template/v1";
    private const string LocatorPrefix = "platform/src/Dramenex.Code.Server/ProjectIntelligencePhasePolicy.cs#v1/";
    /// <summary>
    /// The baseline rules are spread first into every template, so each phase ends up with three
    /// rules and the baseline ones come first.
    /// </summary>
    private static readonly ProjectIntelligencePhasePolicyRuleTemplate[] BaselineRules =
    [
        new("preserve-user-work", "Keep changes scoped to the user's request. Preserve unrelated user work, and report pre-existing changes rather than modifying or cleaning them."),
        new("verify-and-report", "Verify changed behavior with relevant checks. Distinguish verified results from assumptions, and record unknowns or unverified estimates honestly.")
    ];
    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive, so "Discovery" does not match the
    /// "discovery" entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ProjectIntelligencePhasePolicyTemplate> Templates = new Dictionary<string, ProjectIntelligencePhasePolicyTemplate>(StringComparer.Ordinal)
    {
        ["discovery"] = new("discovery", [.. BaselineRules, new ProjectIntelligencePhasePolicyRuleTemplate("evidence-first", "During discovery, separate observed project facts from assumptions. Record unknowns as unknown and do not infer repository technologies, project intent, or delivery status from names alone.")]),
        ["prototyping"] = new("prototyping", [.. BaselineRules, new ProjectIntelligencePhasePolicyRuleTemplate("default-branch-prototype", "For prototyping changes, work directly on the repository's configured default branch and commit there; do not create or use a worktree. Respect the current account's repository permissions and all configured branch protections. If direct work or commit is blocked, stop and explain the blocker; do not bypass protection, create a worktree, or treat this rule as granting permission.")]),
        ["development"] = new("development", [.. BaselineRules, new ProjectIntelligencePhasePolicyRuleTemplate("reviewed-development-branch", "For development changes, use a task-scoped branch distinct from the configured default branch. Do not commit directly to the default branch. Use a worktree only when the repository's existing policy permits it and the task benefits from one. Follow required checks and review, and never bypass branch protection.")]),
        ["stabilization"] = new("stabilization", [.. BaselineRules, new ProjectIntelligencePhasePolicyRuleTemplate("stabilization-controls", "During stabilization, limit changes to scoped fixes and release blockers. Work on a non-default branch, run required validation, and follow review and branch-protection requirements. Do not publish or deploy without separate explicit authorization.")]),
        ["maintenance"] = new("maintenance", [.. BaselineRules, new ProjectIntelligencePhasePolicyRuleTemplate("maintenance-controls", "During maintenance, limit changes to scoped maintenance, security, and compatibility work. Work on a non-default branch, run required validation, and follow review and branch-protection requirements. Do not publish, deploy, alter permissions, or change branch protection without separate explicit authorization.")])
    };

    /// <summary>
    /// An unknown phase yields null rather than an exception, so callers must check the result.
    /// </summary>
    public static ProjectIntelligencePhasePolicyTemplate? Find(string phase) => Templates.TryGetValue(phase, out var template) ? template : null;

    /// <summary>
    /// A new sorted array is built on each read, in ordinal order: development, discovery,
    /// maintenance, prototyping, stabilization.
    /// </summary>
    public static IReadOnlyList<ProjectIntelligencePhasePolicyTemplate> All => Templates.Values.OrderBy(template => template.Phase, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The phase is appended as given, without checking that a template exists for it.
    /// </summary>
    public static string Locator(string phase) => LocatorPrefix + phase;

    public static string Manifest(ProjectIntelligencePhasePolicyTemplate template)
    {
        // Every manifest line ends in a newline, including the last one. Because the digest hashes
        // this exact text, any change to the wording, order or Version changes the digest.
        var builder = new System.Text.StringBuilder()
            .Append("dramenex-project-intelligence-phase-policy\n")
            .Append("version=").Append(Version).Append('\n')
            .Append("phase=").Append(template.Phase).Append('\n');
        // Each rule takes two lines, a key line and then its statement, in the template's rule
        // order.
        foreach (var rule in template.Rules) builder.Append("rule=").Append(rule.Key).Append('\n').Append(rule.Statement).Append('\n');
        return builder.ToString();
    }

    public static string ContentDigest(ProjectIntelligencePhasePolicyTemplate template)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Manifest(template)));
        // The result is "sha256:" followed by 64 lowercase hex characters.
        return "sha256:" + Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string RecordId(string prefix, ProjectIntelligenceScope scope, long applicationRevision, string suffix)
    {
        // Version, revision and suffix are joined with newlines. Account and project are then put
        // in front of them before hashing.
        var content = $"{Version}\n{applicationRevision}\n{suffix}";
        var body = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{scope.AccountId}\n{scope.ProjectId}\n{content}"));
        // The prefix is added outside the hash, so the same inputs always give the same id: the
        // prefix plus 64 lowercase hex characters.
        return prefix + Convert.ToHexString(body).ToLowerInvariant();
    }

    /// <summary>
    /// The key is plain text rather than a hash and carries no account or project. For example,
    /// revision 7, kind "x" and suffix "y" give "pi-phase-policy:v1:application:7:x:y".
    /// </summary>
    public static string IdempotencyKey(long applicationRevision, string recordKind, string suffix) =>
        $"pi-phase-policy:v{Version}:application:{applicationRevision}:{recordKind}:{suffix}";
}
