/*
 * Implements the dramenex-ext inspect command over an in-memory store. Argv is scanned for secret,
 * token and host-path material, parsed into a FlagState, and resolved to a seeded project or
 * package. That target's files or raw archive entries become an InspectEnvelope with checksums,
 * digest, SBOM, provenance and signature. Pre-extract validation rejects links, duplicates,
 * traversal, tampering, disallowed WIT interfaces and malformed signature fields before any
 * document is built. Success and failure both go through Succeed or Deny, then Seal, which rescans
 * the whole output and can swap in a secret_in_cli diagnostic. Run logs each final result in the
 * store, and ApplyDocument replays JSON fixtures after seeding the store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// All members are static, and per-run state lives in the DramenexExtInspectStore passed in.
/// Separate stores therefore share no projects, packages, telemetry choice or invocation history.
/// </summary>
public static class DramenexExtInspect
{
    /// <summary>
    /// Contract and ContractVersion are echoed into every success and diagnostic document. Execute
    /// compares the requested version against the literal 1, so a change here needs a matching
    /// change there.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-inspect";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText matches these three strings verbatim, each alongside a broader pattern. A hit
    /// yields secret_in_cli, private_token_forbidden or host_path_forbidden respectively.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4011canaryNEVER";
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4011private";
    public const string Prefix = "dramenex-ext://inspect/";
    public const string PackagePrefix = "dramenex-ext://package/";
    public const string DocumentKind = "dramenex-ext-inspect";
    public const string HelpKind = "dramenex-ext-inspect-help";
    public const string DefaultId = "dev.example.skill";
    public const string ProviderId = "dev.example.provider";
    public const string MediaType = "application/vnd.dramenex.ext.package+json";
    public const string Layout = "dramenex.ext.package.v1";
    public const string ArchiveKind = "canonical-json";
    public const string Compression = "identity";
    /// <summary>
    /// Every archive entry gets Epoch and ModeFile in place of a real timestamp and permission, and
    /// provenance uses Epoch as its timestamp, so these fields never vary between runs.
    /// </summary>
    public const string Epoch = "1970-01-01T00:00:00Z";
    public const string ModeFile = "0644";
    public const string Canonicalization = "dramenex.package.canonicalization.v2";
    public const string SignAlgorithm = "ed25519";
    public const string Schema = "dramenex.ext.inspect.v1";

    /// <summary>
    /// Commands and Sources are published in the help document. Execute recognizes help and inspect
    /// by direct string comparison, and Sources also feeds KnownSources for --source validation.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands =
    [
        "help",
        "inspect"
    ];

    /// <summary>
    /// This list is published only in the help document. Parsing is driven by LongFlags and
    /// ShortFlags, so a new flag must also be added there and to SetFlag.
    /// </summary>
    public static readonly IReadOnlyList<string> FlagNames =
    [
        "--contract-version",
        "--help",
        "--id",
        "--json",
        "--no-telemetry",
        "--package",
        "--project",
        "--quiet",
        "--source",
        "--telemetry",
        "--verbose"
    ];

    public static readonly IReadOnlyList<string> Sources =
    [
        "package",
        "project"
    ];

    /// <summary>
    /// Listed as the fields entry of every signature block built by UnsignedSignature, and in the
    /// bad-signature fixture.
    /// </summary>
    public static readonly IReadOnlyList<string> SignedFields =
    [
        "contracts",
        "digests",
        "identity",
        "permissions",
        "provenance",
        "sbom",
        "version"
    ];

    /// <summary>
    /// The null member lets a WIT description with no world pass, and ValidatePreExtract also skips
    /// the world check when World is null. The compatibility section of an inspect document lists
    /// only the four named worlds.
    /// </summary>
    public static readonly IReadOnlyList<string?> AllowedWorlds =
    [
        null,
        "event-async",
        "event-compat",
        "provider-async",
        "provider-compat"
    ];

    public static readonly IReadOnlyList<string> AllowedImports =
    [
        "dramenex:host/config@0.1.0",
        "dramenex:host/events@0.1.0",
        "wasi:cli/environment@0.2.0",
        "wasi:cli/exit@0.2.0",
        "wasi:cli/stderr@0.2.0",
        "wasi:cli/stdin@0.2.0",
        "wasi:cli/stdout@0.2.0",
        "wasi:clocks/wall-clock@0.2.0",
        "wasi:io/error@0.2.0",
        "wasi:io/streams@0.2.0"
    ];

    /// <summary>
    /// Any export outside these three yields bad_import at /wit/exports, under the same exact
    /// matching as imports.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedExports =
    [
        "dramenex:extension/provider@0.1.0",
        "dramenex:extension/skill@0.1.0",
        "dramenex:extension/theme@0.1.0"
    ];

    /// <summary>
    /// Exit codes group by cause: 2 for usage and archive-structure denials, 3 for contract version
    /// and storage, 4 for secret, token or host-path material, and 130 for cancellation. Deny and
    /// Seal take their exit codes from here through ExitCodeFor.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(
        StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["unknown_project"] = 2,
        ["unknown_package"] = 2,
        ["unknown_source"] = 2,
        ["symlink_forbidden"] = 2,
        ["hardlink_forbidden"] = 2,
        ["duplicate_entry"] = 2,
        ["path_traversal"] = 2,
        ["tamper_detected"] = 2,
        ["bad_import"] = 2,
        ["bad_signature"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130
    };

    /// <summary>
    /// These ordinal sets are built once from the public lists. Lookups are case-sensitive, and the
    /// world set holds null as a member.
    /// </summary>
    private static readonly HashSet<string?> AllowedWorldSet = new(AllowedWorlds, StringComparer.Ordinal);
    private static readonly HashSet<string> AllowedImportSet = new(AllowedImports, StringComparer.Ordinal);
    private static readonly HashSet<string> AllowedExportSet = new(AllowedExports, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownSources = new(Sources, StringComparer.Ordinal);

    /// <summary>
    /// Accepted ids are 2 to 128 characters: a lowercase letter or digit followed by 1 to 127
    /// lowercase letters, digits, dots or hyphens. dev.example.skill matches. A single character,
    /// an uppercase letter, an underscore or a slash does not, so an id/digest pair never matches
    /// as a whole.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PackageId = new(
        "^[a-z0-9][a-z0-9.-]{1,127}$",
        System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// SafeFlag and SafeShort only decide whether an unknown flag's name is echoed in the
    /// diagnostic's flag field. A name failing them, such as --Weird or -1, is reported as null
    /// instead.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SafeFlag = new(
        "^--[a-z][a-z0-9-]{0,63}$",
        System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex SafeShort = new(
        "^-[A-Za-z]$",
        System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
        System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// These are substring patterns that ignore case. Bearer followed by whitespace, or either
    /// prefix in any case anywhere in a value, counts as a private token.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PrivateToken = new(
        "ntcmd_|github_pat_|bearer\\s+",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
        System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// A value containing either prefix in any case counts as secret material. ScanText tests this
    /// before tokens and host paths, so it takes precedence.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SecretMaterial = new(
        "sk_live_|sk_test_",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
        System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Maps each long flag to its FlagState key and to whether it is a switch. Switches reject an
    /// inline =value; the others take an inline value or the next argument. --package fills the
    /// packageRef key.
    /// </summary>
    private static readonly Dictionary<string, (string key, bool boolean)> LongFlags = new(
        StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--project"] = ("project", false),
        ["--package"] = ("packageRef", false),
        ["--id"] = ("id", false),
        ["--source"] = ("source", false)
    };

    /// <summary>
    /// Only four switches have short aliases. Value-taking flags have no short form, and a bundle
    /// such as -jq is an unknown flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose"
    };

    /// <summary>
    /// The storage argument is handed to the store unchanged. Execute later denies any store whose
    /// Storage is not brokered-memory.
    /// </summary>
    public static DramenexExtInspectStore CreateStore(string? storage = null)
    {
        return new DramenexExtInspectStore(storage);
    }

    public static string InspectRoot(string packageId)
    {
        return $"{Prefix}{packageId}/";
    }

    /// <summary>
    /// Builds the digest-qualified package root. InspectDocument uses it for package.root and, for
    /// package targets, for the top-level root.
    /// </summary>
    public static string InspectPackageRoot(string packageId, string digest)
    {
        return $"{PackagePrefix}{packageId}/{digest}/";
    }

    /// <summary>
    /// Lines are joined with \n and there is no trailing newline. Succeed adds the final newline
    /// when this text becomes stdout.
    /// </summary>
    public static string RenderHelp()
    {
        return string.Join('\n',
            "dramenex-ext inspect - inspect extension artifacts without execution",
            "",
            "Usage:",
            "  dramenex-ext inspect [--json] [--project dramenex-ext://inspect/<id>/]",
            "  dramenex-ext inspect [--json] --package dramenex-ext://package/<id>/<digest>/",
            "",
            "Commands:",
            "  help      Show this help",
            "  inspect   Inspect a virtual project or package (default)",
            "",
            "Inspect never extracts archives, never instantiates a component, and never executes guest code.");
    }

    /// <summary>
    /// Builds a fresh store for each call, so invocations, telemetry choice and seeded data do not
    /// carry over between calls.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null)
    {
        return Run(CreateStore(storage), argv, cancelled, contractVersion);
    }

    /// <summary>
    /// This is the only path that logs. Every result is appended to store.Invocations after Seal
    /// has had the last word, so the logged code is the final one.
    /// </summary>
    public static DramenexExtCliResult Run(
        DramenexExtInspectStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null argv items become empty strings, so scanning and parsing never see null. An empty
        // item then counts as a positional and, alone, gives unknown_command.
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // The log keeps the 32 most recent invocations; the 33rd add drops the oldest entry.
        if (store.Invocations.Count > 32)
        {
            store.Invocations.RemoveAt(0);
        }

        return result;
    }

    /// <summary>
    /// Runs a fixture through ApplyDocument and compares only the keys present under expected: ok,
    /// code, exitCode, command, status, json and stdout. A missing expected object yields no
    /// mismatches. A stdout difference is ignored whenever the json matched. Without a store a
    /// fresh one is created, so seeded data does not leak between fixtures.
    /// </summary>
    public static (DramenexExtCliResult result, IReadOnlyList<string> mismatches, bool matches) EvaluateFixture(
        JsonElement document,
        DramenexExtInspectStore? store = null)
    {
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) &&
            expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var okExpected) &&
                result.Ok != okExpected.GetBoolean())
            {
                mismatches.Add("ok");
            }

            // An expected code of JSON null matches only a result whose Code is null, which
            // Succeed produces.
            if (expected.TryGetProperty("code", out var codeValue))
            {
                string? codeExpected = codeValue.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                    ? null
                    : codeValue.GetString();

                if (result.Code != codeExpected)
                {
                    mismatches.Add("code");
                }
            }

            if (expected.TryGetProperty("exitCode", out var exitExpected) &&
                result.ExitCode != exitExpected.GetInt32())
            {
                mismatches.Add("exitCode");
            }

            if (expected.TryGetProperty("command", out var commandExpected) &&
                result.Command != commandExpected.GetString())
            {
                mismatches.Add("command");
            }

            if (expected.TryGetProperty("status", out var statusExpected) &&
                result.Status != statusExpected.GetString())
            {
                mismatches.Add("status");
            }

            // Both sides go through DramenexExtCli.CanonicalJson and are compared as strings.
            // jsonEqual is false when expected has no json key.
            bool jsonEqual = expected.TryGetProperty("json", out var jsonExpected) &&
                DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())) ==
                    DramenexExtCli.CanonicalJson(JsonNode.Parse(jsonExpected.GetRawText()));

            if (expected.TryGetProperty("json", out jsonExpected) && !jsonEqual)
            {
                mismatches.Add("json");
            }

            // When expected has no json key, jsonEqual is false, so stdout must match exactly.
            if (expected.TryGetProperty("stdout", out var stdoutExpected) &&
                result.Stdout != stdoutExpected.GetString() && !jsonEqual)
            {
                mismatches.Add("stdout");
            }
        }

        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// Tries three shapes in order. An object with a commands array is replayed recursively against
    /// the same store, and the last result is returned. Otherwise a seed section is merged into the
    /// store, then argv, cancelled and contractVersion are passed to Run. A non-object document
    /// runs with empty argv.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtInspectStore store)
    {
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("commands", out var commands) &&
            commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var command in commands.EnumerateArray())
            {
                last = ApplyDocument(command, store);
            }

            // An empty commands array returns invalid_usage at /argv in human mode. Deny builds it
            // directly, so it never passes through Run and is not logged.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        // A seeded project or package replaces any store entry with the same id and leaves other
        // ids untouched.
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("seed", out var seed) &&
            seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("projects", out var projects) && projects.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in projects.EnumerateObject())
                {
                    store.Projects[property.Name] = NormalizeProject(property.Name, property.Value);
                }
            }

            if (seed.TryGetProperty("packages", out var packageSeed) &&
                packageSeed.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in packageSeed.EnumerateObject())
                {
                    store.Packages[property.Name] = NormalizePackage(property.Name, property.Value);
                }
            }

            // An archive seed becomes a single package stored under seed.packageId. When that key
            // is absent or JSON null, the id is dev.example.seeded.
            if (seed.TryGetProperty("archive", out var archiveSeed) &&
                archiveSeed.ValueKind == JsonValueKind.Object)
            {
                string id = seed.TryGetProperty("packageId", out var pkgId)
                    ? pkgId.GetString() ?? "dev.example.seeded"
                    : "dev.example.seeded";
                store.Packages[id] = NormalizePackage(id, archiveSeed);
            }
        }

        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("argv", out var argvValue) &&
            argvValue.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argvValue.EnumerateArray())
            {
                argv.Add(item.GetString() ?? "");
            }
        }

        // Only a literal JSON true cancels; any other value, including the string true, does not.
        bool cancelled = document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("cancelled", out var cancelledValue) &&
            cancelledValue.ValueKind == JsonValueKind.True;

        // A numeric contractVersion becomes an int and anything else is read as a string. JSON
        // null gives null, which Execute treats as no requested version.
        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("contractVersion", out var contractValue))
        {
            contractVersion = contractValue.ValueKind == JsonValueKind.Number
                ? contractValue.GetInt32()
                : contractValue.GetString();
        }

        return Run(store, argv, cancelled, contractVersion);
    }

    public static string ScanInspectText(string value) => ScanText(value);

    /// <summary>
    /// Runs checks in a fixed order and returns the first denial: raw argv scan, cancellation,
    /// storage, parsing, quiet/verbose conflict, contract version, then dispatch. Scanning before
    /// parsing reports sensitive material even inside an unknown flag or after --. Telemetry
    /// choices reach the store before the contract check, so they persist even when that check
    /// denies.
    /// </summary>
    private static DramenexExtCliResult Execute(
        DramenexExtInspectStore store,
        string[] argv,
        bool cancelled,
        object? contractVersion)
    {
        // Denials before parsing use ArgvIncludesJson, so --json or -j anywhere in argv still
        // gives JSON output. The inline form --json=... is not recognized there.
        string? scanned = ScanValues(argv);
        if (scanned != null)
        {
            return Deny(store, scanned, "/argv", ArgvIncludesJson(argv));
        }

        // Cancellation outranks every later check but not the scan, so a cancelled run containing
        // a secret reports secret_in_cli.
        if (cancelled)
        {
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        }

        if (store.Storage != Storage)
        {
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
        }

        // A parse failure carries the JSON mode parsed so far, so a --json placed after the bad
        // argument has not yet been seen.
        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            return Deny(
                store,
                parsed.Code,
                parsed.Pointer,
                parsed.State.Json,
                parsed.Command,
                parsed.Flag);
        }

        var state = parsed.State;
        // Both switches together are rejected, even when help was requested.
        if (state.Quiet && state.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", state.Json, parsed.Command);
        }

        // When both --telemetry and --no-telemetry are given, the opt-out is applied second and
        // wins. Giving neither leaves the stored choice unchanged.
        if (state.Telemetry)
        {
            store.TelemetryOptIn = true;
        }

        if (state.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // The --contract-version flag overrides the caller's value. An int is compared directly;
        // anything else goes through int.TryParse on its string form, and unparsable text becomes
        // int.MinValue so it fails. Thus 1 and "1" pass, while "v1" or 2 give
        // unknown_contract_version.
        object? contractToUse = state.ContractVersion ?? contractVersion;
        if (contractToUse != null &&
            (contractToUse is int number
                ? number
                : int.TryParse(contractToUse.ToString(), out int parsedNumber) ? parsedNumber : int.MinValue) != 1)
        {
            return Deny(store, "unknown_contract_version", "/contractVersion", state.Json, parsed.Command);
        }

        string command = parsed.Command;
        // --help or -h wins over the positional command, so inspect --help prints help instead of
        // inspecting.
        if (state.Help || command == "help")
        {
            return Succeed(store, state, HelpDocument(store), RenderHelp(), "help");
        }

        if (command == "inspect")
        {
            return Inspect(store, state);
        }

        // Any other single positional, such as build or an empty string, gives unknown_command,
        // and the name is reported as given.
        return Deny(store, "unknown_command", "/argv", state.Json, command);
    }

    /// <summary>
    /// Runs resolution, envelope building, content scan, pre-extract validation, neighbour
    /// composition and document building in that order. Each failure returns a denial at /target or
    /// at the validator's pointer. ComposeNeighbors is reached only for a target that passed every
    /// check.
    /// </summary>
    private static DramenexExtCliResult Inspect(DramenexExtInspectStore store, FlagState state)
    {
        var resolved = ResolveTarget(store, state);
        if (!resolved.Ok)
        {
            return Deny(store, resolved.Code!, resolved.Pointer!, state.Json, "inspect");
        }

        var envelope = resolved.Kind == "package"
            ? PackageEnvelope(resolved.Package!)
            : ProjectEnvelope(resolved.Project!);

        // Scanning precedes structural validation. An entry that is both a symlink and holds a
        // secret therefore reports the sensitive-material code.
        string? scanned = ScanEnvelope(envelope);
        if (scanned != null)
        {
            return Deny(store, scanned, "/target", state.Json, "inspect");
        }

        // The tuple is (ok, code, pointer); code and pointer are non-null whenever ok is false.
        var pre = ValidatePreExtract(envelope);
        if (!pre.Item1)
        {
            return Deny(store, pre.Item2!, pre.Item3!, state.Json, "inspect");
        }

        // Runs sibling CLIs against the store's Cli, Doctor and Templates members, only after all
        // checks have passed.
        var composed = ComposeNeighbors(store, resolved);
        var document = InspectDocument(store, resolved, envelope, composed);
        string packageId = resolved.Kind == "package" ? resolved.Package!.Id : resolved.Project!.Id;
        return Succeed(
            store,
            state,
            document,
            $"dramenex-ext inspect: {packageId} (guest not executed, not instantiated)\n",
            "inspect");
    }

    /// <summary>
    /// Assembles the success document from the target and envelope. Manifest, signature, SBOM and
    /// provenance parts are deep-cloned, because a JsonNode may have only one parent and the
    /// envelope still holds them.
    /// </summary>
    private static JsonObject InspectDocument(
        DramenexExtInspectStore store,
        ResolvedTarget resolved,
        InspectEnvelope envelope,
        JsonObject composed)
    {
        string packageId = resolved.Kind == "package" ? resolved.Package!.Id : resolved.Project!.Id;
        string? language = resolved.Kind == "package" ? resolved.Package!.Language : resolved.Project!.Language;
        string supportTier = resolved.Kind == "package" ? resolved.Package!.SupportTier : resolved.Project!.SupportTier;
        var manifest = envelope.Manifest;
        // When the manifest has no contributions object, an empty five-category skeleton stands
        // in.
        var contributions = manifest["contributions"] as JsonObject ?? new JsonObject
        {
            ["cells"] = new JsonArray(),
            ["config"] = new JsonArray(),
            ["events"] = new JsonArray(),
            ["surfaces"] = new JsonArray(),
            ["tools"] = new JsonArray()
        };

        var archiveEntries = new JsonArray();
        // Lists entries in ordinal path order, with mode and mtime forced to ModeFile and Epoch
        // whatever the entry carries. Size and digest come from the entry itself.
        foreach (var entry in envelope.Entries.OrderBy(item => item.Path, StringComparer.Ordinal))
        {
            archiveEntries.Add(new JsonObject
            {
                ["digest"] = entry.Digest,
                ["kind"] = "file",
                ["mode"] = ModeFile,
                ["mtime"] = Epoch,
                ["path"] = entry.Path,
                ["size"] = entry.Size
            });
        }

        // A missing signed flag counts as unsigned and adds the unsigned_envelope warning under
        // trust.
        bool signed = envelope.Signature["signed"]?.GetValue<bool>() ?? false;
        var warnings = new JsonArray();
        if (!signed)
        {
            warnings.Add("unsigned_envelope");
        }

        var hashes = new JsonObject();
        foreach (var (path, digest) in envelope.Checksums.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            hashes[path] = digest;
        }

        // Top-level cells and events prefer the manifest's own arrays, then those under
        // contributions, then an empty array. For packages root is the digest-qualified package
        // root, for projects the inspect root. The compatibility worlds omit the null member of
        // AllowedWorlds.
        return new JsonObject
        {
            ["archive"] = new JsonObject
            {
                ["compression"] = Compression,
                ["entries"] = (JsonNode)archiveEntries,
                ["extracted"] = false,
                ["kind"] = ArchiveKind
            },
            ["cells"] = (JsonNode?)manifest["cells"]?.DeepClone() ?? contributions["cells"]?.DeepClone() ?? new JsonArray(),
            ["command"] = "inspect",
            ["compatibility"] = new JsonObject
            {
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["language"] = JsonString(language),
                ["supportTier"] = supportTier,
                ["worlds"] = ToArray(AllowedWorlds.Where(world => world != null).Cast<string>())
            },
            ["compose"] = composed,
            ["config"] = (JsonNode?)manifest["config"]?.DeepClone() ?? new JsonObject
            {
                ["schema"] = null,
                ["values"] = new JsonObject()
            },
            ["contributions"] = contributions.DeepClone(),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = DocumentKind,
            ["events"] = (JsonNode?)manifest["events"]?.DeepClone() ?? contributions["events"]?.DeepClone() ?? new JsonArray(),
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["extracted"] = false,
            ["hashes"] = hashes,
            ["instantiated"] = false,
            ["liveComponent"] = false,
            ["manifest"] = manifest.DeepClone(),
            ["ok"] = true,
            ["package"] = new JsonObject
            {
                ["digest"] = envelope.Digest,
                ["id"] = packageId,
                ["layout"] = Layout,
                ["mediaType"] = MediaType,
                ["root"] = InspectPackageRoot(packageId, envelope.Digest),
                ["version"] = envelope.Version
            },
            ["policy"] = new JsonObject
            {
                ["warnings"] = new JsonArray("inspect_does_not_instantiate")
            },
            ["provenance"] = envelope.Provenance?.DeepClone(),
            ["redaction"] = new JsonObject
            {
                ["hostPaths"] = true,
                ["privateKeys"] = true,
                ["privateTokens"] = true,
                ["secrets"] = true
            },
            ["root"] = resolved.Kind == "package" ? InspectPackageRoot(packageId, envelope.Digest) : InspectRoot(packageId),
            ["sbom"] = envelope.Sbom?.DeepClone(),
            ["schema"] = Schema,
            ["signature"] = envelope.Signature.DeepClone(),
            ["source"] = resolved.Kind,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["target"] = resolved.Kind,
            ["telemetry"] = TelemetryView(store),
            ["trust"] = new JsonObject
            {
                ["signed"] = signed,
                ["warnings"] = warnings
            },
            ["wit"] = WitObject(envelope.Wit)
        };
    }

    private static JsonObject ComposeNeighbors(DramenexExtInspectStore store, ResolvedTarget resolved)
    {
        var thinDoctor = DramenexExtCli.Run(store.Cli, ["--json", "doctor"]);
        var thinCheck = DramenexExtCli.Run(store.Cli, ["--json", "check"]);
        var thinNew = DramenexExtCli.Run(store.Cli, ["new"]);
        var thinInspect = DramenexExtCli.Run(store.Cli, ["inspect"]);
        var doctorCheck = DramenexExtDoctorCheck.Run(store.Doctor, ["--json", "doctor"]);
        DramenexExtCliResult? projectCheck = null;
        if (resolved.Kind == "project" &&
            store.Doctor.Projects.ContainsKey(resolved.Project!.Id))
        {
            projectCheck = DramenexExtDoctorCheck.Run(
                store.Doctor,
                ["--json", "check", "--project", $"dramenex-ext://project/{resolved.Project.Id}/"]);
        }

        var templates = DramenexExtTemplates.Run(store.Templates, ["--json", "template", "--help"]);

        return new JsonObject
        {
            ["doctor"] = new JsonObject
            {
                ["code"] = JsonString(doctorCheck.Code),
                ["executedGuest"] = false,
                ["ok"] = doctorCheck.Ok
            },
            ["doctorCheck"] = projectCheck == null
                ? null
                : new JsonObject
                {
                    ["code"] = JsonString(projectCheck.Code),
                    ["executedGuest"] = false,
                    ["ok"] = projectCheck.Ok
                },
            ["templates"] = JsonString(templates.Ok ? "dramenex-ext-templates" : templates.Code),
            ["templatesCache"] = "dramenex-ext://cache/templates/index.json",
            ["thinCheck"] = new JsonObject
            {
                ["code"] = JsonString(thinCheck.Code),
                ["ok"] = thinCheck.Ok
            },
            ["thinDoctor"] = new JsonObject
            {
                ["code"] = JsonString(thinDoctor.Code),
                ["ok"] = thinDoctor.Ok
            },
            ["thinInspect"] = JsonString(thinInspect.Code),
            ["thinNew"] = JsonString(thinNew.Code)
        };
    }

    /// <summary>
    /// Resolves in this order: --project together with --package is invalid_usage, and an unknown
    /// --source is rejected even when it would go unused. Then --package is tried, then --project.
    /// Otherwise --id, defaulting to dev.example.skill, is read per --source, which defaults to
    /// project. With no flags the default skill project is inspected.
    /// </summary>
    private static ResolvedTarget ResolveTarget(DramenexExtInspectStore store, FlagState state)
    {
        if (state.Project != null && state.PackageRef != null)
        {
            return ResolvedTarget.Fail("invalid_usage", "/flags");
        }

        if (state.Source != null && !KnownSources.Contains(state.Source))
        {
            return ResolvedTarget.Fail("unknown_source", "/flags/source");
        }

        // ParseLocator decides by prefix, so an inspect or project locator given to --package
        // still parses. Its id is then looked up among packages.
        if (state.PackageRef != null)
        {
            var locator = ParseLocator(state.PackageRef, "package");
            if (!locator.Ok)
            {
                return locator;
            }

            var package = FindPackage(store, locator.Id!, locator.Digest);
            if (package == null)
            {
                return ResolvedTarget.Fail("unknown_package", "/flags/package");
            }

            return ResolvedTarget.PackageOk(package);
        }

        if (state.Project != null)
        {
            var locator = ParseLocator(state.Project, "project");
            if (!locator.Ok)
            {
                return locator;
            }

            if (!store.Projects.TryGetValue(locator.Id!, out var project))
            {
                return ResolvedTarget.Fail("unknown_project", "/flags/project");
            }

            return ResolvedTarget.ProjectOk(project);
        }

        // Lookup failures below point at /flags/id, while locator parse failures point at /flags.
        string source = state.Source ?? "project";
        var parsed = ParseLocator(state.Id ?? DefaultId, source);
        if (!parsed.Ok)
        {
            return parsed;
        }

        if (source == "package")
        {
            var package = FindPackage(store, parsed.Id!, parsed.Digest);
            if (package == null)
            {
                return ResolvedTarget.Fail("unknown_package", "/flags/id");
            }

            return ResolvedTarget.PackageOk(package);
        }

        if (!store.Projects.TryGetValue(parsed.Id!, out var projectValue))
        {
            return ResolvedTarget.Fail("unknown_project", "/flags/id");
        }

        return ResolvedTarget.ProjectOk(projectValue);
    }

    private static ResolvedTarget ParseLocator(string raw, string kind)
    {
        // The raw locator is scanned first, so a host path or token reports its own code at /flags
        // before any prefix handling.
        string? scanned = ScanText(raw);
        if (scanned != null)
        {
            return ResolvedTarget.Fail(scanned, "/flags");
        }

        if (raw.StartsWith(PackagePrefix, StringComparison.Ordinal))
        {
            string rest = raw[PackagePrefix.Length..].TrimEnd('/');
            int slash = rest.IndexOf('/');
            string id = slash == -1 ? rest : rest[..slash];
            string? digest = slash == -1 ? null : rest[(slash + 1)..].TrimEnd('/');
            if (!PackageId.IsMatch(id))
            {
                return ResolvedTarget.Fail("unknown_package", "/flags");
            }

            return new ResolvedTarget
            {
                Ok = true,
                Id = id,
                Digest = string.IsNullOrEmpty(digest) ? null : digest
            };
        }

        // The whole remainder must be a valid id, so an inspect locator with an extra path segment
        // is unknown_project.
        if (raw.StartsWith(Prefix, StringComparison.Ordinal))
        {
            string rest = raw[Prefix.Length..].TrimEnd('/');
            if (!PackageId.IsMatch(rest))
            {
                return ResolvedTarget.Fail("unknown_project", "/flags");
            }

            return new ResolvedTarget
            {
                Ok = true,
                Id = rest
            };
        }

        if (raw.StartsWith("dramenex-ext://project/", StringComparison.Ordinal))
        {
            string rest = raw["dramenex-ext://project/".Length..].TrimEnd('/');
            if (!PackageId.IsMatch(rest))
            {
                return ResolvedTarget.Fail("unknown_project", "/flags");
            }

            return new ResolvedTarget { Ok = true, Id = rest };
        }

        if (raw.StartsWith("dramenex-ext://", StringComparison.Ordinal))
        {
            return ResolvedTarget.Fail(kind == "package" ? "unknown_package" : "unknown_project", "/flags");
        }

        // A bare value must itself be a valid id; otherwise, for example My_Skill, it is
        // invalid_usage.
        if (LooksLikeHostPath(raw) || !PackageId.IsMatch(raw))
        {
            return ResolvedTarget.Fail(LooksLikeHostPath(raw) ? "host_path_forbidden" : "invalid_usage", "/flags");
        }

        return new ResolvedTarget { Ok = true, Id = raw };
    }

    /// <summary>
    /// Returns null for an unknown id, or when both the requested and stored digests are present
    /// and differ. A package stored without a digest matches any requested digest.
    /// </summary>
    private static InspectPackage? FindPackage(DramenexExtInspectStore store, string id, string? digest)
    {
        if (!store.Packages.TryGetValue(id, out var package))
        {
            return null;
        }

        if (digest != null && package.Digest != null && package.Digest != digest)
        {
            return null;
        }

        return package;
    }

    private static InspectEnvelope ProjectEnvelope(InspectProject project)
    {
        var files = StripPrefix(project.Root, project.Files);
        return BuildEnvelope(
            files,
            new EnvelopeIdentity
            {
                Id = project.Id,
                Kind = "project",
                Language = project.Language,
                SupportTier = project.SupportTier,
                Version = "1.0.0",
                Wit = project.Wit
            });
    }

    /// <summary>
    /// Takes three sources in order. A package with raw entries and no files becomes an envelope of
    /// those entries as given, so ValidateEntries sees their kinds and paths unchanged. Otherwise a
    /// prebuilt envelope is returned as stored. Otherwise one is built from the files with any
    /// supplied signature, checksums, digest and tamper flag.
    /// </summary>
    private static InspectEnvelope PackageEnvelope(InspectPackage package)
    {
        if (package.Entries is { Count: > 0 } entries && package.Files.Count == 0)
        {
            return new InspectEnvelope
            {
                Checksums = package.Checksums ??
                    new Dictionary<string, string>(StringComparer.Ordinal),
                Digest = package.Digest ?? "sha256:hostile",
                Entries = package.Entries,
                Manifest = package.Manifest ?? new JsonObject { ["id"] = package.Id },
                Signature = package.Signature ?? UnsignedSignature("sha256:hostile"),
                Version = package.Version,
                Wit = package.Wit ?? EmptyWit()
            };
        }

        if (package.Envelope != null)
        {
            return package.Envelope;
        }

        return BuildEnvelope(
            package.Files,
            new EnvelopeIdentity
            {
                Id = package.Id,
                Kind = "package",
                Language = package.Language,
                SupportTier = package.SupportTier,
                Version = package.Version,
                Wit = package.Wit,
                Signature = package.Signature,
                Checksums = package.Checksums,
                Digest = package.Digest,
                ForcedTamper = package.ForcedTamper
            });
    }

    /// <summary>
    /// Runs checks in order and stops at the first failure: archive entries, file scan and
    /// traversal, checksums, the forced tamper flag, WIT world, imports and exports, then signature
    /// fields. A disallowed world is also reported as bad_import, at /wit/world.
    /// </summary>
    private static (bool Ok, string? Code, string? Pointer) ValidatePreExtract(InspectEnvelope envelope)
    {
        var structural = ValidateEntries(envelope.Entries);
        if (!structural.Ok)
        {
            return structural;
        }

        foreach (var (path, content) in envelope.Files)
        {
            string? scanned = ScanText(path) ?? ScanText(content);
            if (scanned != null)
            {
                return (false, scanned, "/files");
            }

            if (PathTraversal(path))
            {
                return (false, "path_traversal", "/files/" + path);
            }
        }

        // Compares only checksum paths that have a file, so a checksum for a missing file is
        // ignored. A differing content digest, for example after editing cells.json, gives
        // tamper_detected at /checksums/cells.json.
        foreach (var (path, digest) in envelope.Checksums)
        {
            if (envelope.Files.TryGetValue(path, out var content) && DigestOf(content) != digest)
            {
                return (false, "tamper_detected", "/checksums/" + path);
            }
        }

        // ForcedTamper fails even when every checksum matched.
        if (envelope.ForcedTamper)
        {
            return (false, "tamper_detected", "/checksums");
        }

        var wit = envelope.Wit;
        if (wit.World != null && !AllowedWorldSet.Contains(wit.World))
        {
            return (false, "bad_import", "/wit/world");
        }

        foreach (string item in wit.Imports)
        {
            if (!AllowedImportSet.Contains(item))
            {
                return (false, "bad_import", "/wit/imports");
            }
        }

        foreach (string item in wit.Exports)
        {
            if (!AllowedExportSet.Contains(item))
            {
                return (false, "bad_import", "/wit/exports");
            }
        }

        // Runs only when signed is true and reads only fields of the signature object. Non-empty
        // signature and keyId are required, and algorithm and payloadDigest are checked only when
        // present. A non-null privateKey field is refused.
        if (envelope.Signature["signed"]?.GetValue<bool>() ?? false)
        {
            string? sig = envelope.Signature["signature"]?.GetValue<string>();
            string? keyId = envelope.Signature["keyId"]?.GetValue<string>();
            if (string.IsNullOrEmpty(sig) || string.IsNullOrEmpty(keyId))
            {
                return (false, "bad_signature", "/signature");
            }

            string? alg = envelope.Signature["algorithm"]?.GetValue<string>();
            if (alg != null && alg != SignAlgorithm)
            {
                return (false, "bad_signature", "/signature/algorithm");
            }

            string? payload = envelope.Signature["payloadDigest"]?.GetValue<string>();
            if (payload != null && payload != envelope.Digest)
            {
                return (false, "bad_signature", "/signature/payloadDigest");
            }

            if (envelope.Signature.ContainsKey("privateKey") && envelope.Signature["privateKey"] != null)
            {
                return (false, "bad_signature", "/signature");
            }
        }

        return (true, null, null);
    }

    /// <summary>
    /// Checks entries in array order and reports the first failure at /entries/&lt;index&gt;.
    /// </summary>
    private static (bool Ok, string? Code, string? Pointer) ValidateEntries(
        IReadOnlyList<InspectArchiveEntry> entries)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            string pointer = $"/entries/{index}";
            // An empty kind means file. symlink and hardlink get their own codes, and any other
            // kind, such as directory, is also reported as symlink_forbidden.
            string kind = string.IsNullOrEmpty(entry.Kind) ? "file" : entry.Kind;

            if (kind == "symlink")
            {
                return (false, "symlink_forbidden", pointer);
            }

            if (kind == "hardlink")
            {
                return (false, "hardlink_forbidden", pointer);
            }

            if (kind != "file")
            {
                return (false, "symlink_forbidden", pointer);
            }

            string path = entry.Path ?? "";
            string? scanned = ScanText(path) ?? ScanText(entry.Content) ?? ScanText(entry.Link);
            if (scanned != null)
            {
                return (false, scanned, pointer);
            }

            // An empty path counts as traversal, so a pathless entry fails here.
            if (string.IsNullOrEmpty(path) || PathTraversal(path))
            {
                return (false, "path_traversal", pointer);
            }

            // Duplicates are exact ordinal matches: assets/a.json twice fails on the second, while
            // A.json and a.json both pass.
            if (!seen.Add(path))
            {
                return (false, "duplicate_entry", pointer);
            }

            // Content is verified only when an entry carries both a digest and content; an entry
            // missing either passes this check.
            if (entry.Digest != null && entry.Content != null && DigestOf(entry.Content) != entry.Digest)
            {
                return (false, "tamper_detected", pointer);
            }
        }

        return (true, null, null);
    }

    /// <summary>
    /// Everything here is fixed except the telemetry view, which reflects the store's current
    /// opt-in.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtInspectStore store)
    {
        return new JsonObject
        {
            ["command"] = "help",
            ["commands"] = ToArray(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = HelpKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["extracted"] = false,
            ["flags"] = ToArray(FlagNames),
            ["instantiated"] = false,
            ["liveComponent"] = false,
            ["ok"] = true,
            ["paths"] = new JsonObject
            {
                ["cache"] = "dramenex-ext://cache/index.json",
                ["config"] = "dramenex-ext://config/user.json",
                ["inspect"] = Prefix,
                ["package"] = PackagePrefix
            },
            ["schema"] = Schema,
            ["sources"] = ToArray(Sources),
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store)
        };
    }

    /// <summary>
    /// Walks argv once. -- ends option parsing, and everything after it becomes positional with no
    /// checks here, since Execute has already scanned it. One leading inspect positional is
    /// dropped, and at most one positional may remain as the command, defaulting to inspect.
    /// Repeated value flags keep the last value.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var state = new FlagState();
        var positional = new List<string>();
        for (int index = 0; index < argv.Length; index++)
        {
            string item = argv[index];
            if (item == "--")
            {
                positional.AddRange(argv.Skip(index + 1));
                break;
            }

            // A long flag may carry an inline value after its first =, so --id=dev.example.skill
            // splits into key --id and value dev.example.skill.
            if (item.StartsWith("--", StringComparison.Ordinal))
            {
                int equals = item.IndexOf('=');
                string key = equals == -1 ? item : item[..equals];
                string? inline = equals == -1 ? null : item[(equals + 1)..];
                if (!LongFlags.TryGetValue(key, out var mapping))
                {
                    return Fail("unknown_flag", "/flags", state, positional.FirstOrDefault() ?? "inspect",
                        SafeFlag.IsMatch(key) ? key : null);
                }

                // Switches take no value, so --json=true is an unknown_flag, not a true setting.
                if (mapping.boolean)
                {
                    if (inline != null)
                    {
                        return Fail("unknown_flag", "/flags", state, positional.FirstOrDefault() ?? "inspect",
                            SafeFlag.IsMatch(key) ? key : null);
                    }

                    SetFlag(ref state, mapping.key, true, null);
                }
                else
                {
                    // Without an inline value the next argument is consumed. Values starting with
                    // - are refused, so --id -x and a trailing --id are invalid_usage, and a value
                    // can never begin with a hyphen.
                    string? value = inline ?? (index + 1 < argv.Length ? argv[index + 1] : null);
                    if (inline == null)
                    {
                        index++;
                    }

                    if (value == null || value.StartsWith('-'))
                    {
                        return Fail("invalid_usage", "/flags", state, positional.FirstOrDefault() ?? "inspect");
                    }

                    string? scanned = ScanText(value);
                    if (scanned != null)
                    {
                        return Fail(scanned, "/flags", state, positional.FirstOrDefault() ?? "inspect");
                    }

                    SetFlag(ref state, mapping.key, false, value);
                }

                continue;
            }

            // Handles exactly two characters, such as -j. A lone - or a longer -jq falls to the
            // unknown_flag branch below.
            if (item.StartsWith('-') && item.Length == 2)
            {
                if (!ShortFlags.TryGetValue(item, out var key))
                {
                    return Fail("unknown_flag", "/flags", state, positional.FirstOrDefault() ?? "inspect",
                        SafeShort.IsMatch(item) ? item : null);
                }

                SetFlag(ref state, key, true, null);
                continue;
            }

            if (item.StartsWith('-'))
            {
                return Fail("unknown_flag", "/flags", state, positional.FirstOrDefault() ?? "inspect");
            }

            string? scannedPositional = ScanText(item);
            if (scannedPositional != null)
            {
                return Fail(scannedPositional, "/argv", state, positional.FirstOrDefault() ?? "inspect");
            }

            positional.Add(item);
        }

        // [] gives inspect, and [inspect, help] gives help. [help, extra] fails with invalid_usage
        // and reports help as the command.
        if (positional.Count > 0 && positional[0] == "inspect")
        {
            positional.RemoveAt(0);
        }

        if (positional.Count > 1)
        {
            return Fail("invalid_usage", "/argv", state, positional[0]);
        }

        return new Parsed(true, null, null, state, positional.FirstOrDefault() ?? "inspect", null);
    }

    /// <summary>
    /// Maps a LongFlags or ShortFlags key onto the struct; an unmatched key changes nothing.
    /// FlagState is a struct, so it must be passed by ref, or the update would land on a copy.
    /// </summary>
    private static void SetFlag(ref FlagState state, string key, bool boolean, string? value)
    {
        switch (key)
        {
            case "help": state.Help = true; break;
            case "json": state.Json = true; break;
            case "quiet": state.Quiet = true; break;
            case "verbose": state.Verbose = true; break;
            case "telemetry": state.Telemetry = true; break;
            case "noTelemetry": state.NoTelemetry = true; break;
            case "contractVersion": state.ContractVersion = value; break;
            case "project": state.Project = value; break;
            case "packageRef": state.PackageRef = value; break;
            case "id": state.Id = value; break;
            case "source": state.Source = value; break;
        }
    }

    /// <summary>
    /// A failure carries the state parsed so far, so Deny can honor an earlier --json.
    /// </summary>
    private static Parsed Fail(string code, string pointer, FlagState state, string command, string? flag = null)
    {
        return new Parsed(false, code, pointer, state, command, flag);
    }

    /// <summary>
    /// Renders the document once through CanonicalJson and reuses that text for JSON stdout and for
    /// the parsed Json element, so the two cannot differ. Human mode prints humanStdout unless
    /// --quiet is set, in which case it prints nothing. --json overrides --quiet.
    /// </summary>
    private static DramenexExtCliResult Succeed(
        DramenexExtInspectStore store,
        FlagState state,
        JsonObject document,
        string humanStdout,
        string command)
    {
        string canonical = DramenexExtCli.CanonicalJson(document);
        // Clone detaches the element from the JsonDocument, which the using declaration disposes
        // on return.
        using var parsed = JsonDocument.Parse(canonical);
        var json = parsed.RootElement.Clone();
        bool jsonMode = state.Json;
        string stdout = jsonMode ? canonical + "\n" : state.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }

        // The verbose line goes to stderr only in human, non-quiet mode, e.g. dramenex-ext:
        // verbose command=inspect telemetry=off.
        string stderr = !jsonMode && !state.Quiet && state.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";

        return Seal(
            new DramenexExtCliResult(
                true,
                "ok",
                null,
                0,
                command,
                stdout,
                stderr,
                json,
                jsonMode,
                null,
                store.Storage,
                json),
            store);
    }

    /// <summary>
    /// Builds the diagnostic document for a denial code. JSON mode writes it to stdout with empty
    /// stderr. Human mode writes only dramenex-ext: &lt;code&gt; to stderr, so unknown_flag in
    /// human mode exits 2 with empty stdout.
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtInspectStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null)
    {
        int exitCode = ExitCodeFor(code);
        // Only cancellation gets its own status; every other denial is failed.
        string status = code == "cancelled" ? "cancelled" : "failed";
        string canonical = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = exitCode,
            ["extracted"] = false,
            ["flag"] = JsonString(flag),
            ["instantiated"] = false,
            ["liveComponent"] = false,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store)
        });

        using var parsed = JsonDocument.Parse(canonical);
        var json = parsed.RootElement.Clone();
        return Seal(
            new DramenexExtCliResult(
                false,
                status,
                code,
                exitCode,
                command,
                jsonMode ? canonical + "\n" : "",
                jsonMode ? "" : "dramenex-ext: " + code + "\n",
                json,
                jsonMode,
                pointer,
                store.Storage,
                json),
            store);
    }

    /// <summary>
    /// Final check on every result. Stdout, stderr and canonical JSON are joined with newlines and
    /// checked by DramenexExtCli.GuestViewExposesSensitiveMaterial and ScanText. On any hit the
    /// result becomes a secret_in_cli diagnostic with exit code 4, empty stdout even in JSON mode,
    /// and pointer /argv, whatever code ScanText found. Only the command and JSON mode carry over.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtInspectStore store)
    {
        string aggregate = result.Stdout + "\n" + result.Stderr + "\n" +
            DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()));

        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(aggregate) || ScanText(aggregate) != null)
        {
            string canonical = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["code"] = "secret_in_cli",
                ["command"] = JsonString(null),
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["documentKind"] = "dramenex-ext-diagnostic",
                ["executedGuest"] = false,
                ["exitCode"] = ExitCodes["secret_in_cli"],
                ["extracted"] = false,
                ["flag"] = JsonString(null),
                ["instantiated"] = false,
                ["liveComponent"] = false,
                ["ok"] = false,
                ["pointer"] = "/argv",
                ["status"] = "failed",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store)
            });

            using var parsed = JsonDocument.Parse(canonical);
            var json = parsed.RootElement.Clone();
            return new DramenexExtCliResult(
                false,
                "failed",
                "secret_in_cli",
                ExitCodes["secret_in_cli"],
                result.Command,
                "",
                "dramenex-ext: secret_in_cli\n",
                json,
                result.JsonMode,
                "/argv",
                store.Storage);
        }

        return result;
    }

    /// <summary>
    /// enabled and optIn both mirror TelemetryOptIn.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtInspectStore store)
    {
        return new JsonObject
        {
            ["enabled"] = store.TelemetryOptIn,
            ["optIn"] = store.TelemetryOptIn
        };
    }

    private static int ExitCodeFor(string code)
    {
        if (ExitCodes.TryGetValue(code, out int value))
        {
            return value;
        }

        // A code missing from this table falls back to DramenexExtCli.ExitCodes, then to 1.
        return DramenexExtCli.ExitCodes.TryGetValue(code, out value) ? value : 1;
    }

    /// <summary>
    /// Matches whole elements only, for use before parsing.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv)
    {
        return argv.Contains("--json") || argv.Contains("-j");
    }

    /// <summary>
    /// Returns the first code found in argv order; later values are not examined.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (string value in values)
        {
            string? scanned = ScanText(value);
            if (scanned != null)
            {
                return scanned;
            }
        }

        return null;
    }

    /// <summary>
    /// Scans entry paths, contents and link targets, then file paths and contents, then the digest.
    /// Manifest, signature and WIT text reach Seal's scan through the rendered JSON.
    /// </summary>
    private static string? ScanEnvelope(InspectEnvelope envelope)
    {
        foreach (var entry in envelope.Entries)
        {
            string? scanned = ScanText(entry.Path) ?? ScanText(entry.Content) ?? ScanText(entry.Link);
            if (scanned != null)
            {
                return scanned;
            }
        }

        foreach (var (path, content) in envelope.Files)
        {
            string? scanned = ScanText(path) ?? ScanText(content);
            if (scanned != null)
            {
                return scanned;
            }
        }

        return ScanText(envelope.Digest);
    }

    /// <summary>
    /// Returns the first matching code in fixed priority: secret, then private token, then host
    /// path. Null or empty text is never flagged. A value holding both sk_test_ and C:\ reports
    /// secret_in_cli.
    /// </summary>
    private static string? ScanText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        if (text.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(text))
        {
            return "secret_in_cli";
        }

        if (text.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(text))
        {
            return "private_token_forbidden";
        }

        if (text.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(text))
        {
            return "host_path_forbidden";
        }

        return null;
    }

    private static bool LooksLikeHostPath(string value)
    {
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal))
        {
            return false;
        }

        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return HostPath.IsMatch(value) || System.Text.RegularExpressions.Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>
    /// True for empty paths, absolute or drive-letter paths, any .. segment once backslashes become
    /// slashes, and embedded NUL. ../secret.json and a\..\b are caught; a..b/c and ./x are not.
    /// </summary>
    private static bool PathTraversal(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return true;
        }

        string slash = path.Replace('\\', '/');
        if (slash.StartsWith('/') || System.Text.RegularExpressions.Regex.IsMatch(path, "^[A-Za-z]:"))
        {
            return true;
        }

        if (slash.Split('/').Contains(".."))
        {
            return true;
        }

        return path.Contains('\0');
    }

    /// <summary>
    /// Produces sha256: followed by 64 lowercase hex digits of the UTF-8 bytes. Null hashes the
    /// same as the empty string.
    /// </summary>
    private static string DigestOf(string? value)
    {
        string hex = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(value ?? ""))).ToLowerInvariant();
        return "sha256:" + hex;
    }

    /// <summary>
    /// Computes fresh digests for every file, inserted in ordinal path order.
    /// </summary>
    private static Dictionary<string, string> ChecksumsFrom(IReadOnlyDictionary<string, string> files)
    {
        var output = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string path in files.Keys.OrderBy(item => item, StringComparer.Ordinal))
        {
            output[path] = DigestOf(files[path]);
        }

        return output;
    }

    /// <summary>
    /// The default signature block: signed false, with null key id, public key and signature, and
    /// payloadDigest set to the given digest.
    /// </summary>
    private static JsonObject UnsignedSignature(string digest)
    {
        return new JsonObject
        {
            ["algorithm"] = SignAlgorithm,
            ["canonicalization"] = Canonicalization,
            ["fields"] = ToArray(SignedFields),
            ["keyId"] = null,
            ["payloadDigest"] = digest,
            ["publicKey"] = null,
            ["signature"] = null,
            ["signed"] = false
        };
    }

    private static InspectWit EmptyWit()
    {
        return new InspectWit
        {
            World = null,
            Imports = [],
            Exports = []
        };
    }

    /// <summary>
    /// The provider WIT imports every allowed import and exports only the provider interface, so it
    /// passes ValidatePreExtract.
    /// </summary>
    private static InspectWit ProviderWit()
    {
        return new InspectWit
        {
            World = "provider-compat",
            Imports = AllowedImports.ToList(),
            Exports = ["dramenex:extension/provider@0.1.0"]
        };
    }

    /// <summary>
    /// Derives a full envelope from files. It uses supplied checksums or fresh ones, and a supplied
    /// digest or the digest of the canonical sorted checksum object. It then builds sorted entries,
    /// manifest, WIT, SBOM, provenance and signature. The default digest covers every checksum, so
    /// changing any file's content changes it.
    /// </summary>
    private static InspectEnvelope BuildEnvelope(Dictionary<string, string> files, EnvelopeIdentity identity)
    {
        var checksums = identity.Checksums ?? ChecksumsFrom(files);
        string digest = identity.Digest ?? DigestOf(DramenexExtCli.CanonicalJson(MapToObject(checksums)));
        // Entry digests come from checksums when present, so a supplied checksum that disagrees
        // with content is carried into the entry. Entries carry no Content, leaving that mismatch
        // to the checksum loop in ValidatePreExtract. Size is the UTF-8 byte count, e.g. 2 for é.
        var entries = files.Keys.OrderBy(item => item, StringComparer.Ordinal)
            .Select(path => new InspectArchiveEntry
            {
                Digest = checksums.TryGetValue(path, out var value) ? value : DigestOf(files[path]),
                Kind = "file",
                Mode = ModeFile,
                Mtime = Epoch,
                Path = path,
                Size = Encoding.UTF8.GetByteCount(files[path])
            })
            .ToList();

        // The manifest comes only from dramenex.extension.json. Missing, empty, unparsable or
        // non-object content falls back to an object holding just the id.
        var manifest = ParseJsonObject(files.TryGetValue("dramenex.extension.json", out var text) ? text : null) ??
            new JsonObject { ["id"] = identity.Id };

        // An explicit WIT wins over the manifest's wit object. Either way, imports and exports are
        // sorted ordinally when stored in the envelope.
        var wit = identity.Wit ?? WitFromManifest(manifest);
        // SBOM hashes use the bare hex without the sha256: prefix, while provenance materials keep
        // the prefixed digest.
        var sbom = new JsonObject
        {
            ["components"] = new JsonArray(files.Keys.OrderBy(item => item, StringComparer.Ordinal)
                .Select(path => (JsonNode)new JsonObject
                {
                    ["hashes"] = new JsonArray(new JsonObject
                    {
                        ["alg"] = "sha256",
                        ["content"] = (checksums.TryGetValue(path, out var value) ? value : DigestOf(files[path]))
                            .Substring("sha256:".Length)
                    }),
                    ["name"] = path,
                    ["type"] = "file",
                    ["version"] = identity.Version
                })
                .ToArray()),
            ["spec"] = "dramenex.sbom",
            ["specVersion"] = 1
        };

        // Provenance is fixed apart from its materials and source, and uses the epoch as
        // timestamp.
        var provenance = new JsonObject
        {
            ["builder"] = "dramenex-ext inspect",
            ["builderId"] = "dramenex-ext-inspect",
            ["materials"] = new JsonArray(files.Keys.OrderBy(item => item, StringComparer.Ordinal)
                .Select(path => (JsonNode)new JsonObject
                {
                    ["digest"] = checksums.TryGetValue(path, out var value) ? value : DigestOf(files[path]),
                    ["path"] = path
                })
                .ToArray()),
            ["source"] = new JsonObject
            {
                ["id"] = identity.Id,
                ["kind"] = identity.Kind
            },
            ["spec"] = "dramenex.provenance",
            ["specVersion"] = 1,
            ["timestamp"] = Epoch
        };

        // A supplied signature is merged over the unsigned defaults, so any field it lacks keeps
        // its default value.
        var signature = identity.Signature == null
            ? UnsignedSignature(digest)
            : MergeSignature(identity.Signature, digest);

        return new InspectEnvelope
        {
            Checksums = checksums,
            Digest = digest,
            Entries = entries,
            Files = files,
            ForcedTamper = identity.ForcedTamper,
            Language = identity.Language,
            Manifest = manifest,
            Provenance = provenance,
            Sbom = sbom,
            Signature = signature,
            SupportTier = identity.SupportTier,
            Version = identity.Version,
            Wit = new InspectWit
            {
                World = wit.World,
                Imports = wit.Imports.OrderBy(item => item, StringComparer.Ordinal).ToList(),
                Exports = wit.Exports.OrderBy(item => item, StringComparer.Ordinal).ToList()
            }
        };
    }

    /// <summary>
    /// Input keys overwrite defaults, explicit nulls included. Extra keys such as privateKey are
    /// kept for ValidatePreExtract to see. A null or missing payloadDigest is restored to the
    /// envelope digest.
    /// </summary>
    private static JsonObject MergeSignature(JsonObject input, string digest)
    {
        var signature = UnsignedSignature(digest);
        foreach (var item in input)
        {
            signature[item.Key] = item.Value?.DeepClone();
        }

        if (signature["payloadDigest"] == null)
        {
            signature["payloadDigest"] = digest;
        }

        return signature;
    }

    private static JsonObject MapToObject(IReadOnlyDictionary<string, string> map)
    {
        var output = new JsonObject();
        foreach (var (key, value) in map.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            output[key] = value;
        }

        return output;
    }

    /// <summary>
    /// Returns null for empty text, invalid JSON, or JSON that is not an object, such as an array.
    /// </summary>
    private static JsonObject? ParseJsonObject(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads world, imports and exports from the manifest's wit object; a missing or non-object wit
    /// gives the empty WIT.
    /// </summary>
    private static InspectWit WitFromManifest(JsonObject manifest)
    {
        if (manifest["wit"] is not JsonObject wit)
        {
            return EmptyWit();
        }

        return new InspectWit
        {
            World = wit["world"]?.GetValue<string>(),
            Imports = ArrayOfStrings(wit["imports"]),
            Exports = ArrayOfStrings(wit["exports"])
        };
    }

    /// <summary>
    /// Non-array input gives an empty list, and null items are skipped.
    /// </summary>
    private static List<string> ArrayOfStrings(JsonNode? node)
    {
        var values = new List<string>();
        if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                string? value = item?.GetValue<string>();
                if (value != null)
                {
                    values.Add(value);
                }
            }
        }

        return values;
    }

    /// <summary>
    /// Only paths that start with root lose it; others pass through unchanged. Seeded projects may
    /// therefore key files either relative or under their root.
    /// </summary>
    private static Dictionary<string, string> StripPrefix(string root, IReadOnlyDictionary<string, string> files)
    {
        var output = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (path, value) in files)
        {
            string relative = path.StartsWith(root, StringComparison.Ordinal) ? path[root.Length..] : path;
            output[relative] = value;
        }

        return output;
    }

    /// <summary>
    /// Skill manifest with cells, config and events both at top level and under contributions, plus
    /// a null wit. A skill built from it has no world, imports or exports unless WIT is supplied
    /// separately.
    /// </summary>
    private static JsonObject SkillManifest(string id)
    {
        var contributions = new JsonObject
        {
            ["cells"] = new JsonArray { new JsonObject { ["id"] = "main", ["kind"] = "workspace" } },
            ["config"] = new JsonArray { new JsonObject { ["key"] = "locale", ["type"] = "string" } },
            ["events"] = new JsonArray { new JsonObject { ["direction"] = "emit", ["name"] = "skill.invoked" } },
            ["surfaces"] = new JsonArray { new JsonObject { ["kind"] = "skills" } },
            ["tools"] = new JsonArray()
        };

        return new JsonObject
        {
            ["cells"] = new JsonArray { new JsonObject { ["id"] = "main", ["kind"] = "workspace" } },
            ["config"] = new JsonObject
            {
                ["schema"] = "schemas/config.json",
                ["values"] = new JsonObject { ["locale"] = "en" }
            },
            ["contributions"] = contributions,
            ["events"] = new JsonArray { new JsonObject { ["direction"] = "emit", ["name"] = "skill.invoked" } },
            ["id"] = id,
            ["license"] = "MIT",
            ["name"] = "Example Skill",
            ["runtime"] = null,
            ["version"] = "1.0.0",
            ["wit"] = null
        };
    }

    /// <summary>
    /// The provider manifest embeds ProviderWit, so its WIT passes validation whether it comes from
    /// the identity or from the manifest.
    /// </summary>
    private static JsonObject ProviderManifest(string id)
    {
        var wit = ProviderWit();
        return new JsonObject
        {
            ["cells"] = new JsonArray { new JsonObject { ["id"] = "provider", ["kind"] = "runtime" } },
            ["config"] = new JsonObject
            {
                ["schema"] = "schemas/config.json",
                ["values"] = new JsonObject()
            },
            ["contributions"] = new JsonObject
            {
                ["cells"] = new JsonArray { new JsonObject { ["id"] = "provider", ["kind"] = "runtime" } },
                ["config"] = new JsonArray(),
                ["events"] = new JsonArray { new JsonObject { ["direction"] = "emit", ["name"] = "provider.ready" } },
                ["surfaces"] = new JsonArray(),
                ["tools"] = new JsonArray { new JsonObject { ["name"] = "probe" } }
            },
            ["events"] = new JsonArray { new JsonObject { ["direction"] = "emit", ["name"] = "provider.ready" } },
            ["id"] = id,
            ["language"] = "rust",
            ["license"] = "MIT",
            ["name"] = "Example Provider",
            ["runtime"] = "wasm-component",
            ["version"] = "1.0.0",
            ["wit"] = WitObject(wit)
        };
    }

    /// <summary>
    /// A null world is written as JSON null; the lists are copied in their stored order.
    /// </summary>
    private static JsonObject WitObject(InspectWit wit)
    {
        return new JsonObject
        {
            ["exports"] = ToArray(wit.Exports),
            ["imports"] = ToArray(wit.Imports),
            ["world"] = JsonString(wit.World)
        };
    }

    /// <summary>
    /// Each file is the canonical JSON of a manifest part or of a fixed object.
    /// dramenex.extension.json holds the whole manifest, which BuildEnvelope parses back.
    /// </summary>
    private static Dictionary<string, string> SkillFiles(string id)
    {
        var manifest = SkillManifest(id);
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["assets/icon.json"] = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["kind"] = "icon",
                ["title"] = "Skill"
            }),
            ["cells.json"] = DramenexExtCli.CanonicalJson(manifest["cells"]),
            ["config.json"] = DramenexExtCli.CanonicalJson(manifest["config"]),
            ["events.json"] = DramenexExtCli.CanonicalJson(manifest["events"]),
            ["dramenex.extension.json"] = DramenexExtCli.CanonicalJson(manifest),
            ["lock.json"] = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["schemaVersion"] = 2
            }),
            ["schemas/config.json"] = DramenexExtCli.CanonicalJson(new JsonObject { ["type"] = "object" })
        };
    }

    /// <summary>
    /// Same layout as the skill files, plus a lock entry naming the Rust language and the
    /// provider-compat world, and a WIT world file.
    /// </summary>
    private static Dictionary<string, string> ProviderFiles(string id)
    {
        var manifest = ProviderManifest(id);
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["cells.json"] = DramenexExtCli.CanonicalJson(manifest["cells"]),
            ["config.json"] = DramenexExtCli.CanonicalJson(manifest["config"]),
            ["events.json"] = DramenexExtCli.CanonicalJson(manifest["events"]),
            ["dramenex.extension.json"] = DramenexExtCli.CanonicalJson(manifest),
            ["lock.json"] = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["language"] = "rust",
                ["world"] = "provider-compat"
            }),
            ["schemas/config.json"] = DramenexExtCli.CanonicalJson(new JsonObject { ["type"] = "object" }),
            ["wit/world.wit"] = "package dramenex:example-provider;\nworld provider-compat {}\n"
        };
    }

    /// <summary>
    /// Prefixes each file path with the project's inspect root; ProjectEnvelope strips the same
    /// root again.
    /// </summary>
    private static InspectProject MakeProject(
        string id,
        string? language,
        string supportTier,
        Dictionary<string, string> files,
        InspectWit wit)
    {
        string root = InspectRoot(id);
        var rooted = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (path, value) in files)
        {
            rooted[root + path] = value;
        }

        return new InspectProject(id, root, language, supportTier, wit, rooted);
    }

    /// <summary>
    /// Prebuilds the envelope and stores it with its digest. PackageEnvelope then returns it
    /// unchanged, and a locator carrying that digest matches in FindPackage.
    /// </summary>
    private static InspectPackage MakeValidPackage(
        string id,
        string? language,
        string supportTier,
        Dictionary<string, string> files,
        InspectWit wit)
    {
        var envelope = BuildEnvelope(
            files,
            new EnvelopeIdentity
            {
                Id = id,
                Kind = "package",
                Language = language,
                SupportTier = supportTier,
                Version = "1.0.0",
                Wit = wit
            });

        return new InspectPackage
        {
            Digest = envelope.Digest,
            Envelope = envelope,
            Files = files,
            Id = id,
            Language = language,
            SupportTier = supportTier,
            Version = "1.0.0",
            Wit = wit
        };
    }

    /// <summary>
    /// Two valid projects: the declarative skill with empty WIT and the contract-only Rust
    /// provider.
    /// </summary>
    internal static Dictionary<string, InspectProject> DefaultProjects()
    {
        var skill = MakeProject(DefaultId, null, "declarative", SkillFiles(DefaultId), EmptyWit());
        var provider = MakeProject(ProviderId, "rust", "contract-only", ProviderFiles(ProviderId), ProviderWit());
        return new Dictionary<string, InspectProject>(StringComparer.Ordinal)
        {
            [skill.Id] = skill,
            [provider.Id] = provider
        };
    }

    /// <summary>
    /// Builds the valid skill and provider packages plus one package per denial path. These cover
    /// symlink and hardlink entries, a duplicate path reported at /entries/1, and a traversal at
    /// /entries/0. They also cover a tampered manifest checksum, an import outside the allow list
    /// reported at /wit/imports, and a signed envelope whose payloadDigest is compared with the
    /// envelope digest.
    /// </summary>
    internal static Dictionary<string, InspectPackage> DefaultPackages()
    {
        var skill = MakeValidPackage(DefaultId, null, "declarative", SkillFiles(DefaultId), EmptyWit());
        var provider = MakeValidPackage(ProviderId, "rust", "contract-only", ProviderFiles(ProviderId), ProviderWit());

        // The manifest checksum is replaced and ForcedTamper is set. This package fails with
        // tamper_detected through the checksum comparison or through the flag.
        var tampered = SkillFiles("dev.example.tamper");
        var tamperedChecksums = ChecksumsFrom(tampered);
        tamperedChecksums["dramenex.extension.json"] =
            "sha256:deadbeefdeadbeefdeadbeefdeadbeefdeadbeefdeadbeefdeadbeefdeadbeef";

        // The digest is computed just as BuildEnvelope would. The stored digest thus matches the
        // built envelope, and validation reaches the signature checks.
        var signatureFiles = SkillFiles("dev.example.bad-signature");
        var signatureDigest = DigestOf(DramenexExtCli.CanonicalJson(MapToObject(ChecksumsFrom(signatureFiles))));

        var packages = new Dictionary<string, InspectPackage>(StringComparer.Ordinal)
        {
            [skill.Id] = skill,
            [provider.Id] = provider,
            ["dev.example.symlink"] = new InspectPackage
            {
                Id = "dev.example.symlink",
                Entries = [new InspectArchiveEntry { Kind = "symlink", Link = "dramenex.extension.json", Path = "alias" }]
            },
            ["dev.example.hardlink"] = new InspectPackage
            {
                Id = "dev.example.hardlink",
                Entries = [new InspectArchiveEntry { Kind = "hardlink", Link = "dramenex.extension.json", Path = "dup" }]
            },
            ["dev.example.duplicate"] = new InspectPackage
            {
                Id = "dev.example.duplicate",
                Entries =
                [
                    new InspectArchiveEntry { Content = "a", Kind = "file", Path = "assets/a.json" },
                    new InspectArchiveEntry { Content = "b", Kind = "file", Path = "assets/a.json" }
                ]
            },
            ["dev.example.traversal"] = new InspectPackage
            {
                Id = "dev.example.traversal",
                Entries =
                [
                    new InspectArchiveEntry { Content = "x", Kind = "file", Path = "../secret.json" }
                ]
            },
            ["dev.example.tamper"] = new InspectPackage
            {
                Id = "dev.example.tamper",
                Checksums = tamperedChecksums,
                Files = tampered,
                ForcedTamper = true
            },
            ["dev.example.bad-import"] = new InspectPackage
            {
                Id = "dev.example.bad-import",
                Files = ProviderFiles("dev.example.bad-import"),
                Language = "rust",
                SupportTier = "contract-only",
                Wit = new InspectWit
                {
                    World = "provider-compat",
                    Imports = ["wasi:sockets/network@0.2.0"],
                    Exports = ["dramenex:extension/provider@0.1.0"]
                }
            },
            ["dev.example.bad-signature"] = new InspectPackage
            {
                Id = "dev.example.bad-signature",
                Digest = signatureDigest,
                Files = signatureFiles,
                Signature = new JsonObject
                {
                    ["algorithm"] = SignAlgorithm,
                    ["canonicalization"] = Canonicalization,
                    ["fields"] = ToArray(SignedFields),
                    ["keyId"] = "dramenex-test",
                    ["payloadDigest"] = "sha256:0000000000000000000000000000000000000000000000000000000000000000",
                    ["publicKey"] = null,
                    ["signature"] = "deadbeef",
                    ["signed"] = true
                }
            }
        };

        return packages;
    }

    /// <summary>
    /// Builds a project from seed JSON. Null file values become empty strings, a JSON null language
    /// gives null, and supportTier defaults to declarative. WIT comes from ReadWit. File keys are
    /// stored as given.
    /// </summary>
    private static InspectProject NormalizeProject(string id, JsonElement input)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        if (input.TryGetProperty("files", out var filesValue) && filesValue.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in filesValue.EnumerateObject())
            {
                files[property.Name] = property.Value.GetString() ?? "";
            }
        }

        return new InspectProject(
            id,
            InspectRoot(id),
            input.TryGetProperty("language", out var lang) && lang.ValueKind != JsonValueKind.Null
                ? lang.GetString()
                : null,
            input.TryGetProperty("supportTier", out var tier) ? tier.GetString() ?? "declarative" : "declarative",
            ReadWit(input),
            files);
    }

    /// <summary>
    /// Builds a package from seed JSON. Entries and checksums stay null unless present with the
    /// right JSON kind. Entry kind defaults to file, entry path to empty, and version to 1.0.0.
    /// </summary>
    private static InspectPackage NormalizePackage(string id, JsonElement input)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        if (input.TryGetProperty("files", out var filesValue) && filesValue.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in filesValue.EnumerateObject())
            {
                files[property.Name] = property.Value.GetString() ?? "";
            }
        }

        List<InspectArchiveEntry>? entries = null;
        if (input.TryGetProperty("entries", out var entriesValue) &&
            entriesValue.ValueKind == JsonValueKind.Array)
        {
            entries = [];
            foreach (var item in entriesValue.EnumerateArray())
            {
                entries.Add(new InspectArchiveEntry
                {
                    Content = item.TryGetProperty("content", out var content) ? content.GetString() : null,
                    Digest = item.TryGetProperty("digest", out var digest) ? digest.GetString() : null,
                    Kind = item.TryGetProperty("kind", out var value) ? value.GetString() ?? "file" : "file",
                    Link = item.TryGetProperty("link", out var link) ? link.GetString() : null,
                    Path = item.TryGetProperty("path", out var path) ? path.GetString() ?? "" : ""
                });
            }
        }

        Dictionary<string, string>? checksums = null;
        if (input.TryGetProperty("checksums", out var checksumsValue) &&
            checksumsValue.ValueKind == JsonValueKind.Object)
        {
            checksums = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in checksumsValue.EnumerateObject())
            {
                checksums[property.Name] = property.Value.GetString() ?? "";
            }
        }

        // The signature is reparsed from raw text into a standalone JsonObject, independent of the
        // source JsonDocument.
        var signature = input.TryGetProperty("signature", out var sigValue) && sigValue.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(sigValue.GetRawText()) as JsonObject
            : null;

        // A missing wit key leaves Wit null, so BuildEnvelope takes WIT from the manifest. Any wit
        // key, even a non-object, yields ReadWit's result instead.
        return new InspectPackage
        {
            Checksums = checksums,
            Digest = input.TryGetProperty("digest", out var digest2) ? digest2.GetString() : null,
            Entries = entries,
            Files = files,
            Id = id,
            Language = input.TryGetProperty("language", out var lang) && lang.ValueKind != JsonValueKind.Null
                ? lang.GetString()
                : null,
            Signature = signature,
            SupportTier = input.TryGetProperty("supportTier", out var tier)
                ? tier.GetString() ?? "declarative"
                : "declarative",
            Version = input.TryGetProperty("version", out var version) ? version.GetString() ?? "1.0.0" : "1.0.0",
            Wit = input.TryGetProperty("wit", out var witValue) ? ReadWit(input) : null,
            ForcedTamper = input.TryGetProperty("forcedTamper", out var forced) && forced.ValueKind == JsonValueKind.True
        };
    }

    /// <summary>
    /// A missing or non-object wit gives the empty WIT, and a JSON null world gives null. Empty or
    /// null strings are dropped from imports and exports.
    /// </summary>
    private static InspectWit ReadWit(JsonElement input)
    {
        if (!input.TryGetProperty("wit", out var witValue) || witValue.ValueKind != JsonValueKind.Object)
        {
            return EmptyWit();
        }

        return new InspectWit
        {
            World = witValue.TryGetProperty("world", out var world) && world.ValueKind != JsonValueKind.Null
                ? world.GetString()
                : null,
            Imports = witValue.TryGetProperty("imports", out var imports) && imports.ValueKind == JsonValueKind.Array
                ? imports.EnumerateArray().Select(item => item.GetString() ?? "").Where(item => item.Length > 0).ToList()
                : [],
            Exports = witValue.TryGetProperty("exports", out var exports) && exports.ValueKind == JsonValueKind.Array
                ? exports.EnumerateArray().Select(item => item.GetString() ?? "").Where(item => item.Length > 0).ToList()
                : []
        };
    }

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var output = new JsonArray();
        foreach (string value in values)
        {
            output.Add(value);
        }

        return output;
    }

    /// <summary>
    /// Null becomes a JSON null node, so the key is still written, with a null value.
    /// </summary>
    private static JsonNode? JsonString(string? value)
    {
        return value == null ? null : JsonValue.Create(value);
    }

    /// <summary>
    /// Result of ParseArgv. Command is the resolved name even on failure. Flag holds the unknown
    /// flag only when it passed SafeFlag or SafeShort.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState State,
        string Command,
        string? Flag);

    /// <summary>
    /// Inputs to BuildEnvelope. A null Wit, Signature, Checksums or Digest is derived from the
    /// files.
    /// </summary>
    private sealed class EnvelopeIdentity
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "inspect";
        public string? Language { get; set; }
        public string SupportTier { get; set; } = "declarative";
        public string Version { get; set; } = "1.0.0";
        public InspectWit? Wit { get; set; }
        public JsonObject? Signature { get; set; }
        public Dictionary<string, string>? Checksums { get; set; }
        public string? Digest { get; set; }
        public bool ForcedTamper { get; set; }
    }

    /// <summary>
    /// Serves both as ParseLocator output, with Id and optional Digest, and as the final
    /// resolution, with Project or Package and matching Kind. Kind defaults to project, so a
    /// failure result reads as project.
    /// </summary>
    private sealed class ResolvedTarget
    {
        public bool Ok { get; set; }
        public string? Code { get; set; }
        public string? Pointer { get; set; }
        public string Kind { get; set; } = "project";
        public string? Id { get; set; }
        public string? Digest { get; set; }
        public InspectProject? Project { get; set; }
        public InspectPackage? Package { get; set; }

        public static ResolvedTarget Fail(string code, string pointer) =>
            new() { Ok = false, Code = code, Pointer = pointer };

        public static ResolvedTarget ProjectOk(InspectProject project) =>
            new() { Ok = true, Kind = "project", Id = project.Id, Project = project };

        public static ResolvedTarget PackageOk(InspectPackage package) =>
            new() { Ok = true, Kind = "package", Id = package.Id, Package = package };
    }

    /// <summary>
    /// Flag bag filled by SetFlag. Value fields stay null when their flag was not given.
    /// </summary>
    private struct FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public string? ContractVersion;
        public string? Project;
        public string? PackageRef;
        public string? Id;
        public string? Source;
    }
}
