/*
 * Runs a small in-memory command line with help, publish, consume and drift commands against a
 * DramenexExtCatalogArtifactStore. Run turns null arguments into empty strings, then Execute
 * checks in order: the argv scan, cancellation, storage, parsing, the quiet/verbose conflict and
 * the contract version, and only then dispatches. Publish builds a package through
 * DramenexExtPackageFormat and signs it through DramenexExtSigning, hashes the canonical body into
 * a sha256 digest, writes JSON files under Prefix and stores a record. Consume and drift later
 * read that record and those files back from the same store. Every result is built by Succeed or
 * Deny and then rescanned by Seal. ApplyDocument and EvaluateFixture drive the same path from JSON
 * fixture documents.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Portal repository/contract integration baseline: portal consumes generated
/// schema/package/signature/catalog fixtures.
/// </summary>
public static class DramenexExtCatalogArtifact
{
    /// <summary>
    /// Execute rejects any negotiated contract version other than ContractVersion. The JSON
    /// documents below write the literal 1 rather than this constant.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-catalog-artifact";
    public const string HelpKind = "dramenex-ext-catalog-artifact-help";
    public const string PublishKind = "dramenex-ext-catalog-artifact";
    public const string ConsumeKind = "dramenex-ext-catalog-artifact-consume";
    public const string DriftKind = "dramenex-ext-catalog-artifact-drift";
    /// <summary>
    /// The store's Storage must equal this value, compared ordinally. Otherwise Execute denies with
    /// unsupported_storage before any flag is parsed.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText matches each of these three canary constants as a plain ordinal substring, in
    /// addition to its pattern regexes.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex5001canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex5001private";
    public const string Prefix = "dramenex-ext://catalog-artifact/";
    public const string DocumentKind = "dramenex-ext-catalog-artifact";
    public const string PortalBranch = "feat/extensions-vnext";
    public const string PortalConsumePath = "docs/extensions-vnext/canonical-contract.json";
    public const bool PortalBlocked = false;
    /// <summary>
    /// PortalBase and PrimarySha are copied unchanged into the publish and consume documents.
    /// </summary>
    public const string PortalBase = "7f93431faec68ea92da43a35286606c80586e838";
    public const string PrimarySha = "72764baad3692e4b8e0cdfd96b95df7f84202b3a";
    /// <summary>
    /// Compose copies this array into the "default" CI slot on every publish, so the slot never
    /// holds a reference to this static array.
    /// </summary>
    public static readonly byte[] SigningSeed = Enumerable.Repeat((byte)7, 32).ToArray();
    /// <summary>
    /// This order sets both the help listing and the help document's commands array. KnownCommands
    /// is built from it.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[] { "consume", "drift", "help", "publish" };
    /// <summary>
    /// Only HelpDocument reports this list. Parsing uses LongFlags and ShortFlags, so a flag added
    /// here is still unknown_flag until it is added there too.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--contract-version", "--digest", "--help", "--id", "--json", "--no-telemetry", "--owner",
        "--package-id", "--project", "--publisher", "--quiet", "--telemetry", "--verbose",
    };
    /// <summary>
    /// Codes not listed here fall back to DramenexExtCli.ExitCodes, then to 1. Here 2 marks usage
    /// or state errors, 3 contract or storage, 4 sensitive input, and 130 cancellation.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["artifact_drift"] = 2,
        ["ownership_mismatch"] = 2,
        ["not_published"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
    };

    /// <summary>
    /// Uses an ordinal comparer, so "Publish" or "PUBLISH" is rejected as unknown_command.
    /// </summary>
    private static readonly HashSet<string> KnownCommands = new HashSet<string>(Commands, StringComparer.Ordinal);
    /// <summary>
    /// Decides whether an unknown long flag's name is echoed into the diagnostic's flag field. For
    /// example, "--foo" is echoed, while "--Foo" or "--a_b" is reported as null.
    /// </summary>
    private static readonly Regex SafeFlag = new Regex("^--[a-z][a-z0-9-]{0,63}$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Same role as SafeFlag for two-character unknown flags. "-x" is echoed, "-1" is not.
    /// </summary>
    private static readonly Regex SafeShort = new Regex("^-[A-Za-z]$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// An unknown command is echoed into the diagnostic only if it matches this pattern. For
    /// example, "deploy" is echoed, while "Deploy!" is reported as null.
    /// </summary>
    private static readonly Regex SafeCommand = new Regex("^[a-z][a-z0-9-]{0,63}$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Matches drive roots, UNC paths, file URLs, home-relative paths, common Unix system roots and
    /// any Users or .dramenex segment, ignoring case. For example, "C:/x", "~/x", "/tmp" and
    /// "a/Users/b" all match.
    /// </summary>
    private static readonly Regex HostPath = new Regex(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Case-insensitive, so "Bearer abc" and "GITHUB_PAT_x" both match.
    /// </summary>
    private static readonly Regex PrivateToken = new Regex(@"ntcmd_|github_pat_|bearer\s+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Matches either prefix anywhere in the value, in any case.
    /// </summary>
    private static readonly Regex SecretMaterial = new Regex(@"sk_live_|sk_test_",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Maps each long flag to its FlagState key and whether it is boolean. A boolean flag must not
    /// carry "=value". A value flag takes its value either inline or from the next argument.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--id"] = ("id", false),
        ["--project"] = ("project", false),
        ["--package-id"] = ("packageId", false),
        ["--publisher"] = ("publisher", false),
        ["--owner"] = ("owner", false),
        ["--digest"] = ("digest", false),
    };

    /// <summary>
    /// Only boolean flags have a short form. A value flag such as --id has no short alias.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help", ["-j"] = "json", ["-q"] = "quiet", ["-v"] = "verbose",
    };

    /// <summary>
    /// Needs one entry per name in Commands, because RenderHelp indexes this dictionary directly
    /// and a missing key would throw.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["consume"] = "Record portal consume of the exact digest/contract version",
        ["drift"] = "Compare published vs consumed digest and contract version",
        ["help"] = "Show this help",
        ["publish"] = "Write a versioned generated catalog artifact onto the virtual tree",
    };

    /// <summary>Create an isolated brokered store.</summary>
    public static DramenexExtCatalogArtifactStore CreateStore(string? storage = null) =>
        new DramenexExtCatalogArtifactStore(storage);

    /// <summary>
    /// Strips leading slashes, so "schema.json" and "/schema.json" both give Prefix +
    /// "schema.json". An empty argument returns Prefix itself.
    /// </summary>
    public static string CatalogArtifactRoot(string relative = "") =>
        Prefix + relative.TrimStart('/');

    /// <summary>
    /// Builds plain help text joined with '\n'. Because the list ends with an empty string, the
    /// result ends with a newline.
    /// </summary>
    public static string RenderHelp()
    {
        var lines = new List<string>
        {
            "dramenex-ext catalog-artifact - portal repository/contract integration baseline",
            "",
            "Usage:",
            "  dramenex-ext catalog-artifact <command> [options]",
            "  dramenex-ext publish --json",
            "  dramenex-ext consume --json",
            "  dramenex-ext drift --json",
            "",
            "Commands:",
        };
        // Pads each name to 12 columns, so "publish" becomes "  publish     " followed by its
        // description.
        lines.AddRange(Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]));
        lines.AddRange(new[]
        {
            "",
            "Portal consumes generated schema/package/signature/catalog fixtures.",
            "Handwritten validators/types are not copied. deployment=false. No production publish.",
            "40-01 new/inspect/profile stay unknown_command.",
            "",
        });
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Makes a fresh store for each call, so nothing carries over. A consume after a publish needs
    /// the overload that takes a store.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null)
    {
        var store = CreateStore(storage);
        return Run(store, argv, cancelled, contractVersion);
    }

    /// <summary>
    /// Null argv entries become "", so the later scans and the parser never see null.
    /// </summary>
    public static DramenexExtCliResult Run(
        DramenexExtCatalogArtifactStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        var args = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, args, cancelled, contractVersion);
        // Keeps a rolling log of the last 32 invocations. When the 33rd is added, the oldest entry
        // at index 0 is removed.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > 32)
        {
            store.Invocations.RemoveAt(0);
        }
        return result;
    }

    /// <summary>
    /// Runs a fixture through ApplyDocument and compares only the fields present in "expected". An
    /// absent field never counts as a mismatch. The result is Equivalent when no field differs.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Equivalent) EvaluateFixture(
        JsonElement document,
        DramenexExtCatalogArtifactStore? store = null)
    {
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        // If there is no "expected" object, mismatches stays empty and the fixture counts as
        // equivalent.
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var expOk) && result.Ok != expOk.GetBoolean())
            {
                mismatches.Add("ok");
            }

            // Success results carry a null Code, so "code": null in a fixture matches a successful
            // run.
            if (expected.TryGetProperty("code", out var expCode)
                && result.Code != (expCode.ValueKind is JsonValueKind.Null ? null : expCode.GetString()))
            {
                mismatches.Add("code");
            }

            if (expected.TryGetProperty("exitCode", out var expExit) && result.ExitCode != expExit.GetInt32())
            {
                mismatches.Add("exitCode");
            }

            if (expected.TryGetProperty("command", out var expCommand)
                && result.Command != expCommand.GetString())
            {
                mismatches.Add("command");
            }

            if (expected.TryGetProperty("status", out var expStatus) && result.Status != expStatus.GetString())
            {
                mismatches.Add("status");
            }

            // Both sides are reparsed and canonicalized before comparison, so key order and
            // whitespace in the fixture do not matter.
            var jsonMatched = false;
            if (expected.TryGetProperty("json", out var expJson))
            {
                jsonMatched = DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)
                    == DramenexExtCli.CanonicalJson(JsonNode.Parse(expJson.GetRawText())!);
            }

            if (expected.TryGetProperty("json", out _) && !jsonMatched)
            {
                mismatches.Add("json");
            }

            // A stdout difference is ignored once the JSON matched. Without an expected json, a
            // stdout difference counts directly.
            if (expected.TryGetProperty("stdout", out var expStdout)
                && result.Stdout != expStdout.GetString()
                && !jsonMatched)
            {
                mismatches.Add("stdout");
            }
        }

        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// A "commands" array applies each step to the same store in order and returns the last result.
    /// Seed, argv and other keys at that level are then ignored. An empty array yields an
    /// invalid_usage diagnostic.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(
        JsonElement document,
        DramenexExtCatalogArtifactStore store)
    {
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("commands", out var commands)
            && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var step in commands.EnumerateArray())
            {
                last = ApplyDocument(step, store);
            }

            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        // Seed files overwrite store entries by key before the command runs. This is how a fixture
        // can tamper with artifact.json to trigger drift. A JSON null value is stored as "".
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("seed", out var seed)
            && seed.ValueKind == JsonValueKind.Object
            && seed.TryGetProperty("files", out var files)
            && files.ValueKind == JsonValueKind.Object)
        {
            foreach (var item in files.EnumerateObject())
            {
                store.Files[item.Name] = item.Value.GetString() ?? "";
            }
        }

        // Seeding can only set PortalBlocked to true. Nothing here sets it back to false on the
        // store.
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("seed", out var seedNode)
            && seedNode.ValueKind == JsonValueKind.Object
            && seedNode.TryGetProperty("portalBlocked", out var blocked)
            && blocked.ValueKind == JsonValueKind.True)
        {
            store.PortalBlocked = true;
        }

        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvElement)
            && argvElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in argvElement.EnumerateArray())
            {
                argv.Add(element.GetString() ?? "");
            }
        }

        // Only the JSON literal true counts as cancelled. A string "true" does not.
        var cancelled = document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("cancelled", out var cancelNode)
            && cancelNode.ValueKind == JsonValueKind.True;
        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("contractVersion", out var contractNode))
        {
            // A number is read as an int. Any other value is kept as a string and parsed later in
            // Execute.
            contractVersion = contractNode.ValueKind == JsonValueKind.Number
                ? contractNode.GetInt32()
                : contractNode.GetString();
        }

        return Run(store, argv, cancelled, contractVersion);
    }

    /// <summary>
    /// The order of checks matters. The argv scan runs first, so a secret in argv reports
    /// secret_in_cli even when cancelled is true. Early denials get their JSON mode from
    /// ArgvIncludesJson because the flags are not parsed yet.
    /// </summary>
    private static DramenexExtCliResult Execute(
        DramenexExtCatalogArtifactStore store,
        string[] argv,
        bool cancelled,
        object? contractVersion)
    {
        var argvSecret = ScanValues(argv);
        if (argvSecret is not null)
        {
            return Deny(store, argvSecret, "/argv", ArgvIncludesJson(argv));
        }

        if (cancelled)
        {
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        }

        if (!string.Equals(store.Storage, Storage, StringComparison.Ordinal))
        {
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
        }

        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            // A parse failure keeps the flags seen before the failing argument. So "--foo --json"
            // fails before --json is read, and the diagnostic is plain text.
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json,
                command: parsed.Command, flag: parsed.Flag);
        }

        var flags = parsed.FlagState;
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, command: parsed.Command);
        }

        // Telemetry opt-in persists on the store across calls. When both flags are given,
        // --no-telemetry is applied second and wins.
        if (flags.Telemetry)
        {
            store.TelemetryOptIn = true;
        }

        if (flags.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // The --contract-version flag takes precedence over the caller's parameter. "1" and "01"
        // both parse to 1 and are accepted. "x" becomes int.MinValue and is denied.
        var negotiated = flags.ContractVersion ?? contractVersion;
        if (negotiated is not null)
        {
            var version = negotiated is int i ? i : int.TryParse(negotiated.ToString(), out var v) ? v : int.MinValue;
            if (version != ContractVersion)
            {
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json,
                    command: parsed.Command);
            }
        }

        // With no positional, the command defaults to help. --help overrides any command, so
        // "publish --help" shows help and publishes nothing.
        var command = parsed.Command ?? "help";
        if (flags.Help || command == "help")
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        }

        if (command == "publish")
        {
            return RunPublish(store, flags);
        }

        if (command == "consume")
        {
            return RunConsume(store, flags);
        }

        if (command == "drift")
        {
            return RunDrift(store, flags);
        }

        return Deny(store, "unknown_command", "/argv", flags.Json, command: command);
    }

    /// <summary>
    /// Compose has already updated store.Pack and store.Signing before the owner check. The tree
    /// files and store.Published are written only once the owner matches.
    /// </summary>
    private static DramenexExtCliResult RunPublish(
        DramenexExtCatalogArtifactStore store,
        FlagState flags)
    {
        var composed = Compose(store, flags);
        if (!composed.Ok)
        {
            return Deny(store, composed.Code!, composed.Pointer!, flags.Json, command: "publish");
        }

        if (!string.IsNullOrEmpty(flags.Owner) && flags.Owner != composed.Owner)
        {
            return Deny(store, "ownership_mismatch", "/owner", flags.Json, command: "publish");
        }

        // The files are written before Published is replaced, so FileDrifted later checks
        // artifact.json against this same record.
        WriteHostedTree(store, composed);
        store.Published = composed.Record;
        var document = PublishDocument(store, composed);
        var stdout = "dramenex-ext catalog-artifact: published " + composed.Digest + " deployment=false\n";
        return Succeed(store, flags, document, stdout, "publish");
    }

    /// <summary>
    /// Checks run in this order: a publish must exist, the artifact file must still hash to the
    /// published digest, and then the optional --digest and --owner must match the record.
    /// </summary>
    private static DramenexExtCliResult RunConsume(
        DramenexExtCatalogArtifactStore store,
        FlagState flags)
    {
        if (store.Published is null)
        {
            return Deny(store, "not_published", "/published", flags.Json, command: "consume");
        }

        if (FileDrifted(store))
        {
            return Deny(store, "artifact_drift", "/artifact", flags.Json, command: "consume");
        }

        var digest = store.Published["digest"]?.GetValue<string>();
        var owner = store.Published["owner"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(flags.Digest) && flags.Digest != digest)
        {
            return Deny(store, "artifact_drift", "/digest", flags.Json, command: "consume");
        }

        if (!string.IsNullOrEmpty(flags.Owner) && flags.Owner != owner)
        {
            return Deny(store, "ownership_mismatch", "/owner", flags.Json, command: "consume");
        }

        // When the portal is blocked, branch and consumePath become null, the reason defaults to
        // "unavailable", and virtualOnly mirrors the blocked state.
        var blocked = store.PortalBlocked;
        var consumed = new JsonObject
        {
            ["branch"] = blocked ? null : PortalBranch,
            ["consumePath"] = blocked ? null : PortalConsumePath,
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["deployment"] = false,
            ["digest"] = JsonString(digest),
            ["handwrittenValidators"] = false,
            ["owner"] = JsonString(owner),
            ["portalBlocked"] = blocked,
            ["portalBlockedReason"] = blocked
                ? JsonString(store.PortalBlockedReason ?? "unavailable")
                : null,
            ["virtualOnly"] = blocked,
        };
        // Drift compares against store.Consumed in memory. The consumed.json file written next is
        // not read back.
        store.Consumed = consumed;
        store.Files[CatalogArtifactRoot("consumed.json")] =
            DramenexExtCli.CanonicalJson(consumed) + "\n";
        var document = ConsumeDocument(store, consumed);
        var stdout = $"dramenex-ext catalog-artifact: consumed {digest} handwrittenValidators=false portalBlocked={blocked.ToString().ToLowerInvariant()}\n";
        return Succeed(store, flags, document, stdout, "consume");
    }

    /// <summary>
    /// Drift needs both a publish and a consume. A missing consume is reported as invalid_usage at
    /// /consumed, not as drift.
    /// </summary>
    private static DramenexExtCliResult RunDrift(
        DramenexExtCatalogArtifactStore store,
        FlagState flags)
    {
        if (store.Published is null)
        {
            return Deny(store, "not_published", "/published", flags.Json, command: "drift");
        }

        if (store.Consumed is null)
        {
            return Deny(store, "invalid_usage", "/consumed", flags.Json, command: "drift");
        }

        var publishedDigest = store.Published["digest"]?.GetValue<string>();
        // A missing consumed version defaults to -1 and a published one to 1. So a consumed record
        // without a version always counts as a version mismatch.
        var publishedVersion = store.Published["contractVersion"]?.GetValue<int>() ?? 1;
        var owner = store.Published["owner"]?.GetValue<string>();
        var consumedDigest = store.Consumed["digest"]?.GetValue<string>();
        var consumedVersion = store.Consumed["contractVersion"]?.GetValue<int>() ?? -1;
        var drifted = FileDrifted(store);
        // A --digest flag must also equal the published digest. For example, consumed and
        // published both "sha256:a" with --digest "sha256:b" is reported as drift.
        var match = consumedDigest == publishedDigest
            && (string.IsNullOrEmpty(flags.Digest) || flags.Digest == publishedDigest);
        var versionMatch = consumedVersion == publishedVersion;
        // The owner mismatch is checked first, so it is reported even when the artifact has also
        // drifted.
        if (!string.IsNullOrEmpty(flags.Owner) && flags.Owner != owner)
        {
            return Deny(store, "ownership_mismatch", "/owner", flags.Json, command: "drift");
        }

        if (drifted || !match || !versionMatch)
        {
            return Deny(store, "artifact_drift", "/drift", flags.Json, command: "drift");
        }

        var document = DriftDocument(store, publishedDigest, publishedVersion, consumedDigest, consumedVersion);
        var stdout = "dramenex-ext catalog-artifact: drift match=true digest=" + publishedDigest + "\n";
        return Succeed(store, flags, document, stdout, "drift");
    }

    /// <summary>
    /// Runs package-format write with the declarative source and any of --id, --package-id and
    /// --publisher. It then installs a CI slot, copies the package payload, root and digest into
    /// the signing state, imports and signs. Finally it calls new, inspect and profile on
    /// store.Cli, and only their probe results are kept.
    /// </summary>
    private static ComposeResult Compose(
        DramenexExtCatalogArtifactStore store,
        FlagState flags)
    {
        var packArgs = new List<string>
        {
            "--json", "package-format", "write", "--source", "declarative",
        };
        if (!string.IsNullOrEmpty(flags.Id))
        {
            packArgs.Add("--id");
            packArgs.Add(flags.Id!);
        }

        if (!string.IsNullOrEmpty(flags.PackageId))
        {
            packArgs.Add("--package-id");
            packArgs.Add(flags.PackageId!);
        }

        if (!string.IsNullOrEmpty(flags.Publisher))
        {
            packArgs.Add("--publisher");
            packArgs.Add(flags.Publisher!);
        }

        var pack = DramenexExtPackageFormat.Run(store.Pack, packArgs);
        if (!pack.Ok)
        {
            return new ComposeResult(false, pack.Code ?? "invalid_usage", pack.Pointer ?? "/package");
        }

        // The slot is replaced on every compose, so each publish signs with the same seed under
        // KeyClass "test".
        store.Signing.CiSlots["default"] = new DramenexExtSigningCiSlot
        {
            KeyClass = "test",
            Seed = SigningSeed.ToArray(),
        };
        // Without a "package" object in the pack output there is nothing to sign, so compose fails
        // at /package.
        if (!pack.Json.TryGetProperty("package", out var packagePayloadElement)
            || packagePayloadElement.ValueKind != JsonValueKind.Object)
        {
            return new ComposeResult(false, "invalid_usage", "/package");
        }

        store.Signing.UnsignedPackage = JsonNode.Parse(packagePayloadElement.GetRawText())!.AsObject();
        store.Signing.PackageRoot = pack.Json.TryGetProperty("root", out var rootEl) ? rootEl.GetString() : null;
        store.Signing.PackageDigest = pack.Json.TryGetProperty("digest", out var digestEl) ? digestEl.GetString() : null;

        var sign = DramenexExtSigning.Run(store.Signing,
            new[] { "--json", "signing", "import", "--from", "ci", "--ci-slot", "default", "--id", "dramenex.test.local" });
        if (!sign.Ok)
        {
            return new ComposeResult(false, sign.Code ?? "invalid_usage", sign.Pointer ?? "/signing/import");
        }

        var signed = DramenexExtSigning.Run(store.Signing,
            new[] { "--json", "signing", "sign", "--key-id", "dramenex.test.local" });
        if (!signed.Ok)
        {
            return new ComposeResult(false, signed.Code ?? "invalid_usage", signed.Pointer ?? "/signing/sign");
        }

        var thinNew = DramenexExtCli.Run(store.Cli, new[] { "new" });
        var thinInspect = DramenexExtCli.Run(store.Cli, new[] { "inspect" });
        var thinProfile = DramenexExtCli.Run(store.Cli, new[] { "profile" });

        // Publisher falls back to "dev.example" when the manifest or its publisher is missing. It
        // then becomes both the catalog owner and the record owner.
        var publisher = pack.Json.TryGetProperty("manifest", out var manifest)
            && manifest.TryGetProperty("publisher", out var pubEl)
            ? pubEl.GetString() ?? "dev.example"
            : "dev.example";
        // The ValueKind check is needed because manifest is a default JsonElement when
        // TryGetProperty failed above, and calling TryGetProperty on it would throw. packageId
        // falls back to the package digest.
        var packageId = manifest.ValueKind == JsonValueKind.Object && manifest.TryGetProperty("id", out var idEl)
            ? idEl.GetString() ?? store.Signing.PackageDigest
            : store.Signing.PackageDigest;

        var schemas = new JsonArray();
        if (pack.Json.TryGetProperty("schemas", out var schemasEl) && schemasEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var schema in schemasEl.EnumerateArray())
            {
                schemas.Add(JsonNode.Parse(schema.GetRawText())!);
            }
        }

        var schemaBody = new JsonObject
        {
            ["generated"] = true,
            ["handwritten"] = false,
            ["items"] = schemas,
        };
        var catalogItem = new JsonObject
        {
            ["channel"] = "dev",
            ["deployment"] = false,
            ["immutable"] = true,
            ["kind"] = Kind,
            ["owner"] = publisher,
            ["packageId"] = JsonString(packageId),
        };
        var provenance = new JsonObject
        {
            ["builder"] = "dramenex-ext catalog-artifact",
            ["builderId"] = "dramenex-ext-catalog-artifact",
            ["composed"] = new JsonArray("dramenex-ext-package-format", "dramenex-ext-signing"),
            ["source"] = "declarative",
            ["spec"] = "dramenex.provenance",
            ["specVersion"] = 1,
            ["timestamp"] = "1970-01-01T00:00:00Z",
        };
        // If the signing result has no envelope object, algorithm and keyId stay null, signed
        // stays false, and payloadDigest remains the package digest.
        string? algorithm = null;
        string? keyId = null;
        var payloadDigest = store.Signing.PackageDigest;
        var signed0 = false;
        if (signed.Json.TryGetProperty("envelope", out var envelope) && envelope.ValueKind == JsonValueKind.Object)
        {
            algorithm = envelope.TryGetProperty("algorithm", out var algEl) ? algEl.GetString() : null;
            keyId = envelope.TryGetProperty("keyId", out var keyEl) ? keyEl.GetString() : null;
            payloadDigest = envelope.TryGetProperty("payloadDigest", out var pdEl)
                ? pdEl.GetString() ?? payloadDigest
                : payloadDigest;
            signed0 = envelope.TryGetProperty("signed", out var sgEl) && sgEl.ValueKind == JsonValueKind.True;
        }

        var signature = new JsonObject
        {
            ["algorithm"] = JsonString(algorithm),
            ["keyId"] = JsonString(keyId),
            ["payloadDigest"] = JsonString(payloadDigest),
            ["signed"] = signed0,
        };
        var packageBody = new JsonObject
        {
            ["digest"] = JsonString(store.Signing.PackageDigest),
            ["id"] = JsonString(packageId),
            ["publisher"] = publisher,
            ["root"] = JsonString(store.Signing.PackageRoot),
        };
        var body = new JsonObject
        {
            ["catalog"] = catalogItem,
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["deployment"] = false,
            ["handwrittenValidators"] = false,
            ["owner"] = publisher,
            ["package"] = packageBody,
            ["provenance"] = provenance,
            ["schema"] = schemaBody,
            ["signature"] = signature,
        };
        // The digest is "sha256:" plus the lowercase hex SHA-256 of the canonical body, which has
        // no digest field. FileDrifted repeats exactly this hash after removing digest from
        // artifact.json.
        var digest = Digest(DramenexExtCli.CanonicalJson(body));
        // This record becomes store.Published. Consume and drift read its digest, owner and
        // contractVersion. Catalog and provenance are deep-cloned because a JsonNode that already
        // has a parent in body cannot be added to a second parent.
        var record = new JsonObject
        {
            ["catalog"] = catalogItem.DeepClone(),
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["deployment"] = false,
            ["digest"] = digest,
            ["owner"] = publisher,
            ["packageDigest"] = JsonString(store.Signing.PackageDigest),
            ["provenance"] = provenance.DeepClone(),
            ["signatureDigest"] = JsonString(payloadDigest),
        };
        return new ComposeResult(true, null, null, digest, publisher, body, record, pack, signed,
            thinNew, thinInspect, thinProfile);
    }

    /// <summary>
    /// Writes each body section plus the full artifact, which is the body with its digest added, as
    /// canonical JSON ending in a newline. A later publish overwrites all five files.
    /// </summary>
    private static void WriteHostedTree(
        DramenexExtCatalogArtifactStore store,
        ComposeResult composed)
    {
        var body = composed.Body!;
        store.Files[CatalogArtifactRoot("schema.json")] = DramenexExtCli.CanonicalJson(body["schema"]!) + "\n";
        store.Files[CatalogArtifactRoot("package.json")] = DramenexExtCli.CanonicalJson(body["package"]!) + "\n";
        store.Files[CatalogArtifactRoot("signature.json")] = DramenexExtCli.CanonicalJson(body["signature"]!) + "\n";
        store.Files[CatalogArtifactRoot("catalog.json")] = DramenexExtCli.CanonicalJson(body["catalog"]!) + "\n";
        var artifact = body.DeepClone().AsObject();
        artifact["digest"] = composed.Digest;
        store.Files[CatalogArtifactRoot("artifact.json")] = DramenexExtCli.CanonicalJson(artifact) + "\n";
    }

    /// <summary>
    /// Reports drift when there is no record, when artifact.json is missing, empty or not JSON, or
    /// when either the stored digest or a fresh hash of the file without its digest differs from
    /// the published digest. Any edit to a hashed field changes the recomputed value.
    /// </summary>
    private static bool FileDrifted(DramenexExtCatalogArtifactStore store)
    {
        if (store.Published is null)
        {
            return true;
        }

        if (!store.Files.TryGetValue(CatalogArtifactRoot("artifact.json"), out var text)
            || string.IsNullOrEmpty(text))
        {
            return true;
        }

        JsonObject artifact;
        try
        {
            artifact = JsonNode.Parse(text)!.AsObject();
        }
        catch (JsonException)
        {
            return true;
        }

        var stored = artifact["digest"]?.GetValue<string>();
        var publishedDigest = store.Published["digest"]?.GetValue<string>();
        artifact.Remove("digest");
        var recomputed = Digest(DramenexExtCli.CanonicalJson(artifact));
        return stored != publishedDigest || recomputed != publishedDigest;
    }

    /// <summary>
    /// Body sections are cloned because they already belong to composed.Body and a node can have
    /// only one parent.
    /// </summary>
    private static JsonObject PublishDocument(DramenexExtCatalogArtifactStore store, ComposeResult composed)
    {
        var body = composed.Body!;
        return new JsonObject
        {
            ["catalog"] = body["catalog"]!.DeepClone(),
            ["command"] = "publish",
            ["compose"] = new JsonObject
            {
                ["cli"] = new JsonObject
                {
                    ["inspect"] = Probe(composed.ThinInspect!),
                    ["new"] = Probe(composed.ThinNew!),
                    ["profile"] = Probe(composed.ThinProfile!),
                },
                ["pack"] = Probe(composed.Pack!),
                ["sign"] = Probe(composed.Signed!),
            },
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["deployment"] = false,
            ["digest"] = composed.Digest,
            ["documentKind"] = DocumentKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["handwrittenValidators"] = false,
            ["kind"] = Kind,
            ["ok"] = true,
            ["owner"] = composed.Owner,
            ["package"] = body["package"]!.DeepClone(),
            ["paths"] = new JsonObject
            {
                ["artifact"] = CatalogArtifactRoot("artifact.json"),
                ["catalog"] = CatalogArtifactRoot("catalog.json"),
                ["package"] = CatalogArtifactRoot("package.json"),
                ["root"] = Prefix,
                ["schema"] = CatalogArtifactRoot("schema.json"),
                ["signature"] = CatalogArtifactRoot("signature.json"),
            },
            ["portalBase"] = PortalBase,
            ["portalBlocked"] = store.PortalBlocked,
            ["primarySha"] = PrimarySha,
            ["provenance"] = body["provenance"]!.DeepClone(),
            ["schema"] = body["schema"]!.DeepClone(),
            ["signature"] = body["signature"]!.DeepClone(),
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
        };
    }

    /// <summary>
    /// RunConsume always sets contractVersion, portalBlocked and virtualOnly, which the ! accesses
    /// depend on. Branch, consumePath and the reason may be null when the portal is blocked.
    /// </summary>
    private static JsonObject ConsumeDocument(DramenexExtCatalogArtifactStore store, JsonObject consumed) => new()
    {
        ["branch"] = consumed["branch"]?.DeepClone(),
        ["command"] = "consume",
        ["consumePath"] = consumed["consumePath"]?.DeepClone(),
        ["contract"] = Contract,
        ["contractVersion"] = consumed["contractVersion"]!.DeepClone(),
        ["deployment"] = false,
        ["digest"] = consumed["digest"]?.DeepClone(),
        ["documentKind"] = ConsumeKind,
        ["executedGuest"] = false,
        ["exitCode"] = 0,
        ["handwrittenValidators"] = false,
        ["kind"] = Kind,
        ["ok"] = true,
        ["owner"] = consumed["owner"]?.DeepClone(),
        ["paths"] = new JsonObject
        {
            ["consumed"] = CatalogArtifactRoot("consumed.json"),
            ["root"] = Prefix,
        },
        ["portalBase"] = PortalBase,
        ["portalBlocked"] = consumed["portalBlocked"]!.DeepClone(),
        ["portalBlockedReason"] = consumed["portalBlockedReason"]?.DeepClone(),
        ["primarySha"] = PrimarySha,
        ["spawn"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store),
        ["tree"] = Prefix,
        ["virtualOnly"] = consumed["virtualOnly"]!.DeepClone(),
    };

    /// <summary>
    /// Built only after RunDrift's checks all pass, which is why match is the literal true.
    /// </summary>
    private static JsonObject DriftDocument(
        DramenexExtCatalogArtifactStore store,
        string? publishedDigest,
        int publishedVersion,
        string? consumedDigest,
        int consumedVersion) => new()
    {
        ["command"] = "drift",
        ["consumed"] = new JsonObject
        {
            ["contractVersion"] = consumedVersion,
            ["digest"] = JsonString(consumedDigest),
        },
        ["contract"] = Contract,
        ["contractVersion"] = 1,
        ["deployment"] = false,
        ["digest"] = JsonString(publishedDigest),
        ["documentKind"] = DriftKind,
        ["executedGuest"] = false,
        ["exitCode"] = 0,
        ["kind"] = Kind,
        ["match"] = true,
        ["ok"] = true,
        ["published"] = new JsonObject
        {
            ["contractVersion"] = publishedVersion,
            ["digest"] = JsonString(publishedDigest),
        },
        ["spawn"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store),
        ["tree"] = Prefix,
    };

    /// <summary>
    /// Lists the commands and the AllowedFlags, and reports the store's current PortalBlocked and
    /// telemetry state.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtCatalogArtifactStore store) => new()
    {
        ["command"] = "help",
        ["commands"] = ToArray(Commands),
        ["contract"] = Contract,
        ["contractVersion"] = 1,
        ["deployment"] = false,
        ["documentKind"] = HelpKind,
        ["exitCode"] = 0,
        ["flags"] = ToArray(AllowedFlags),
        ["handwrittenValidators"] = false,
        ["kind"] = Kind,
        ["ok"] = true,
        ["paths"] = new JsonObject
        {
            ["root"] = Prefix,
        },
        ["portalBlocked"] = store.PortalBlocked,
        ["spawn"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store),
    };

    /// <summary>
    /// Keeps only the code, exit code and ok flag of a sub-run, not its output.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult result) => new()
    {
        ["code"] = JsonString(result.Code),
        ["exitCode"] = result.ExitCode,
        ["ok"] = result.Ok,
    };

    /// <summary>
    /// Scans the arguments left to right. "--" ends flag parsing. Long flags may carry "=value".
    /// Two-character dash arguments are short flags, and any other dash argument is unknown_flag.
    /// Everything else is a positional that must pass ScanText.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = default(FlagState);
        var positionals = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var item = argv[index];
            if (item == "--")
            {
                // Arguments after "--" become positionals even if they start with '-'. Execute has
                // already scanned them with ScanValues. For example, "-- -x" yields command "-x",
                // which fails SafeCommand and so is reported as a null command.
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }

            if (item.StartsWith("--", StringComparison.Ordinal))
            {
                // Splits at the first '=', so "--id=a=b" gives the name "--id" and the value
                // "a=b".
                var equal = item.IndexOf('=');
                var name = equal == -1 ? item : item[..equal];
                var inline = equal == -1 ? null : item[(equal + 1)..];
                if (!LongFlags.TryGetValue(name, out var rule))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                }

                if (rule.Boolean)
                {
                    if (inline is not null)
                    {
                        return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                    }

                    AssignFlag(ref flags, rule.Key, true, null);
                }
                else
                {
                    var value = inline;
                    if (value is null)
                    {
                        // Consumes the next argument and advances index so the loop does not read
                        // it again.
                        value = index + 1 < argv.Length ? argv[++index] : null;
                    }

                    // Values starting with '-' are rejected. "--id -x" and "--contract-version -1"
                    // are both invalid_usage.
                    if (value is null || value.StartsWith('-'))
                    {
                        return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals));
                    }

                    var hygiene = ScanText(value);
                    if (hygiene is not null)
                    {
                        return Fail(hygiene, "/flags", flags, CommandFrom(positionals));
                    }

                    AssignFlag(ref flags, rule.Key, false, value);
                }
            }
            else if (item.StartsWith('-') && item.Length == 2)
            {
                if (!ShortFlags.TryGetValue(item, out var key))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(item) ? item : null);
                }

                AssignFlag(ref flags, key, true, null);
            }
            else
            {
                if (item.StartsWith('-'))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals));
                }

                var hygiene = ScanText(item);
                if (hygiene is not null)
                {
                    return Fail(hygiene, "/argv", flags, CommandFrom(positionals));
                }

                positionals.Add(item);
            }
        }

        // "catalog-artifact" works as a namespace word. "catalog-artifact publish" means publish,
        // the word alone means help, and two or more further words are invalid_usage. Without it,
        // more than one positional is invalid_usage.
        string? command = positionals.Count > 0 ? positionals[0] : null;
        if (command == "catalog-artifact")
        {
            if (positionals.Count > 2)
            {
                return Fail("invalid_usage", "/argv", flags, command);
            }

            command = positionals.Count > 1 ? positionals[1] : "help";
        }
        else if (positionals.Count > 1)
        {
            return Fail("invalid_usage", "/argv", flags, command);
        }

        if (command is not null && !KnownCommands.Contains(command))
        {
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);
        }

        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Names the command in failure diagnostics with the namespace word stripped.
    /// "catalog-artifact" alone gives null.
    /// </summary>
    private static string? CommandFrom(List<string> positionals)
    {
        if (positionals.Count > 0 && positionals[0] == "catalog-artifact")
        {
            return positionals.Count > 1 ? positionals[1] : null;
        }

        return positionals.FirstOrDefault();
    }

    /// <summary>
    /// When a value flag is repeated, the last value wins. A repeated boolean simply stays true.
    /// </summary>
    private static void AssignFlag(ref FlagState flags, string key, bool boolean, string? value)
    {
        switch (key)
        {
            case "help": flags.Help = true; break;
            case "json": flags.Json = true; break;
            case "quiet": flags.Quiet = true; break;
            case "verbose": flags.Verbose = true; break;
            case "telemetry": flags.Telemetry = true; break;
            case "noTelemetry": flags.NoTelemetry = true; break;
            case "contractVersion": flags.ContractVersion = value; break;
            case "id": flags.Id = value; break;
            case "project": flags.Project = value; break;
            case "packageId": flags.PackageId = value; break;
            case "publisher": flags.Publisher = value; break;
            case "owner": flags.Owner = value; break;
            case "digest": flags.Digest = value; break;
        }
    }

    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag = null) =>
        new(false, code, pointer, flags, command, flag);

    /// <summary>
    /// Canonicalizes the document, reparses it and clones the root, because the JsonDocument is
    /// disposed at the end of the method. In JSON mode stdout is the canonical text. Otherwise
    /// stdout is empty under --quiet and the human line in every other case.
    /// </summary>
    private static DramenexExtCliResult Succeed(
        DramenexExtCatalogArtifactStore store,
        FlagState flags,
        JsonObject document,
        string humanStdout,
        string command)
    {
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var doc = JsonDocument.Parse(canonical);
        var jsonElement = doc.RootElement.Clone();
        var jsonMode = flags.Json;
        var stdout = jsonMode ? canonical + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }

        // The verbose line goes to stderr only in human mode without --quiet. The quiet/verbose
        // conflict is already denied in Execute.
        var stderr = !jsonMode && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";
        var result = new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, jsonElement, jsonMode,
            null, store.Storage, jsonElement);
        return Seal(result, store);
    }

    /// <summary>
    /// Status is "cancelled" only for the cancelled code and "failed" for every other code. In JSON
    /// mode the diagnostic goes to stdout; in human mode only "dramenex-ext: &lt;code&gt;" goes to
    /// stderr.
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtCatalogArtifactStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null,
        JsonObject? extra = null)
    {
        var exitCode = ExitCodeFor(code);
        var status = code == "cancelled" ? "cancelled" : "failed";
        extra ??= new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["deployment"] = false,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = exitCode,
            ["flag"] = JsonString(flag),
            ["handwrittenValidators"] = false,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["spawn"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
        var canonical = DramenexExtCli.CanonicalJson(extra);
        using var doc = JsonDocument.Parse(canonical);
        var jsonElement = doc.RootElement.Clone();
        var result = new DramenexExtCliResult(false, status, code, exitCode, command,
            jsonMode ? canonical + "\n" : "",
            jsonMode ? "" : "dramenex-ext: " + code + "\n",
            jsonElement, jsonMode, pointer, store.Storage, jsonElement);
        return Seal(result, store);
    }

    /// <summary>
    /// Joins stdout, stderr and the canonical JSON and checks them with both DramenexExtCli checks
    /// and ScanText. On any hit, the whole result is replaced by a secret_in_cli diagnostic with no
    /// command name.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtCatalogArtifactStore store)
    {
        var view = result.Stdout + "\n" + result.Stderr + "\n"
            + DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!);
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(view)
            || DramenexExtCli.GuestViewExposesSensitiveMaterial(result)
            || ScanText(view) is not null)
        {
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        }

        return result;
    }

    private static JsonObject TelemetryView(DramenexExtCatalogArtifactStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn,
    };

    /// <summary>
    /// Only exact "--json" or "-j" counts. "--json=1" is not detected.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) =>
        argv.Any(item => item == "--json" || item == "-j");

    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var finding = ScanText(value);
            if (finding is not null)
            {
                return finding;
            }
        }

        return null;
    }

    /// <summary>
    /// The checks run in a fixed order, so a value holding both a secret prefix and a host path
    /// reports secret_in_cli. Null or empty input reports nothing.
    /// </summary>
    private static string? ScanText(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        if (value.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(value))
        {
            return "secret_in_cli";
        }

        if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(value))
        {
            return "private_token_forbidden";
        }

        if (value.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(value))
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

        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>
    /// Looks in the local table first, then in DramenexExtCli.ExitCodes, then falls back to 1.
    /// "unknown_flag" gives 2, and a code found in neither table gives 1.
    /// </summary>
    private static int ExitCodeFor(string code) =>
        ExitCodes.TryGetValue(code, out var value)
            ? value
            : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var item in values)
        {
            array.Add(item);
        }

        return array;
    }

    /// <summary>
    /// A null value becomes a JSON null property instead of being dropped from the object.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// Produces "sha256:" followed by 64 lowercase hex characters of the UTF-8 content hash.
    /// </summary>
    private static string Digest(string content)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
        return "sha256:" + hash;
    }

    /// <summary>
    /// Flag is filled only for unknown_flag failures whose name passes SafeFlag or SafeShort.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState FlagState,
        string? Command,
        string? Flag);

    /// <summary>
    /// A mutable struct passed by ref to AssignFlag, so updates land in ParseArgv's copy. Its
    /// default has every switch false and every value null. ContractVersion stays a string until
    /// Execute parses it.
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
        public string? Id;
        public string? Project;
        public string? PackageId;
        public string? Publisher;
        public string? Owner;
        public string? Digest;
    }

    private sealed class ComposeResult
    {
        /// <summary>
        /// The short constructor is used for failures and leaves Digest and Owner as "" and all
        /// node and result members null. Callers dereference those members only after checking Ok.
        /// </summary>
        public ComposeResult(bool ok, string? code, string? pointer)
        {
            Ok = ok;
            Code = code;
            Pointer = pointer;
        }

        public ComposeResult(
            bool ok,
            string? code,
            string? pointer,
            string digest,
            string owner,
            JsonObject body,
            JsonObject record,
            DramenexExtCliResult pack,
            DramenexExtCliResult signed,
            DramenexExtCliResult thinNew,
            DramenexExtCliResult thinInspect,
            DramenexExtCliResult thinProfile)
        {
            Ok = ok;
            Code = code;
            Pointer = pointer;
            Digest = digest;
            Owner = owner;
            Body = body;
            Record = record;
            Pack = pack;
            Signed = signed;
            ThinNew = thinNew;
            ThinInspect = thinInspect;
            ThinProfile = thinProfile;
        }

        public bool Ok { get; }
        public string? Code { get; }
        public string? Pointer { get; }
        public string Digest { get; } = "";
        public string Owner { get; } = "";
        public JsonObject? Body { get; }
        public JsonObject? Record { get; }
        public DramenexExtCliResult? Pack { get; }
        public DramenexExtCliResult? Signed { get; }
        public DramenexExtCliResult? ThinNew { get; }
        public DramenexExtCliResult? ThinInspect { get; }
        public DramenexExtCliResult? ThinProfile { get; }
    }
}
