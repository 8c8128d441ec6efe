namespace Dramenex.CodeAgent.Memory;

/// <summary>
/// One section in the keep-it-current project memory pack.
/// </summary>
/// <param name="Slug">
/// File name without extension under <c>memory/</c> (lowercase, hyphenated).
/// </param>
/// <param name="Title">Human label w/ proper caps used in prompts.</param>
/// <param name="Required">True for sections that must be populated before memory is considered complete.</param>
/// <param name="AppendOnly">True for sections like <c>decisions</c> that are always appended, never overwritten.</param>
/// <param name="Description">One-line description of the section.</param>
/// <param name="Skeleton">Initial markdown body used when seeding a fresh workspace.</param>
public sealed record MemoryPackSection(
    string Slug,
    string Title,
    bool Required,
    bool AppendOnly,
    string Description,
    string Skeleton);

/// <summary>
/// Canonical section registry for the project memory pack.
/// </summary>
public static class MemoryPackLayout
{
    /// <summary>
    /// All sections supported by the pack, in their canonical order.
    /// </summary>
    public static IReadOnlyList<MemoryPackSection> Sections { get; } =
    [
        new MemoryPackSection(
            Slug: "overview",
            Title: "Overview",
            Required: true,
            AppendOnly: false,
            Description: "What this project is, who uses it, top-level structure.",
            Skeleton: """
                # Overview

                Short paragraph describing the project's purpose, its primary
                users, and its top-level deliverable.

                - Repo URL:
                - Deploy URL(s):
                - Primary owners / on-call:
                """),

        new MemoryPackSection(
            Slug: "architecture",
            Title: "Architecture",
            Required: true,
            AppendOnly: false,
            Description: "Components, data flow, key abstractions.",
            Skeleton: """
                # Architecture

                Bullet the major components and how they fit together.

                - Component A -> does X, lives at `path/to/component-a/`
                - Component B -> does Y, lives at `path/to/component-b/`
                - Data flow:
                    1. ...
                    2. ...
                """),

        new MemoryPackSection(
            Slug: "build",
            Title: "Build",
            Required: false,
            AppendOnly: false,
            Description: "Exact commands to install dependencies and compile.",
            Skeleton: """
                # Build

                Exact command(s) to install dependencies and compile from a
                fresh clone. Terse, command-first, no prose.

                ```bash
                # install
                # build
                ```
                """),

        new MemoryPackSection(
            Slug: "test",
            Title: "Test",
            Required: false,
            AppendOnly: false,
            Description: "Exact commands to run tests, single-test filter, coverage.",
            Skeleton: """
                # Test

                ```bash
                # all tests
                # single test
                # coverage
                ```
                """),

        new MemoryPackSection(
            Slug: "run",
            Title: "Run",
            Required: false,
            AppendOnly: false,
            Description: "Exact commands to run the app locally.",
            Skeleton: """
                # Run

                ```bash
                # dev server / command entry point
                ```
                """),

        new MemoryPackSection(
            Slug: "env-setup",
            Title: "Env setup",
            Required: false,
            AppendOnly: false,
            Description: "Required env vars, secrets, external services.",
            Skeleton: """
                # Env setup

                - `ENV_VAR_NAME` - where it's read, what happens if missing
                - External services that must be running locally:
                """),

        new MemoryPackSection(
            Slug: "conventions",
            Title: "Conventions",
            Required: false,
            AppendOnly: false,
            Description: "Code style, naming, patterns this project actually follows.",
            Skeleton: """
                # Conventions

                Coding, branching, review and test rules every contributor
                must follow.

                - ...
                """),

        new MemoryPackSection(
            Slug: "commands",
            Title: "Commands",
            Required: false,
            AppendOnly: false,
            Description: "Task-runner cheatsheet - lint, format, deploy, generate.",
            Skeleton: """
                # Commands

                Copy-paste-ready commands. Prefer `{{env.KEY}}` references for
                values defined in `memory/environment/values.json`.

                ## Setup
                ```bash
                # {{env.SETUP_CMD}}
                ```

                ## Test
                ```bash
                # {{env.TEST_CMD}}
                ```
                """),

        new MemoryPackSection(
            Slug: "dependencies",
            Title: "Dependencies",
            Required: false,
            AppendOnly: false,
            Description: "Runtime versions, key libraries, why chosen.",
            Skeleton: """
                # Dependencies

                - Runtime: <Node 22 / .NET 8 / Python 3.12 / ...>
                - Package manager:
                - Key libraries (why chosen):
                """),

        new MemoryPackSection(
            Slug: "decisions",
            Title: "Decisions",
            Required: false,
            AppendOnly: true,
            Description: "Append-only log of important decisions.",
            Skeleton: """
                # Decisions

                Newest entries on top. Format:
                `[YYYY-MM-DD] Title - context, decision, consequence.`
                """),
    ];

    /// <summary>
    /// Sections the pack must have populated before it is considered complete.
    /// </summary>
    public static IEnumerable<MemoryPackSection> RequiredSections =>
        Sections.Where(section => section.Required);

    /// <summary>
    /// Returns the registered section for <paramref name="slug"/>, or
    /// <see langword="null"/> when no such section exists.
    /// </summary>
    public static MemoryPackSection? TryGetSection(string slug) =>
        Sections.FirstOrDefault(section => string.Equals(
            section.Slug,
            slug,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// File name on disk for a section (same as <see cref="MemoryPackSection.Slug"/> with <c>.md</c>).
    /// </summary>
    public static string FileName(MemoryPackSection section) => section.Slug + ".md";

    /// <summary>
    /// All file names of the pack's sections under <c>memory/</c>.
    /// </summary>
    public static IEnumerable<string> AllFileNames() =>
        Sections.Select(FileName);
}
