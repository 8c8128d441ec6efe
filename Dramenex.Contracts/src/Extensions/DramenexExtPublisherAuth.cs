/*
 * Runs a publisher identity and key lifecycle command set entirely against an in-memory store.
 * Arguments are screened for secrets, private tokens and host paths, parsed into a flag struct,
 * and checked for contract version and rate limit. They are then sent to help or to one of six
 * mutating commands. Register composes the signing, catalog and base CLI contracts by calling
 * their Run methods on stores held inside the publisher-auth store. The other mutating commands
 * first resolve the acting publisher from the stored session, flags or last registration, so they
 * need a publisher record that register creates. Every outcome is rendered by Succeed or Deny and
 * re-scanned by Seal, and ApplyDocument and EvaluateFixture drive the same path from JSON fixture
 * documents, seeding files and a rate limit and comparing results with expected fields.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Publisher identity, auth, and key lifecycle as a compose-only, brokered-memory
/// consumer of the signing, catalog and CLI contracts. Ephemeral, keyClass=test, no live HTTP,
/// no production publish.
/// </summary>
public static class DramenexExtPublisherAuth
{
    /// <summary>
    /// Contract name and version are echoed in the documents; a negotiated version other than 1,
    /// given either as the --contract-version flag or the contractVersion argument, is refused with
    /// unknown_contract_version.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    /// <summary>
    /// Kind labels result documents, while documentKind is HelpKind for help, DocumentKind for the
    /// other commands and a separate diagnostic kind in Deny.
    /// </summary>
    public const string Kind = "dramenex-ext-publisher-auth";
    public const string HelpKind = "dramenex-ext-publisher-auth-help";
    /// <summary>
    /// Execute refuses any store whose Storage differs from this value with unsupported_storage,
    /// before the arguments are even parsed.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// The three canary strings are matched verbatim by ScanText in addition to the pattern checks,
    /// so each is refused wherever it appears in argv, in a flag value or in rendered output.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex5002canaryNEVER";
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex5002private";
    public const string Prefix = "dramenex-ext://publisher-auth/";
    public const string DocumentKind = "dramenex-ext-publisher-auth";
    /// <summary>
    /// Fallbacks for absent flags: register and owner lookup use DefaultPublisher, reserve and
    /// transfer use DefaultNamespace, authorize uses DefaultToken, and account, org and role fill
    /// every new publisher record.
    /// </summary>
    public const string DefaultPublisher = "dev.example";
    public const string DefaultAccount = "acct_dev_example";
    public const string DefaultOrg = "org.dev.example";
    public const string DefaultRole = "publisher-admin";
    public const string DefaultNamespace = "dev.example.notes";
    public const string DefaultToken = "pubtok_fixture";
    public static readonly IReadOnlyList<string> DefaultScopes = new[] { "publisher:write" };
    /// <summary>
    /// Public command list in the order help shows it; each name needs an entry in CommandHelp
    /// because RenderHelp indexes that dictionary directly and would throw on a missing key.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[]
    {
        "authorize", "help", "register", "reserve", "revoke", "rotate", "transfer",
    };
    /// <summary>
    /// Flag list reported in the help document; the parser itself is driven by LongFlags and
    /// ShortFlags.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--contract-version", "--help", "--id", "--json", "--key-id", "--no-telemetry",
        "--owner", "--package-id", "--project", "--publisher", "--quiet", "--scope",
        "--session", "--telemetry", "--verbose", "--version",
    };
    /// <summary>
    /// Exit codes per diagnostic code: 0 for ok, 2 for usage, identity, rate and key-state
    /// refusals, 3 for contract version and storage, 4 for sensitive input or output, 130 for
    /// cancellation; ExitCodeFor consults this table first.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["ok"] = 0,
            ["unknown_command"] = 2,
            ["unknown_flag"] = 2,
            ["invalid_usage"] = 2,
            ["quiet_verbose_conflict"] = 2,
            ["publisher_theft"] = 2,
            ["key_theft"] = 2,
            ["version_theft"] = 2,
            ["namespace_theft"] = 2,
            ["not_registered"] = 2,
            ["rate_limited"] = 2,
            ["key_revoked"] = 2,
            ["unknown_contract_version"] = 3,
            ["unsupported_storage"] = 3,
            ["secret_in_cli"] = 4,
            ["host_path_forbidden"] = 4,
            ["private_token_forbidden"] = 4,
            ["cancelled"] = 130,
        };
    /// <summary>
    /// Cap on the store's Invocations list, applied in Run; the mutating-command limit checked in
    /// Execute is store.RateLimit, which a fixture seed can replace.
    /// </summary>
    public const int RateLimit = 32;
    /// <summary>
    /// Both values are echoed as fixed strings in the help, register, authorize and diagnostic
    /// documents.
    /// </summary>
    public const string PortalMatrix = "not-in-this-repo";
    public const string Portal = "not-in-this-repo";
    /// <summary>
    /// Passed as --key-class to signing create and reported in every record and key view.
    /// </summary>
    public const string KeyClass = "test";
    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    /// <summary>
    /// Every command except help; only these are checked against store.RateLimit, so help always
    /// passes the rate check.
    /// </summary>
    private static readonly HashSet<string> Mutating = new(
        new[] { "authorize", "register", "reserve", "revoke", "rotate", "transfer" },
        StringComparer.Ordinal);
    /// <summary>
    /// Unknown or misused long flags are echoed in the diagnostic's flag field only when they match
    /// this shape: two dashes, a lowercase letter, then up to 63 lowercase letters, digits or
    /// dashes; otherwise the field is null.
    /// </summary>
    private static readonly Regex SafeFlag = new(
        "^--[a-z][a-z0-9-]{0,63}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A short flag is echoed in a diagnostic only when it is a dash and one ASCII letter.
    /// </summary>
    private static readonly Regex SafeShort = new(
        "^-[A-Za-z]$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// An unknown command is echoed back only when it matches this pattern; for example Rotate or a
    /// 70-character name is reported with a null command.
    /// </summary>
    private static readonly Regex SafeCommand = new(
        "^[a-z][a-z0-9-]{0,63}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HostPath = new(
        "(?:^[A-Za-z]:[\\\\/])|(?:^\\\\\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\\\/]Users[\\\\/])|(?:[\\\\/]\\.dramenex[\\\\/])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches these prefixes anywhere, or bearer followed by whitespace, ignoring case; ScanText
    /// maps a hit to private_token_forbidden.
    /// </summary>
    private static readonly Regex PrivateToken = new(
        "ntcmd_|github_pat_|bearer\\s+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A hit anywhere maps to secret_in_cli; it is checked before the private token pattern, so it
    /// decides the code when both appear.
    /// </summary>
    private static readonly Regex SecretMaterial = new(
        "sk_live_|sk_test_",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Plain case-sensitive substrings checked last in ScanText; any hit maps to secret_in_cli.
    /// </summary>
    private static readonly string[] PrivateMarkers = new[]
    {
        "BEGIN PRIVATE KEY", "BEGIN OPENSSH PRIVATE", "BEGIN EC PRIVATE", "302e020100300506032b6570",
    };
    /// <summary>
    /// Maps each accepted long flag to the FlagState field it sets and whether it is a switch;
    /// switches reject an =value, the others need one. --to sets the same owner field as --owner.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags =
        new(StringComparer.Ordinal)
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
            ["--key-id"] = ("keyId", false),
            ["--version"] = ("version", false),
            ["--session"] = ("session", false),
            ["--scope"] = ("scope", false),
            ["--to"] = ("owner", false),
        };
    /// <summary>
    /// Only these four single-letter switches exist; any other two-character dash argument is
    /// unknown_flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags =
        new(StringComparer.Ordinal)
        {
            ["-h"] = "help",
            ["-j"] = "json",
            ["-q"] = "quiet",
            ["-v"] = "verbose",
        };
    /// <summary>
    /// One-line descriptions shown by RenderHelp, keyed by the names in Commands.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp =
        new(StringComparer.Ordinal)
        {
            ["authorize"] = "Record ephemeral device-auth/PKCE session without live HTTP",
            ["help"] = "Show this help",
            ["register"] = "Register an ephemeral publisher plus a 40-13 test key",
            ["reserve"] = "Reserve a package namespace for the registered publisher",
            ["revoke"] = "Revoke the publisher test key via 40-13",
            ["rotate"] = "Rotate the publisher test key via 40-13",
            ["transfer"] = "Transfer a reserved namespace to another publisher",
        };

    /// <summary>
    /// The storage argument goes to the store's constructor; Execute later compares the store's
    /// Storage with the Storage constant before doing anything else.
    /// </summary>
    public static DramenexExtPublisherAuthStore CreateStore(string? storage = null) => new(storage);

    public static string PublisherAuthRoot(string relative = "") => Prefix + relative.TrimStart('/');

    public static string RenderHelp()
    {
        // Each command name is indented two spaces and padded to 12 columns, so descriptions line
        // up for names up to 11 characters.
        var lines = string.Join(
            '\n',
            Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]));
        // The final empty element makes the joined help text end with a newline.
        return string.Join(
            '\n',
            new[]
            {
                "dramenex-ext publisher-auth - publisher identity, auth and key lifecycle",
                "",
                "Usage:",
                "  dramenex-ext publisher-auth <command> [options]",
                "  dramenex-ext register --json",
                "  dramenex-ext authorize --json",
                "",
                "Commands:",
                lines,
                "",
                "Marketplace identity is distinct from package runtime grants.",
                "keyClass=test. liveHttp=false. portal=not-in-this-repo. No production publish.",
                "40-01 new/inspect/profile stay unknown_command.",
                "",
            });
    }

    /// <summary>
    /// Builds a fresh store for every call, so nothing from this call is visible to later calls;
    /// chaining commands needs the store overload.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null) =>
        Run(CreateStore(storage), argv, cancelled, contractVersion);

    public static DramenexExtCliResult Run(
        DramenexExtPublisherAuthStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null argv items become empty strings, which ScanText passes over and ParseArgv treats as
        // positionals.
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        // Every outcome, success or refusal, is logged with its command, ok flag, code, exit code
        // and JSON mode.
        store.Invocations.Add((result.Command!, result.Ok, result.Code!, result.ExitCode, result.JsonMode));
        // Keeps only the newest 32 entries by dropping the oldest one once the list grows past
        // RateLimit.
        if (store.Invocations.Count > RateLimit)
        {
            store.Invocations.RemoveAt(0);
        }
        return result;
    }

    /// <summary>
    /// Runs a fixture through ApplyDocument and lists each expected field whose value differs;
    /// fields absent from expected are not compared, and Passed is true only when the list is
    /// empty.
    /// </summary>
    public static (
        DramenexExtCliResult Result,
        IReadOnlyList<string> Compared,
        bool Passed
    ) EvaluateFixture(JsonElement document, DramenexExtPublisherAuthStore? store = null)
    {
        // Without a store the fixture runs against a fresh one, so seeded files and earlier
        // commands come only from the document itself.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var compared = new List<string>();
        if (document.TryGetProperty("expected", out var expected) &&
            expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var expectedOk) &&
                result.Ok != expectedOk.GetBoolean())
            {
                compared.Add("ok");
            }
            if (expected.TryGetProperty("code", out var expectedCode))
            {
                // An expected code of null matches results that carry no code, as the success
                // results built by Succeed do.
                string? code = expectedCode.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                    ? null
                    : expectedCode.GetString();
                if (result.Code != code)
                {
                    compared.Add("code");
                }
            }
            if (expected.TryGetProperty("exitCode", out var expectedExit) &&
                result.ExitCode != expectedExit.GetInt32())
            {
                compared.Add("exitCode");
            }
            if (expected.TryGetProperty("command", out var expectedCommand) &&
                result.Command != expectedCommand.GetString())
            {
                compared.Add("command");
            }
            if (expected.TryGetProperty("status", out var expectedStatus) &&
                result.Status != expectedStatus.GetString())
            {
                compared.Add("status");
            }
            // Both sides are parsed and passed through CanonicalJson before comparing, so equal
            // documents written in different raw text still match; jsonEqual is false whenever no
            // json is expected.
            var jsonEqual = expected.TryGetProperty("json", out var expectedJson) &&
                            DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!) ==
                            DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !jsonEqual)
            {
                compared.Add("json");
            }
            // A stdout mismatch is ignored when the expected json already matched; without
            // expected json, stdout must match exactly.
            if (expected.TryGetProperty("stdout", out var expectedStdout) &&
                result.Stdout != expectedStdout.GetString() &&
                !jsonEqual)
            {
                compared.Add("stdout");
            }
        }
        return (result, compared, compared.Count == 0);
    }

    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtPublisherAuthStore store)
    {
        // A commands array runs each entry recursively against the same store and returns only the
        // last result, ignoring the outer document's seed and argv; an empty array yields an
        // invalid_usage diagnostic made by Deny directly, so it is not added to Invocations.
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("commands", out var commands) &&
            commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var command in commands.EnumerateArray())
            {
                last = ApplyDocument(command, store);
            }
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }
        // Seed files overwrite same-named entries in store.Files, and a numeric rateLimit replaces
        // store.RateLimit before the command runs; for example rateLimit 1 lets one mutating
        // command succeed and refuses the next with rate_limited.
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("seed", out var seed) &&
            seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("files", out var seedFiles) &&
                seedFiles.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in seedFiles.EnumerateObject())
                {
                    store.Files[property.Name] = property.Value.GetString() ?? "";
                }
            }
            if (seed.TryGetProperty("rateLimit", out var rate) &&
                rate.ValueKind == JsonValueKind.Number)
            {
                store.RateLimit = rate.GetInt32();
            }
        }
        // A document without an argv array runs with no arguments, which ParseArgv leaves without
        // a command and Execute turns into help.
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
        // Only a JSON true cancels; false, a string or a missing key does not.
        var cancelled = document.ValueKind == JsonValueKind.Object &&
                        document.TryGetProperty("cancelled", out var cancelValue) &&
                        cancelValue.ValueKind == JsonValueKind.True;
        // A numeric contractVersion becomes an int and anything else is read as a string; Execute
        // parses strings, so "1" and 1 are both accepted.
        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("contractVersion", out var version))
        {
            contractVersion = version.ValueKind == JsonValueKind.Number
                ? version.GetInt32()
                : version.GetString();
        }
        return Run(store, argv, cancelled, contractVersion);
    }

    /// <summary>
    /// Applies checks in a fixed order and returns the first refusal: sensitive argv, cancellation,
    /// storage, parsing, quiet with verbose, contract version, then help and the rate limit before
    /// the command runs.
    /// </summary>
    private static DramenexExtCliResult Execute(
        DramenexExtPublisherAuthStore store,
        string[] argv,
        bool cancelled,
        object? contractVersion)
    {
        // Raw arguments are scanned before anything else, so a secret, token or host path is
        // refused even when cancelled is set; JSON mode is guessed from literal --json or -j
        // tokens because nothing is parsed yet.
        var token = ScanValues(argv);
        if (token is not null)
        {
            return Deny(store, token, "/argv", ArgvIncludesJson(argv));
        }
        if (cancelled)
        {
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        }
        if (store.Storage != Storage)
        {
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
        }
        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            // A parse failure carries the flags read up to the failing argument, so --json only
            // shapes this diagnostic when it came earlier in argv.
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        }
        var flags = parsed.FlagState;
        // Both switches together are refused here, so Succeed never has to choose between them.
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        }
        // Telemetry opt-in persists in the store across calls; when both flags are given,
        // --no-telemetry wins because it is applied second.
        if (flags.Telemetry)
        {
            store.TelemetryOptIn = true;
        }
        if (flags.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }
        // The --contract-version flag overrides the argument. An int must equal 1; any other value
        // is compared after int.TryParse of its text, so "2" or "v1" is refused with exit code 3,
        // while null on both sides skips the check.
        object? negotiated = flags.ContractVersion ?? contractVersion;
        if (negotiated is not null &&
            !(negotiated is int version
                ? version == ContractVersion
                : int.TryParse(negotiated.ToString(), out var parsedVersion) &&
                  parsedVersion == ContractVersion))
        {
            return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }
        // No command means help, and --help on any command shows help instead of running it; help
        // neither counts toward nor is stopped by the rate limit.
        var command = parsed.Command ?? "help";
        if (flags.Help || command == "help")
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        }
        // MutatingCount rises only through Bump on successful mutations, so refused commands do
        // not use up the limit.
        if (Mutating.Contains(command) && store.MutatingCount >= store.RateLimit)
        {
            return Deny(store, "rate_limited", "/rate", flags.Json, command);
        }
        return command switch
        {
            "register" => RunRegister(store, flags),
            "authorize" => RunAuthorize(store, flags),
            "rotate" => RunRotate(store, flags),
            "revoke" => RunRevoke(store, flags),
            "reserve" => RunReserve(store, flags),
            "transfer" => RunTransfer(store, flags),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command),
        };
    }

    /// <summary>
    /// Creates a signing test key, publishes through the catalog, probes the base CLI, then creates
    /// or replaces the publisher record and writes its file tree.
    /// </summary>
    private static DramenexExtCliResult RunRegister(
        DramenexExtPublisherAuthStore store,
        FlagState flags)
    {
        // --publisher picks the name and --key-id the signing key id; only null falls back, so an
        // inline empty --publisher= value is kept as an empty name.
        var publisher = flags.Publisher ?? DefaultPublisher;
        var keyId = flags.KeyId ?? "dramenex.test.local";
        // A failed signing create is passed on with its own code and pointer, so its exit code
        // comes from ExitCodeFor's fallback lookup; no publisher record has been written yet.
        var created = DramenexExtSigning.Run(
            store.Signing,
            new[] { "--json", "signing", "create", "--id", keyId, "--key-class", KeyClass });
        if (!created.Ok)
        {
            return Deny(store, created.Code ?? "invalid_usage", created.Pointer ?? "/signing/create", flags.Json, "register");
        }
        // If publishing fails, the signing create call has already run against store.Signing, and
        // no publisher record is written.
        var published = DramenexExtCatalogArtifact.Run(
            store.Catalog,
            new[] { "--json", "publish", "--publisher", publisher });
        if (!published.Ok)
        {
            return Deny(store, published.Code ?? "invalid_usage", published.Pointer ?? "/catalog/publish", flags.Json, "register");
        }
        // The three base CLI calls only record their outcomes for the compose.cli section; their
        // results never stop registration.
        var thinNew = DramenexExtCli.Run(store.Cli, new[] { "new" });
        var thinInspect = DramenexExtCli.Run(store.Cli, new[] { "inspect" });
        var thinProfile = DramenexExtCli.Run(store.Cli, new[] { "profile" });
        var record = new DramenexExtPublisherRecord
        {
            Account = DefaultAccount,
            KeyId = keyId,
            KeyStatus = "active",
            KeyVersion = 1,
            Org = DefaultOrg,
            Publisher = publisher,
            Role = DefaultRole,
        };
        // Registering an existing name replaces its record, resetting KeyVersion to 1 and
        // KeyStatus to active, and makes it the last publisher that RequireOwner falls back to.
        store.Publishers[publisher] = record;
        store.LastPublisher = publisher;
        Bump(store, "register", publisher);
        WritePublisherTree(store, record, published);
        var document = RegisterDocument(store, record, created, published, thinNew, thinInspect, thinProfile);
        return Succeed(
            store,
            flags,
            document,
            $"dramenex-ext publisher-auth: registered {publisher} keyClass=test liveHttp=false\n",
            "register");
    }

    /// <summary>
    /// Records a fixture session for the resolved publisher and replaces any earlier one; later
    /// commands then prefer the session publisher when choosing whom they act for.
    /// </summary>
    private static DramenexExtCliResult RunAuthorize(
        DramenexExtPublisherAuthStore store,
        FlagState flags)
    {
        var owner = RequireOwner(store, flags, "authorize");
        if (!owner.Ok)
        {
            return owner.Result!;
        }
        var record = owner.Record!;
        // Device and PKCE entries are fixed placeholders; scope defaults to publisher:write and
        // the token to DefaultToken unless --scope or --session is given.
        var session = new JsonObject
        {
            ["deviceAuthorization"] = "device_code_fixture",
            ["liveHttp"] = false,
            ["marketplaceIdentity"] = true,
            ["mfa"] = new JsonObject
            {
                ["method"] = "totp-policy",
                ["recovered"] = false,
                ["required"] = true,
            },
            ["pkce"] = "pkce_challenge_fixture",
            ["publisher"] = record.Publisher,
            ["runtimeGrant"] = false,
            ["scopes"] = ToArray(new[] { flags.Scope ?? "publisher:write" }),
            ["token"] = flags.Session ?? DefaultToken,
        };
        store.Session = session;
        Bump(store, "authorize", record.Publisher);
        // The session is also stored as canonical JSON in session.json under the prefix.
        store.Files[PublisherAuthRoot("session.json")] = DramenexExtCli.CanonicalJson(session) + "\n";
        var document = AuthorizeDocument(store, record, session);
        return Succeed(
            store,
            flags,
            document,
            $"dramenex-ext publisher-auth: authorized {record.Publisher} liveHttp=false runtimeGrant=false\n",
            "authorize");
    }

    /// <summary>
    /// Requires the acting publisher, refuses a mismatched --key-id or --version, asks the signing
    /// contract to rotate the recorded key, then increments the version.
    /// </summary>
    private static DramenexExtCliResult RunRotate(
        DramenexExtPublisherAuthStore store,
        FlagState flags)
    {
        var owner = RequireOwner(store, flags, "rotate");
        if (!owner.Ok)
        {
            return owner.Result!;
        }
        var record = owner.Record!;
        var theft = TheftCheck(record, flags);
        if (theft is not null)
        {
            return Deny(store, theft, "/identity", flags.Json, "rotate");
        }
        var rotated = DramenexExtSigning.Run(
            store.Signing,
            new[] { "--json", "signing", "rotate", "--key-id", record.KeyId });
        if (!rotated.Ok)
        {
            return Deny(store, rotated.Code ?? "invalid_usage", rotated.Pointer ?? "/signing/rotate", flags.Json, "rotate");
        }
        // The version moves only after the signing rotate succeeds; for example a record at
        // version 1 becomes 2, and a later --version 1 is refused as version_theft.
        record.KeyVersion += 1;
        record.KeyStatus = "active";
        Bump(store, "rotate", record.Publisher);
        var document = KeyLifecycleDocument(store, "rotate", record, rotated);
        return Succeed(
            store,
            flags,
            document,
            $"dramenex-ext publisher-auth: rotated {record.KeyId} version={record.KeyVersion}\n",
            "rotate");
    }

    /// <summary>
    /// Marks the record revoked only after the signing contract agrees; from then on RequireOwner
    /// refuses every command except revoke with key_revoked.
    /// </summary>
    private static DramenexExtCliResult RunRevoke(
        DramenexExtPublisherAuthStore store,
        FlagState flags)
    {
        var owner = RequireOwner(store, flags, "revoke");
        if (!owner.Ok)
        {
            return owner.Result!;
        }
        var record = owner.Record!;
        var theft = TheftCheck(record, flags);
        if (theft is not null)
        {
            return Deny(store, theft, "/identity", flags.Json, "revoke");
        }
        var revoked = DramenexExtSigning.Run(
            store.Signing,
            new[] { "--json", "signing", "revoke", "--key-id", record.KeyId });
        if (!revoked.Ok)
        {
            return Deny(store, revoked.Code ?? "invalid_usage", revoked.Pointer ?? "/signing/revoke", flags.Json, "revoke");
        }
        record.KeyStatus = "revoked";
        Bump(store, "revoke", record.Publisher);
        var document = KeyLifecycleDocument(store, "revoke", record, revoked);
        return Succeed(
            store,
            flags,
            document,
            $"dramenex-ext publisher-auth: revoked {record.KeyId}\n",
            "revoke");
    }

    /// <summary>
    /// Claims a namespace for the acting publisher; unlike rotate, revoke and transfer, no key or
    /// version check is applied.
    /// </summary>
    private static DramenexExtCliResult RunReserve(
        DramenexExtPublisherAuthStore store,
        FlagState flags)
    {
        var owner = RequireOwner(store, flags, "reserve");
        if (!owner.Ok)
        {
            return owner.Result!;
        }
        var record = owner.Record!;
        // When a session exists, RequireOwner picks its publisher, so a --publisher naming someone
        // else reaches this check and is refused as publisher_theft.
        var publisher = flags.Publisher ?? record.Publisher;
        if (publisher != record.Publisher)
        {
            return Deny(store, "publisher_theft", "/publisher", flags.Json, "reserve");
        }
        var name = flags.PackageId ?? DefaultNamespace;
        // Reserving a namespace the caller already owns overwrites it with an equal record; one
        // owned by anyone else is namespace_theft.
        if (store.Namespaces.TryGetValue(name, out var existing) &&
            existing.Owner != record.Publisher)
        {
            return Deny(store, "namespace_theft", "/package-id", flags.Json, "reserve");
        }
        var reservation = new DramenexExtPublisherNamespaceRecord
        {
            Name = name,
            Owner = record.Publisher,
            Reserved = true,
        };
        // The reservation is kept in store.Namespaces and as a canonical JSON file named after the
        // namespace.
        store.Namespaces[name] = reservation;
        Bump(store, "reserve", record.Publisher);
        store.Files[PublisherAuthRoot($"namespaces/{name}.json")] =
            DramenexExtCli.CanonicalJson(NamespaceNode(reservation)) + "\n";
        var document = NamespaceDocument(store, "reserve", record, reservation);
        return Succeed(
            store,
            flags,
            document,
            $"dramenex-ext publisher-auth: reserved {name} owner={reservation.Owner}\n",
            "reserve");
    }

    /// <summary>
    /// Hands an owned namespace to the --owner or --to value after key, version, publisher and
    /// ownership checks.
    /// </summary>
    private static DramenexExtCliResult RunTransfer(
        DramenexExtPublisherAuthStore store,
        FlagState flags)
    {
        var owner = RequireOwner(store, flags, "transfer");
        if (!owner.Ok)
        {
            return owner.Result!;
        }
        var record = owner.Record!;
        var theft = TheftCheck(record, flags);
        if (theft is not null)
        {
            return Deny(store, theft, "/identity", flags.Json, "transfer");
        }
        var publisher = flags.Publisher ?? record.Publisher;
        if (publisher != record.Publisher)
        {
            return Deny(store, "publisher_theft", "/publisher", flags.Json, "transfer");
        }
        var name = flags.PackageId ?? DefaultNamespace;
        // An unreserved namespace gives invalid_usage rather than namespace_theft.
        if (!store.Namespaces.TryGetValue(name, out var existing))
        {
            return Deny(store, "invalid_usage", "/package-id", flags.Json, "transfer");
        }
        if (existing.Owner != record.Publisher)
        {
            return Deny(store, "namespace_theft", "/package-id", flags.Json, "transfer");
        }
        // The target is taken as given; it is not checked against registered publishers.
        var target = flags.Owner;
        if (string.IsNullOrEmpty(target))
        {
            return Deny(store, "invalid_usage", "/owner", flags.Json, "transfer");
        }
        // The stored reservation changes in place, so afterwards the previous owner gets
        // namespace_theft on any further transfer or reserve of that name.
        existing.Owner = target!;
        Bump(store, "transfer", record.Publisher);
        store.Files[PublisherAuthRoot($"namespaces/{name}.json")] =
            DramenexExtCli.CanonicalJson(NamespaceNode(existing)) + "\n";
        var document = NamespaceDocument(store, "transfer", record, existing);
        return Succeed(
            store,
            flags,
            document,
            $"dramenex-ext publisher-auth: transferred {name} owner={target}\n",
            "transfer");
    }

    /// <summary>
    /// Resolves which registered publisher a command acts for, or returns a ready-made refusal when
    /// that fails.
    /// </summary>
    private static OwnerResult RequireOwner(
        DramenexExtPublisherAuthStore store,
        FlagState flags,
        string command)
    {
        var last = store.LastPublisher;
        var sessionPublisher = store.Session?["publisher"]?.GetValue<string>();
        // The or pattern applies to command only, so the conflict needs a non-empty --publisher,
        // an existing session, a mismatch and a command of rotate or revoke.
        var conflict = !string.IsNullOrEmpty(flags.Publisher) &&
                       sessionPublisher is not null &&
                       flags.Publisher != sessionPublisher &&
                       command is "rotate" or "revoke";
        if (conflict)
        {
            return new OwnerResult
            {
                Ok = false,
                Result = Deny(store, "publisher_theft", "/publisher", flags.Json, command),
            };
        }
        // authorize ignores any session and uses --publisher, then the last registered name, then
        // DefaultPublisher; other commands try the session publisher first. Example: after
        // registering dev.example and authorizing, reserve --publisher other resolves to
        // dev.example and then fails in RunReserve with publisher_theft.
        var publisher = command == "authorize"
            ? flags.Publisher ?? last ?? DefaultPublisher
            : sessionPublisher ?? flags.Publisher ?? last ?? DefaultPublisher;
        if (!store.Publishers.TryGetValue(publisher, out var record))
        {
            return new OwnerResult
            {
                Ok = false,
                Result = Deny(store, "not_registered", "/publisher", flags.Json, command),
            };
        }
        // A revoked key blocks every command except revoke, including authorize, reserve and
        // transfer.
        if (record.KeyStatus == "revoked" && command != "revoke")
        {
            return new OwnerResult
            {
                Ok = false,
                Result = Deny(store, "key_revoked", "/key", flags.Json, command),
            };
        }
        return new OwnerResult { Ok = true, Record = record };
    }

    /// <summary>
    /// Compares the optional --key-id and --version with the record and returns a diagnostic code,
    /// or null when each is absent or matches.
    /// </summary>
    private static string? TheftCheck(DramenexExtPublisherRecord record, FlagState flags)
    {
        if (!string.IsNullOrEmpty(flags.KeyId) && flags.KeyId != record.KeyId)
        {
            return "key_theft";
        }
        // A numeric version must equal KeyVersion; int.TryParse accepts surrounding whitespace, so
        // " 2" matches version 2.
        if (flags.Version is not null &&
            int.TryParse(flags.Version, out var version) &&
            version != record.KeyVersion)
        {
            return "version_theft";
        }
        // A value that does not parse as an int can never equal the text of an int, so any such
        // value is refused as version_theft.
        if (flags.Version is not null && !int.TryParse(flags.Version, out _) &&
            flags.Version != record.KeyVersion.ToString())
        {
            return "version_theft";
        }
        return null;
    }

    /// <summary>
    /// Counts one successful mutation toward store.RateLimit and appends an audit entry; the audit
    /// list keeps the newest 64 entries by dropping the oldest.
    /// </summary>
    private static void Bump(
        DramenexExtPublisherAuthStore store,
        string command,
        string publisher)
    {
        store.MutatingCount += 1;
        store.Audit.Add(new JsonObject
        {
            ["command"] = command,
            ["liveHttp"] = false,
            ["publisher"] = publisher,
        });
        if (store.Audit.Count > 64)
        {
            store.Audit.RemoveAt(0);
        }
    }

    /// <summary>
    /// Writes the account, publisher and ownership files under the prefix at registration, each as
    /// canonical JSON followed by a newline.
    /// </summary>
    private static void WritePublisherTree(
        DramenexExtPublisherAuthStore store,
        DramenexExtPublisherRecord record,
        DramenexExtCliResult published)
    {
        store.Files[PublisherAuthRoot("account.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["account"] = record.Account,
            ["org"] = record.Org,
            ["publisher"] = record.Publisher,
            ["role"] = record.Role,
        }) + "\n";
        store.Files[PublisherAuthRoot("publisher.json")] = DramenexExtCli.CanonicalJson(RecordNode(record)) + "\n";
        // The ownership digest comes from the digest property of the catalog publish result and
        // becomes JSON null when that property is missing.
        store.Files[PublisherAuthRoot("ownership.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = JsonString(published.Json.TryGetProperty("digest", out var digest) ? digest.GetString() : null),
            ["owner"] = record.Publisher,
            ["runtimeGrant"] = false,
        }) + "\n";
    }

    /// <summary>
    /// Snapshot of a publisher record as JSON, marked ephemeral and carrying the fixed key class.
    /// </summary>
    private static JsonObject RecordNode(DramenexExtPublisherRecord record) => new()
    {
        ["account"] = record.Account,
        ["ephemeral"] = true,
        ["keyClass"] = KeyClass,
        ["keyId"] = record.KeyId,
        ["keyStatus"] = record.KeyStatus,
        ["keyVersion"] = record.KeyVersion,
        ["org"] = record.Org,
        ["publisher"] = record.Publisher,
        ["role"] = record.Role,
    };

    /// <summary>
    /// JSON form of a namespace reservation, used for its file and after a transfer.
    /// </summary>
    private static JsonObject NamespaceNode(DramenexExtPublisherNamespaceRecord reservation) => new()
    {
        ["name"] = reservation.Name,
        ["owner"] = reservation.Owner,
        ["reserved"] = reservation.Reserved,
    };

    /// <summary>
    /// Builds the register success document; compose holds the ok, code and exit code of the
    /// signing create, catalog publish and three base CLI calls, and telemetry reflects the store
    /// when the document is built.
    /// </summary>
    private static JsonObject RegisterDocument(
        DramenexExtPublisherAuthStore store,
        DramenexExtPublisherRecord record,
        DramenexExtCliResult created,
        DramenexExtCliResult published,
        DramenexExtCliResult thinNew,
        DramenexExtCliResult thinInspect,
        DramenexExtCliResult thinProfile) => new()
    {
                ["command"] = "register",
                ["compose"] = new JsonObject
                {
                    ["catalog"] = Probe(published),
                    ["cli"] = new JsonObject
                    {
                        ["inspect"] = Probe(thinInspect),
                        ["new"] = Probe(thinNew),
                        ["profile"] = Probe(thinProfile),
                    },
                    ["signing"] = Probe(created),
                },
                ["contract"] = Contract,
                ["contractVersion"] = 1,
                ["deployment"] = false,
                ["documentKind"] = Kind,
                ["ephemeral"] = true,
                ["executedGuest"] = false,
                ["exitCode"] = 0,
                ["keyClass"] = KeyClass,
                ["marketplaceIdentity"] = true,
                ["identity"] = new JsonObject
                {
                    ["account"] = record.Account,
                    ["marketplaceIdentity"] = true,
                    ["org"] = record.Org,
                    ["publisher"] = record.Publisher,
                    ["role"] = record.Role,
                    ["runtimeGrant"] = false,
                },
                ["key"] = KeyView(record),
                ["kind"] = Kind,
                ["liveHttp"] = false,
                ["ok"] = true,
                ["privateKeysPrinted"] = false,
                ["runtimeGrant"] = false,
                ["paths"] = new JsonObject
                {
                    ["publisher"] = PublisherAuthRoot("publisher.json"),
                    ["root"] = Prefix,
                },
                ["portal"] = Portal,
                ["portalMatrix"] = PortalMatrix,
                ["spawn"] = false,
                ["status"] = "ok",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
                ["tree"] = Prefix,
            };

    /// <summary>
    /// Session values are deep-cloned because they already belong to the stored session object, and
    /// a System.Text.Json node can have only one parent.
    /// </summary>
    private static JsonObject AuthorizeDocument(
        DramenexExtPublisherAuthStore store,
        DramenexExtPublisherRecord record,
        JsonObject session) => new()
    {
                ["command"] = "authorize",
                ["contract"] = Contract,
                ["contractVersion"] = 1,
                ["deployment"] = false,
                ["documentKind"] = DocumentKind,
                ["executedGuest"] = false,
                ["exitCode"] = 0,
                ["kind"] = Kind,
                ["liveHttp"] = false,
                ["marketplaceIdentity"] = true,
                ["mfa"] = session["mfa"]!.DeepClone(),
                ["ok"] = true,
                ["publisher"] = record.Publisher,
                ["portal"] = Portal,
                ["runtimeGrant"] = false,
                ["scopes"] = session["scopes"]!.DeepClone(),
                ["session"] = new JsonObject
                {
                    ["deviceAuthorization"] = session["deviceAuthorization"]!.DeepClone(),
                    ["pkce"] = session["pkce"]!.DeepClone(),
                    ["token"] = session["token"]!.DeepClone(),
                },
                ["spawn"] = false,
                ["status"] = "ok",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
                ["tree"] = Prefix,
            };

    /// <summary>
    /// Shared by rotate and revoke; exactly one of rotated and revoked is true, chosen by the
    /// command name.
    /// </summary>
    private static JsonObject KeyLifecycleDocument(
        DramenexExtPublisherAuthStore store,
        string command,
        DramenexExtPublisherRecord record,
        DramenexExtCliResult composed) => new()
    {
                ["command"] = command,
                ["compose"] = new JsonObject { ["signing"] = Probe(composed) },
                ["contract"] = Contract,
                ["contractVersion"] = 1,
                ["deployment"] = false,
                ["documentKind"] = DocumentKind,
                ["executedGuest"] = false,
                ["exitCode"] = 0,
                ["key"] = KeyView(record),
                ["kind"] = Kind,
                ["liveHttp"] = false,
                ["ok"] = true,
                ["publisher"] = record.Publisher,
                ["rotated"] = command == "rotate",
                ["revoked"] = command == "revoke",
                ["spawn"] = false,
                ["status"] = "ok",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
                ["tree"] = Prefix,
            };

    /// <summary>
    /// Shared by reserve and transfer; owner shows the namespace owner after the command, which
    /// after a transfer differs from publisher.
    /// </summary>
    private static JsonObject NamespaceDocument(
        DramenexExtPublisherAuthStore store,
        string command,
        DramenexExtPublisherRecord record,
        DramenexExtPublisherNamespaceRecord reservation) => new()
    {
                ["command"] = command,
                ["contract"] = Contract,
                ["contractVersion"] = 1,
                ["deployment"] = false,
                ["documentKind"] = DocumentKind,
                ["executedGuest"] = false,
                ["exitCode"] = 0,
                ["kind"] = Kind,
                ["liveHttp"] = false,
                ["namespace"] = reservation.Name,
                ["ok"] = true,
                ["owner"] = reservation.Owner,
                ["publisher"] = record.Publisher,
                ["reserved"] = reservation.Reserved,
                ["spawn"] = false,
                ["status"] = "ok",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
                ["tree"] = Prefix,
            };

    /// <summary>
    /// Help document listing Commands and AllowedFlags with the current telemetry state.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtPublisherAuthStore store) => new()
    {
        ["command"] = "help",
        ["commands"] = ToArray(Commands),
        ["contract"] = Contract,
        ["contractVersion"] = ContractVersion,
        ["deployment"] = false,
        ["documentKind"] = HelpKind,
        ["exitCode"] = 0,
        ["flags"] = ToArray(AllowedFlags),
        ["kind"] = Kind,
        ["liveHttp"] = false,
        ["ok"] = true,
        ["paths"] = new JsonObject { ["root"] = Prefix },
        ["portal"] = Portal,
        ["portalMatrix"] = PortalMatrix,
        ["runtimeGrant"] = false,
        ["spawn"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store),
    };

    /// <summary>
    /// Public view of the key; privateKeyPresent is always false.
    /// </summary>
    private static JsonObject KeyView(DramenexExtPublisherRecord record) => new()
    {
        ["keyClass"] = KeyClass,
        ["keyId"] = record.KeyId,
        ["privateKeyPresent"] = false,
        ["status"] = record.KeyStatus,
        ["version"] = record.KeyVersion,
    };

    /// <summary>
    /// Summary of a composed contract call: its ok flag, exit code and code, null when it has none.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult result) => new()
    {
        ["code"] = JsonString(result.Code),
        ["exitCode"] = result.ExitCode,
        ["ok"] = result.Ok,
    };

    /// <summary>
    /// Outcome of ParseArgv: on failure Code and Pointer say why and Flag holds a flag name fit to
    /// echo; FlagState holds whatever was parsed before the stop.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        DramenexExtPublisherAuth.FlagState FlagState,
        string? Command,
        string? Flag);

    /// <summary>
    /// Walks argv once, collecting switches and values into a FlagState and everything else as
    /// positionals, then resolves the command from the positionals.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        for (var index = 0; index < argv.Length; index += 1)
        {
            var arg = argv[index];
            // A bare -- ends option parsing, and every later argument becomes positional without
            // flag checks.
            if (arg == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                // The split is at the first =, so --scope=a=b gives the value a=b.
                var split = arg.IndexOf('=');
                var key = split == -1 ? arg : arg[..split];
                var inline = split == -1 ? null : arg[(split + 1)..];
                if (!LongFlags.TryGetValue(key, out var meta))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(key) ? key : null);
                }
                if (meta.Boolean)
                {
                    // A switch given an inline value, such as --json=true, is refused as
                    // unknown_flag.
                    if (inline is not null)
                    {
                        return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(key) ? key : null);
                    }
                    AssignFlag(ref flags, meta.Key, true);
                }
                else
                {
                    // Without =, the next argument is consumed as the value; a missing value or
                    // one starting with - is invalid_usage, so --publisher --json fails instead of
                    // naming the publisher --json.
                    var value = inline ?? (index + 1 < argv.Length ? argv[++index] : null);
                    if (value is null || value.StartsWith('-'))
                    {
                        return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals));
                    }
                    // Values are scanned alone because the whole-argument scan in Execute sees
                    // --publisher=/home/a starting with dashes, which the anchored host path
                    // patterns skip; here /home/a is refused as host_path_forbidden.
                    var hostToken = ScanText(value);
                    if (hostToken is not null)
                    {
                        return Fail(hostToken, "/flags", flags, CommandFrom(positionals));
                    }
                    AssignFlag(ref flags, meta.Key, false, value);
                }
                continue;
            }
            // Two-character arguments starting with - are short switches and never take values.
            if (arg.StartsWith('-') && arg.Length == 2)
            {
                if (!ShortFlags.TryGetValue(arg, out var key))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(arg) ? arg : null);
                }
                AssignFlag(ref flags, key, true);
                continue;
            }
            // Any other dash argument, such as -hj or a lone -, is refused without echoing a flag
            // name.
            if (arg.StartsWith('-'))
            {
                return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals));
            }
            var hostPath = ScanText(arg);
            if (hostPath is not null)
            {
                return Fail(hostPath, "/argv", flags, CommandFrom(positionals));
            }
            positionals.Add(arg);
        }
        // A leading publisher-auth positional is a group name: alone it means help and allows one
        // command after it, while without it only one positional is allowed. Example:
        // publisher-auth rotate extra is invalid_usage, and so is rotate extra.
        var command = positionals.Count > 0 ? positionals[0] : null;
        if (command == "publisher-auth")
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
        // Names outside Commands, such as new, inspect or profile, become unknown_command; a null
        // command passes and Execute turns it into help.
        if (command is not null && !KnownCommands.Contains(command))
        {
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);
        }
        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Command name for diagnostics raised mid-parse, applying the same publisher-auth group rule
    /// as the final resolution.
    /// </summary>
    private static string? CommandFrom(List<string> positionals)
    {
        if (positionals.Count > 0 && positionals[0] == "publisher-auth")
        {
            return positionals.Count > 1 ? positionals[1] : null;
        }
        return positionals.FirstOrDefault();
    }

    /// <summary>
    /// Sets the FlagState field named by key; flags is passed by ref because FlagState is a struct,
    /// and a repeated valued flag keeps its last value.
    /// </summary>
    private static void AssignFlag(ref FlagState flags, string key, bool boolean, string? value = null)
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
            case "keyId": flags.KeyId = value; break;
            case "version": flags.Version = value; break;
            case "session": flags.Session = value; break;
            case "scope": flags.Scope = value; break;
        }
    }

    /// <summary>
    /// Builds a failed Parsed that keeps the flags read so far, so callers can still honour --json.
    /// </summary>
    private static Parsed Fail(
        string code,
        string pointer,
        FlagState flags,
        string? command,
        string? flag = null) => new(false, code, pointer, flags, command, flag);

    /// <summary>
    /// Parsed options; switches default to false and valued options to null, which callers treat as
    /// not given.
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
        public string? KeyId;
        public string? Version;
        public string? Session;
        public string? Scope;
    }

    /// <summary>
    /// Either Ok with the Record, or not Ok with the refusal already built in Result.
    /// </summary>
    private sealed class OwnerResult
    {
        public bool Ok { get; set; }
        public DramenexExtCliResult? Result { get; set; }
        public DramenexExtPublisherRecord? Record { get; set; }
    }

    /// <summary>
    /// Renders a success result from the document and the human line and passes it through Seal.
    /// </summary>
    private static DramenexExtCliResult Succeed(
        DramenexExtPublisherAuthStore store,
        FlagState flags,
        JsonObject document,
        string humanStdout,
        string? command)
    {
        // The canonical text is parsed back and its root cloned so the element stays valid after
        // the JsonDocument is disposed.
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var doc = JsonDocument.Parse(canonical);
        var clone = doc.RootElement.Clone();
        var isJson = flags.Json;
        // JSON mode prints the canonical document and ignores --quiet; otherwise --quiet empties
        // stdout and the human line is used.
        var stdout = isJson
            ? canonical + "\n"
            : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }
        // The verbose note goes to stderr only in human mode with --verbose and without --quiet.
        var stderr = isJson || flags.Quiet || !flags.Verbose
            ? ""
            : $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n";
        var result = new DramenexExtCliResult(
            true, "ok", null, 0, command, stdout, stderr, clone, isJson, null,
            store.Storage, clone);
        return Seal(result, store);
    }

    /// <summary>
    /// Builds a failure diagnostic for code, with an exit code from ExitCodeFor, and returns it
    /// through Seal.
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtPublisherAuthStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null)
    {
        var exit = ExitCodeFor(code);
        // Only cancellation gets status cancelled; every other code is failed. Example: cancelled
        // exits 130, unknown_flag 2, host_path_forbidden 4.
        var status = code == "cancelled" ? "cancelled" : "failed";
        var diagnostic = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = exit,
            ["flag"] = JsonString(flag),
            ["liveHttp"] = false,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["portalMatrix"] = PortalMatrix,
            ["spawn"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        });
        using var doc = JsonDocument.Parse(diagnostic);
        var clone = doc.RootElement.Clone();
        // In JSON mode the diagnostic goes to stdout and stderr stays empty; otherwise stdout is
        // empty and stderr gets a single dramenex-ext: code line.
        var result = new DramenexExtCliResult(
            false, status, code, exit, command,
            jsonMode ? diagnostic + "\n" : "",
            jsonMode ? "" : "dramenex-ext: " + code + "\n",
            clone, jsonMode, pointer, store.Storage, clone);
        return Seal(result, store);
    }

    /// <summary>
    /// Last check for every result: stdout, stderr and the canonical JSON are joined and tested by
    /// DramenexExtCli and by ScanText.
    /// </summary>
    private static DramenexExtCliResult Seal(
        DramenexExtCliResult result,
        DramenexExtPublisherAuthStore store)
    {
        // The combined view begins with stdout, so host path patterns anchored to the start only
        // see its first characters, while canaries, secret and token patterns and the Users and
        // .dramenex segments are found anywhere.
        var view = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(view) ||
            DramenexExtCli.GuestViewExposesSensitiveMaterial(result))
        {
            // The replacement diagnostic drops command and flag, so none of the refused output is
            // repeated, and keeps the original JSON mode.
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        }
        if (ScanText(view) is not null)
        {
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        }
        return result;
    }

    /// <summary>
    /// enabled and optIn both report the store's opt-in, which only the telemetry flags change.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtPublisherAuthStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn,
    };

    /// <summary>
    /// Literal match only, so a --json after -- still counts while --json=1 does not; used before
    /// parsing has decided JSON mode.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) =>
        argv.Any(item => item == "--json" || item == "-j");

    /// <summary>
    /// Returns the code for the first value ScanText flags, or null when none is flagged.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var token = ScanText(value);
            if (token is not null)
            {
                return token;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first matching diagnostic code in a fixed order: secret, private token, host
    /// path, then private key markers; null or empty input gives null.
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
        if (ContainsPrivateKeyMaterial(value))
        {
            return "secret_in_cli";
        }
        return null;
    }

    private static bool ContainsPrivateKeyMaterial(string value) =>
        PrivateMarkers.Any(marker => value.Contains(marker, StringComparison.Ordinal));

    /// <summary>
    /// Values with the dramenex-ext scheme or an http or https scheme are never host paths, even
    /// when they contain a Users segment.
    /// </summary>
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
        // Example: C:\x matches the HostPath pattern and the extra drive-letter check alike, and
        // \\share matches the double-backslash alternative.
        return HostPath.IsMatch(value) || Regex.IsMatch(value, "^[A-Za-z]:\\\\");
    }

    /// <summary>
    /// Codes missing from this table, such as those passed on from the signing or catalog
    /// contracts, are looked up in DramenexExtCli.ExitCodes and fall back to 1.
    /// </summary>
    private static int ExitCodeFor(string code) =>
        ExitCodes.TryGetValue(code, out var value)
            ? value
            : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);

    /// <summary>
    /// Copies strings into a new JsonArray in their given order, used for command, flag and scope
    /// lists.
    /// </summary>
    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values)
        {
            array.Add(value);
        }
        return array;
    }

    /// <summary>
    /// Null becomes a JSON null node rather than a string, as for the command and flag fields of a
    /// diagnostic.
    /// </summary>
    private static JsonNode? JsonString(string? value) =>
        value is null ? null : JsonValue.Create(value);
}
