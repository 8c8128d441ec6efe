/*
 * Turns a code-session start request into a release-specialist run. Apply copies the request body,
 * turns off orchestration and team runs, and appends the release instructions from Instructions to
 * the initial prompt. Instructions is fixed text that changes only with the plan's recorded main
 * branch.
 */
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

internal static class WorkbenchReleaseSpecialist
{
    /// <summary>
    /// The with-expression returns a new body and leaves the given one unchanged, carrying over
    /// every member not set here. The instructions follow the existing prompt after a blank line.
    /// If the prompt is null, concatenation treats it as empty, so the new prompt starts with two
    /// newlines.
    /// </summary>
    internal static BundledLocalRuntime.StartCodeSessionBody Apply(
        BundledLocalRuntime.StartCodeSessionBody body,
        ProjectIntelligenceWorkbenchPlanRevision plan) =>
        body with
        {
            Orchestrator = "none",
            TeamRun = null,
            WorkbenchInitialPrompt = body.WorkbenchInitialPrompt + "\n\n" + Instructions(plan)
        };

    /// <summary>
    /// Builds four paragraphs joined by blank lines. Only the source-branch sentence reads from the
    /// plan; the rest of the text is the same for every plan.
    /// </summary>
    internal static string Instructions(ProjectIntelligenceWorkbenchPlanRevision plan) =>
        "Act as the single release specialist for this project. Read the project's recorded release process and its actual configured repository process guide before any release effect. For a Dramenex repository, the authoritative guide is docs/dramenex-platform/RELEASE-OPERATOR-GUIDE.md. Use that path only when it is the actual guide for this repository. If no applicable process or guide is available, stop and ask the user for it; never invent release commands or a replacement process."
        + "\n\n"
        + "The recorded release source branch is " + plan.Versions.MainBranch + ". Preserve the recorded targets. Create the release branch required by the guide before starting the canonical release process. A release occupies its separate specialist slot and remains included in agent usage and cost."
        + "\n\n"
        + "Preserve raw session output and actual artifact, build, acceptance and publication receipts. Record versions and included work only when supported by the applicable guide's release evidence. Agent-captured ledger records remain reported; describe a version as published only when the guide-required publication evidence establishes it. Source preparation, queued jobs, successful builds and passing tests do not establish publication. Never simulate release success, manufacture publication evidence, or claim independent verification from an agent report."
        + "\n\n"
        + "After the guide-required release evidence is available, read the exact current included Task/Bug revisions and call code_record_release while this release work item is still running or verifying. Require an accepted same-scope receipt for the requested version and every exact included work-item revision, with all included relations, before calling CompleteSelectedWorkItem with every canonical step and current evidence. The release record and included_reported relations are reported evidence pending independent verification; the capture tool does not publish or verify a release. If capture is partial or uncertain, inspect its durable receipts and reconcile before completion.";
}
