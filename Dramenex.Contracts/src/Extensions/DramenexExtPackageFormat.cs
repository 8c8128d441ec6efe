/*
 * Runs the package-format subcommand of a command-line contract entirely against an in-memory
 * store. Raw argv is scanned for canary strings, parsed into a FlagState and dispatched to
 * describe, help, write or read; any other first positional goes to DramenexExtCli.Run with the
 * store's Cli state. Write composes a file map from a chosen source, buckets and validates it,
 * then derives manifest, lock, SBOM, provenance, checksums and an unsigned signature record whose
 * digest names the package root where files are committed. Read expands a seeded archive
 * description, validates its entries and commits them under a digest-derived root. Every outcome
 * is built by Succeed or Deny and re-scanned by Seal, and ApplyDocument and EvaluateFixture drive
 * the whole flow from JSON fixture documents.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Static entry point whose mutable state, as used here, lives in the DramenexExtPackageFormatStore
/// passed in: files, inputs, seeded entries and archive, telemetry choice, lazily created
/// sub-stores and the invocation log.
/// </summary>
public static class DramenexExtPackageFormat
{
    /// <summary>
    /// Stamped into every success and diagnostic document; ContractVersion is also the only value a
    /// --contract-version flag or contractVersion argument may request without being denied.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-package-format";
    public const string HelpKind = "dramenex-ext-package-format-help";
    /// <summary>
    /// Execute denies with unsupported_storage whenever the store's Storage differs from this
    /// value, before argv is even parsed.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Canary values searched for by ScanPackageText; any argv item, flag value, entry path,
    /// content, link or rendered output containing one of them is denied with its matching code.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4012canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4012private";
    public const string Prefix = "dramenex-ext://package/";
    public const string MediaType = "application/vnd.dramenex.ext.package+json";
    public const string Extension = ".glxext";
    public const string Layout = "dramenex.ext.package.v1";
    public const string ArchiveKind = "canonical-json";
    public const string Compression = "identity";
    public const string Proof = "in-memory-canonical-json";
    /// <summary>
    /// Fixed mtime and provenance timestamp, so equal inputs produce equal documents and equal
    /// digests.
    /// </summary>
    public const string Epoch = "1970-01-01T00:00:00Z";
    /// <summary>
    /// Mode stamped on every generated and validated entry, whatever mode the input declared.
    /// </summary>
    public const string ModeFile = "0644";
    public const string Canonicalization = "dramenex.package.canonicalization.v2";
    public const string SignAlgorithm = "ed25519";
    public const string DefaultTemplate = "dramenex.templates.skill";
    public const string DefaultRust = "dev.example.notes-rust";
    public const string DefaultVersion = "1.0.0";
    /// <summary>
    /// Limits enforced by ValidateEntries: MaxEntries counts entries, MaxEntryBytes and
    /// MaxTotalBytes count UTF-8 bytes of content, MaxPath counts path characters, and MaxRatio
    /// bounds declared uncompressed size over actual size.
    /// </summary>
    public const int MaxEntries = 256;
    public const int MaxEntryBytes = 262144;
    public const int MaxPath = 180;
    public const int MaxRatio = 20;
    public const int MaxTotalBytes = 1048576;
    /// <summary>
    /// WebAssembly module prefix; HasWasm and ValidateEntries reject content starting with it as
    /// well as any path ending in .wasm.
    /// </summary>
    private const string WasmMagic = "\0asm";

    public static readonly IReadOnlyList<string> Commands = new[]
    {
        "describe", "help", "read", "write",
    };

    public static readonly IReadOnlyList<string> Sources = new[]
    {
        "declarative", "files", "go", "python", "python-preview", "rust",
    };

    /// <summary>
    /// Advertised in describe and help documents only; the parser's real vocabulary is LongFlags
    /// and ShortFlags.
    /// </summary>
    public static readonly IReadOnlyList<string> Flags = new[]
    {
        "--contract-version", "--help", "--id", "--json", "--language", "--no-telemetry",
        "--opt-in", "--package-id", "--profile", "--publisher", "--quiet", "--source",
        "--telemetry", "--verbose",
    };

    /// <summary>
    /// Listed as the fields of the signature record that BuildPackage writes.
    /// </summary>
    public static readonly IReadOnlyList<string> SignedFields = new[]
    {
        "contracts", "digests", "identity", "permissions", "provenance", "sbom", "version",
    };

    /// <summary>
    /// Deny maps any code not listed here to exit code 1. Usage and archive checks share 2,
    /// contract and storage mismatches 3, canary hits 4, and cancellation 130.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["unknown_source"] = 2,
        ["go_component_blocked"] = 2,
        ["preview_opt_in_required"] = 2,
        ["wasm_forbidden"] = 2,
        ["symlink_forbidden"] = 2,
        ["hardlink_forbidden"] = 2,
        ["duplicate_entry"] = 2,
        ["path_traversal"] = 2,
        ["entry_oversize"] = 2,
        ["entry_count_exceeded"] = 2,
        ["compression_ratio_exceeded"] = 2,
        ["unicode_collision"] = 2,
        ["case_collision"] = 2,
        ["undeclared_executable"] = 2,
        ["unsafe_archive"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
    };

    /// <summary>
    /// Ordinal sets for constant-time membership tests on verbs and source names.
    /// </summary>
    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownSources = new(Sources, StringComparer.Ordinal);
    /// <summary>
    /// Shape checks used only to decide whether an offending flag or command name is echoed in a
    /// diagnostic; a name failing them is reported as null.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Two to 128 characters: a lowercase letter or digit, then lowercase letters, digits, dots or
    /// hyphens; e.g. dev.example.canonical matches, a single character does not.
    /// </summary>
    private static readonly Regex PackageIdPattern = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly IReadOnlyDictionary<string, string> CommandHelp = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["describe"] = "Record media type, layout, limits, and the in-memory canonical-JSON proof",
        ["help"] = "Show this help",
        ["read"] = "Validate a virtual archive before extraction",
        ["write"] = "Write a deterministic canonical package document",
    };

    private static readonly (string Flag, string Help)[] FlagHelp =
    {
        ("--id <id>", "Declarative template id"),
        ("--language <lang>", "Language label recorded in the lock"),
        ("--opt-in", "Required when composing the Python preview source"),
        ("--package-id <id>", "Package id"),
        ("--profile <profile>", "Rust SDK profile"),
        ("--publisher <id>", "Publisher namespace"),
        ("--source <name>", "declarative | rust | python-preview | go | files"),
    };

    private static readonly (string Flag, string Help)[] GlobalHelp =
    {
        ("--contract-version <n>", "Require CLI contract version"),
        ("--help, -h", "Show help"),
        ("--json, -j", "Write canonical JSON to stdout"),
        ("--no-telemetry", "Leave telemetry off"),
        ("--quiet, -q", "Suppress non-error human output"),
        ("--telemetry", "Opt in to telemetry (default: off)"),
        ("--verbose, -v", "Write extra diagnostics to stderr"),
    };

    /// <summary>
    /// Maps each accepted long flag to its FlagState key and whether it is a switch (true) or takes
    /// a value (false); switches reject an inline =value as unknown_flag.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Bool)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--id"] = ("id", false),
        ["--package-id"] = ("packageId", false),
        ["--publisher"] = ("publisher", false),
        ["--source"] = ("source", false),
        ["--profile"] = ("profile", false),
        ["--language"] = ("language", false),
        ["--opt-in"] = ("optIn", true),
    };

    /// <summary>
    /// Only these four short switches exist; any other two-character dash item is unknown_flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };

    /// <summary>
    /// Filled by SetFlag during parsing; a repeated value flag keeps its last value, and switches
    /// can only be turned on.
    /// </summary>
    private sealed class FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public bool OptIn;
        public string ContractVersion;
        public string Id;
        public string PackageId;
        public string Publisher;
        public string Source;
        public string Profile;
        public string Language;
    }

    /// <summary>
    /// Command is the first positional and Verb the second; on failure they hold whatever
    /// positionals were collected before the failing item, so the diagnostic can still name them.
    /// </summary>
    private readonly record struct ParseResult(
        bool Ok,
        string Code,
        string Pointer,
        FlagState Flags,
        string Command,
        string Verb,
        string Flag);

    /// <summary>
    /// Output of a source composer: Files maps relative paths to content, RawEntries holds the same
    /// entries for BuildPackage to classify, and Source and Compose are echoed into the write
    /// document and provenance.
    /// </summary>
    private sealed class ComposeResult
    {
        public bool Ok;
        public string Code;
        public string Pointer;
        public Dictionary<string, string> Files;
        public List<DramenexExtPackageArchiveEntry> RawEntries;
        public string PackageId;
        public string Publisher;
        public string Name;
        public string Version = DefaultVersion;
        public string Language;
        public bool RequiresRuntime;
        public JsonObject Source;
        public JsonObject Compose;
    }

    /// <summary>
    /// Output of BuildPackage; Package is the parsed canonical archive and Files the generated
    /// path-to-content map before the root prefix is added.
    /// </summary>
    private sealed class BuildResult
    {
        public bool Ok;
        public string Code;
        public string Pointer;
        public string Digest;
        public string PackageId;
        public JsonObject Package;
        public Dictionary<string, string> Files;
    }

    /// <summary>
    /// Entries holds validated copies sorted by path; it is only set when Ok is true.
    /// </summary>
    private sealed class ValidateResult
    {
        public bool Ok;
        public string Code;
        public string Pointer;
        public List<DramenexExtPackageArchiveEntry> Entries;
    }

    /// <summary>
    /// The storage argument is passed through as given; a store whose Storage does not equal the
    /// Storage constant fails every Execute.
    /// </summary>
    public static DramenexExtPackageFormatStore CreateStore(string storage = null)
    {
        return new DramenexExtPackageFormatStore(storage);
    }

    public static string PackageRoot(string packageId, string digest)
    {
        return $"{Prefix}{packageId}/{digest}/";
    }

    /// <summary>
    /// Convenience overload that builds a fresh store, so nothing persists between calls.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object contractVersion = null,
        string storage = null)
    {
        return Run(CreateStore(storage), argv, cancelled, contractVersion);
    }

    /// <summary>
    /// Null argv items become empty strings before Execute. Each result is appended to
    /// store.Invocations and the oldest is dropped once the count passes 32, so the log holds at
    /// most the 32 most recent invocations.
    /// </summary>
    public static DramenexExtCliResult Run(
        DramenexExtPackageFormatStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object contractVersion = null)
    {
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > 32)
        {
            store.Invocations.RemoveAt(0);
        }

        return result;
    }

    /// <summary>
    /// Commands are padded to 12 columns and flags to 26 before their help text; the trailing empty
    /// element in the joined array gives the text a final newline.
    /// </summary>
    public static string RenderHelp()
    {
        var lines = Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]);
        var flags = FlagHelp.Select(item => "  " + item.Flag.PadRight(26) + item.Help);
        var global = GlobalHelp.Select(item => "  " + item.Flag.PadRight(26) + item.Help);
        return string.Join('\n', new[]
        {
            "dramenex-ext package-format - deterministic package, SBOM and provenance (canonical JSON)",
            "",
            "Usage:",
            "  dramenex-ext package-format <command> [options]",
            "  dramenex-ext package-format describe",
            "  dramenex-ext package-format write --source declarative --id dramenex.templates.skill",
            "",
            "Commands:",
            string.Join('\n', lines),
            "",
            "Package options:",
            string.Join('\n', flags),
            "",
            "Global options:",
            string.Join('\n', global),
            "",
            "Media type: application/vnd.dramenex.ext.package+json",
            "Extension: .glxext",
            "Layout: dramenex.ext.package.v1",
            "Proof: in-memory-canonical-json (not a Windows/WSL zip-byte identity)",
            "40-01 pack/publish stay unknown_command. This verb is package-format.",
            "",
        });
    }

    /// <summary>
    /// Returns the first canary code in a fixed priority order, secret, then private token, then
    /// host path, and otherwise defers to DramenexExtNew.ScanNewText; null or empty text returns
    /// null.
    /// </summary>
    public static string ScanPackageText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Each canary check also matches a second literal besides the constant.
        if (text.Contains(SecretCanary, StringComparison.Ordinal)
            || text.Contains("sk_live_dramenex4001canaryNEVER", StringComparison.Ordinal))
        {
            return "secret_in_cli";
        }

        if (text.Contains(PrivateTokenCanary, StringComparison.Ordinal)
            || text.Contains("ntcmd_dramenex4001private", StringComparison.Ordinal))
        {
            return "private_token_forbidden";
        }

        if (text.Contains(HostPathCanary, StringComparison.Ordinal)
            || text.Contains("D:\\Projects\\dramenex-host-path-canary", StringComparison.Ordinal))
        {
            return "host_path_forbidden";
        }

        return DramenexExtNew.ScanNewText(text);
    }

    /// <summary>
    /// Runs the fixture through ApplyDocument on the given or a fresh store, then compares only the
    /// fields present under expected; a fixture with no expected object always passes.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Passed) EvaluateFixture(
        JsonElement document,
        DramenexExtPackageFormatStore store = null)
    {
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var ok) && result.Ok != ok.GetBoolean())
            {
                mismatches.Add("ok");
            }

            if (expected.TryGetProperty("code", out var code))
            {
                // An expected code of JSON null requires the result to have no code, which is how
                // success results look.
                string wantCode = code.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : code.GetString();
                if (result.Code != wantCode)
                {
                    mismatches.Add("code");
                }
            }

            if (expected.TryGetProperty("exitCode", out var exitCode) && result.ExitCode != exitCode.GetInt32())
            {
                mismatches.Add("exitCode");
            }

            if (expected.TryGetProperty("command", out var command) && result.Command != command.GetString())
            {
                mismatches.Add("command");
            }

            if (expected.TryGetProperty("status", out var status) && result.Status != status.GetString())
            {
                mismatches.Add("status");
            }

            // Both sides are canonicalized before comparison, so key order and whitespace do not
            // matter.
            bool jsonMatches = expected.TryGetProperty("json", out var expectedJson)
                && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()))
                    == DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText()));
            if (expected.TryGetProperty("json", out _) && !jsonMatches)
            {
                mismatches.Add("json");
            }

            // A stdout difference is not reported when the JSON already matched.
            if (expected.TryGetProperty("stdout", out var stdout) && result.Stdout != stdout.GetString() && !jsonMatches)
            {
                mismatches.Add("stdout");
            }
        }

        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// A document with a commands array runs each item recursively against the same store and
    /// returns the last result, an empty array giving invalid_usage; its own seed and argv are then
    /// ignored. Otherwise the seed is applied first and persists on the store for later commands.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtPackageFormatStore store)
    {
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("commands", out var commands)
            && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult last = null;
            foreach (var item in commands.EnumerateArray())
            {
                last = ApplyDocument(item, store);
            }

            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("seed", out var seed)
            && seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
            {
                foreach (var pair in files.EnumerateObject())
                {
                    // Non-string seed values are stored as their raw JSON text, so an object
                    // becomes its serialized form.
                    store.Inputs[pair.Name] = pair.Value.ValueKind == JsonValueKind.String
                        ? pair.Value.GetString() ?? ""
                        : pair.Value.GetRawText();
                }
            }

            if (seed.TryGetProperty("entries", out var entries) && entries.ValueKind == JsonValueKind.Array)
            {
                // Seeded entries replace all earlier entries, while seeded files merge into Inputs
                // by name.
                store.Entries.Clear();
                foreach (var item in entries.EnumerateArray())
                {
                    store.Entries.Add(ParseEntry(item));
                }
            }

            if (seed.TryGetProperty("archive", out var archive) && archive.ValueKind == JsonValueKind.Object)
            {
                store.Archive = ExpandArchive(JsonNode.Parse(archive.GetRawText()).AsObject());
            }

            // These seed fields must be JSON strings or null; a null version falls back to
            // DefaultVersion.
            if (seed.TryGetProperty("packageId", out var pkgId)) store.PackageId = pkgId.GetString();
            if (seed.TryGetProperty("version", out var version)) store.Version = version.GetString() ?? DefaultVersion;
            if (seed.TryGetProperty("publisher", out var pub)) store.Publisher = pub.GetString();
            if (seed.TryGetProperty("name", out var nm)) store.Name = nm.GetString();
        }

        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("argv", out var argvElement)
            && argvElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argvElement.EnumerateArray())
            {
                argv.Add(item.GetString() ?? "");
            }
        }

        bool cancelled = document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("cancelled", out var cancelledElement)
            && cancelledElement.ValueKind == JsonValueKind.True;
        object contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var cv))
        {
            // A numeric contractVersion is read as Int32 and any other kind as a string; Execute
            // compares either through its string form.
            contractVersion = cv.ValueKind == JsonValueKind.Number ? cv.GetInt32() : cv.GetString();
        }

        return Run(store, argv, cancelled, contractVersion);
    }

    /// <summary>
    /// Expands a compact bomb descriptor into full entries; e.g. bomb count with no count yields
    /// 257 one-character files bomb/0000.txt to bomb/0256.txt, one over MaxEntries. An archive
    /// without a recognized bomb, including one already expanded, is returned unchanged, so
    /// RunRead's second expansion does nothing.
    /// </summary>
    private static JsonObject ExpandArchive(JsonObject archive)
    {
        string bomb = archive["bomb"] is JsonValue bv && bv.TryGetValue<string>(out var s) ? s : null;
        if (bomb == "count")
        {
            int count = 257;
            if (archive["count"] is JsonValue cv && cv.TryGetValue<int>(out var c))
            {
                count = c;
            }

            var entries = new JsonArray();
            for (int i = 0; i < count; i++)
            {
                entries.Add(new JsonObject
                {
                    ["content"] = "x",
                    ["kind"] = "file",
                    ["path"] = $"bomb/{i:0000}.txt",
                });
            }

            return new JsonObject { ["entries"] = entries };
        }

        if (bomb == "oversize")
        {
            // Default content is MaxEntryBytes + 1 = 262145 one-byte characters, one byte over the
            // per-entry limit.
            int bytes = MaxEntryBytes + 1;
            if (archive["bytes"] is JsonValue bv2 && bv2.TryGetValue<int>(out var b))
            {
                bytes = b;
            }

            return new JsonObject
            {
                ["entries"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["content"] = new string('x', bytes),
                        ["kind"] = "file",
                        ["path"] = "bomb/oversize.txt",
                    },
                },
            };
        }

        if (bomb == "ratio")
        {
            return new JsonObject
            {
                ["entries"] = new JsonArray
                {
                    new JsonObject
                    {
                        // Defaults to one byte of content declaring 20000 uncompressed bytes, a
                        // ratio of 20000 against MaxRatio 20.
                        ["content"] = archive["content"] is JsonValue cv && cv.TryGetValue<string>(out var c) ? c : "x",
                        ["kind"] = "file",
                        ["path"] = "bomb/ratio.txt",
                        ["uncompressedSize"] = archive["uncompressedSize"] is JsonValue rv && rv.TryGetValue<int>(out var r) ? r : 20000,
                    },
                },
            };
        }

        return archive;
    }

    /// <summary>
    /// Checks run in a fixed order: canary scan of raw argv, cancellation, storage, parsing, then
    /// package-format checks. So a canary beats cancellation, and these early denials detect JSON
    /// mode only by a literal --json or -j anywhere in argv.
    /// </summary>
    private static DramenexExtCliResult Execute(DramenexExtPackageFormatStore store, string[] argv, bool cancelled, object contractVersion)
    {
        var leak = ScanValues(argv);
        if (leak != null)
        {
            return Deny(store, leak, "/argv", ArgvIncludesJson(argv));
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
            // Parse failures name the verb if one was seen, else the command.
            return Deny(store, parsed.Code, parsed.Pointer, parsed.Flags.Json, parsed.Verb ?? parsed.Command, flag: parsed.Flag);
        }

        // Any command other than "package-format", including no command at all, is passed
        // unchanged to DramenexExtCli with the same store's Cli state.
        if (parsed.Command != "package-format")
        {
            return DramenexExtCli.Run(store.Cli, argv, cancelled: cancelled, contractVersion: contractVersion);
        }

        var flags = parsed.Flags;
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Verb ?? "package-format");
        }

        // With both --telemetry and --no-telemetry the opt-out is applied last and wins; the
        // choice stays on the store for later invocations.
        if (flags.Telemetry)
        {
            store.TelemetryOptIn = true;
        }

        if (flags.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // The flag takes precedence over the argument; e.g. --contract-version 1 passes, while 2,
        // or a non-numeric argument value, gives unknown_contract_version. A non-numeric flag
        // value has already failed during parsing.
        string requested = flags.ContractVersion ?? (contractVersion != null ? contractVersion.ToString() : null);
        if (requested != null && (!int.TryParse(requested, out int version) || version != ContractVersion))
        {
            return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Verb ?? "package-format");
        }

        // package-format alone shows help, and --help shows help whatever verb is given, even an
        // unknown one.
        string verb = parsed.Verb ?? "help";
        if (flags.Help || verb == "help")
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        }

        if (!KnownCommands.Contains(verb))
        {
            // The unknown verb is echoed only if it matches SafeCommand.
            return Deny(store, "unknown_command", "/argv", flags.Json, SafeCommand.IsMatch(verb) ? verb : null);
        }

        if (verb == "describe")
        {
            return RunDescribe(store, flags);
        }

        if (verb == "write")
        {
            return RunWrite(store, flags);
        }

        if (verb == "read")
        {
            return RunRead(store, flags);
        }

        return Deny(store, "invalid_usage", "/argv", flags.Json, verb);
    }

    /// <summary>
    /// Walks argv once: -- ends option parsing, long flags take --name=value or --name value, short
    /// flags are switches only, and every value and positional is canary-scanned. At most two
    /// positionals are allowed; e.g. package-format write --source=files sets Command, Verb and
    /// Source.
    /// </summary>
    private static ParseResult ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        for (int index = 0; index < argv.Length; index++)
        {
            string item = argv[index];
            if (item == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }

            if (item.StartsWith("--", StringComparison.Ordinal))
            {
                int sep = item.IndexOf('=');
                string name = sep == -1 ? item : item[..sep];
                string inline = sep == -1 ? null : item[(sep + 1)..];
                if (!LongFlags.TryGetValue(name, out var meta))
                {
                    return FailParse("unknown_flag", "/flags", flags, positionals, SafeFlag.IsMatch(name) ? name : null);
                }

                if (meta.Bool)
                {
                    if (inline != null)
                    {
                        return FailParse("unknown_flag", "/flags", flags, positionals, SafeFlag.IsMatch(name) ? name : null);
                    }

                    SetFlag(flags, meta.Key, true);
                    continue;
                }

                // A value flag consumes the next item even when it begins with a dash, and the
                // check below then rejects it, so --id --json is invalid_usage rather than two
                // flags.
                string value = inline ?? (index + 1 < argv.Length ? argv[index + 1] : null);
                if (inline == null)
                {
                    index++;
                }

                // A missing value fails here, while an inline empty value such as --id= is
                // accepted as an empty string.
                if (value == null || value.StartsWith('-'))
                {
                    return FailParse("invalid_usage", "/flags", flags, positionals);
                }

                string secret = ScanPackageText(value);
                if (secret != null)
                {
                    return FailParse(secret, "/flags", flags, positionals);
                }

                SetFlag(flags, meta.Key, value);
                continue;
            }

            // Only two-character items are short switches; longer single-dash items such as -jq,
            // and a lone -, fall through and become unknown_flag.
            if (item.StartsWith('-') && item.Length == 2)
            {
                if (!ShortFlags.TryGetValue(item, out var key))
                {
                    return FailParse("unknown_flag", "/flags", flags, positionals, SafeShort.IsMatch(item) ? item : null);
                }

                SetFlag(flags, key, true);
                continue;
            }

            if (item.StartsWith('-'))
            {
                return FailParse("unknown_flag", "/flags", flags, positionals);
            }

            var leak = ScanPackageText(item);
            if (leak != null)
            {
                return FailParse(leak, "/argv", flags, positionals);
            }

            positionals.Add(item);
        }

        // A third positional is rejected; e.g. package-format write extra gives invalid_usage.
        if (positionals.Count > 2)
        {
            return FailParse("invalid_usage", "/argv", flags, positionals);
        }

        // Only the digit shape is checked here; the numeric comparison with ContractVersion
        // happens in Execute.
        if (flags.ContractVersion != null && !Regex.IsMatch(flags.ContractVersion, "^[0-9]+$"))
        {
            return FailParse("unknown_contract_version", "/contractVersion", flags, positionals);
        }

        return new ParseResult(true, null, null, flags, positionals.ElementAtOrDefault(0), positionals.ElementAtOrDefault(1), null);
    }

    /// <summary>
    /// Keeps the positionals collected so far so the diagnostic can report command and verb.
    /// </summary>
    private static ParseResult FailParse(string code, string pointer, FlagState flags, List<string> positionals, string flag = null)
    {
        return new ParseResult(false, code, pointer, flags, positionals.ElementAtOrDefault(0), positionals.ElementAtOrDefault(1), flag);
    }

    /// <summary>
    /// Switch keys ignore value and always set true; value keys store it as a string; unknown keys
    /// are ignored.
    /// </summary>
    private static void SetFlag(FlagState flags, string key, object value)
    {
        switch (key)
        {
            case "help": flags.Help = true; break;
            case "json": flags.Json = true; break;
            case "quiet": flags.Quiet = true; break;
            case "verbose": flags.Verbose = true; break;
            case "telemetry": flags.Telemetry = true; break;
            case "noTelemetry": flags.NoTelemetry = true; break;
            case "optIn": flags.OptIn = true; break;
            case "contractVersion": flags.ContractVersion = value as string; break;
            case "id": flags.Id = value as string; break;
            case "packageId": flags.PackageId = value as string; break;
            case "publisher": flags.Publisher = value as string; break;
            case "source": flags.Source = value as string; break;
            case "profile": flags.Profile = value as string; break;
            case "language": flags.Language = value as string; break;
        }
    }

    /// <summary>
    /// Reports the static format description, rules and current telemetry state; it writes no files
    /// to the store.
    /// </summary>
    private static DramenexExtCliResult RunDescribe(DramenexExtPackageFormatStore store, FlagState flags)
    {
        var document = new JsonObject
        {
            ["archiveKind"] = ArchiveKind,
            ["command"] = "describe",
            ["commands"] = Arr(Commands),
            ["compression"] = Compression,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-package-format-describe",
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["extension"] = Extension,
            ["flags"] = Arr(Flags),
            ["layout"] = Layout,
            ["mediaType"] = MediaType,
            ["ok"] = true,
            ["paths"] = PathView(),
            ["proof"] = Proof,
            ["rules"] = RulesObject(),
            ["signedFields"] = Arr(SignedFields),
            ["sources"] = Arr(Sources),
            ["spawned"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["windowsWslZipIdentity"] = false,
        };
        return Succeed(
            store,
            flags,
            document,
            "dramenex-ext package-format: dramenex.ext.package.v1 " + Proof + "\n",
            "describe");
    }

    /// <summary>
    /// Same shape as the describe document without rules, signed fields, sources or the executed
    /// and spawned markers, and with HelpKind as its document kind.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtPackageFormatStore store)
    {
        return new JsonObject
        {
            ["archiveKind"] = ArchiveKind,
            ["command"] = "help",
            ["commands"] = Arr(Commands),
            ["compression"] = Compression,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = HelpKind,
            ["exitCode"] = 0,
            ["extension"] = Extension,
            ["flags"] = Arr(Flags),
            ["layout"] = Layout,
            ["mediaType"] = MediaType,
            ["ok"] = true,
            ["paths"] = PathView(),
            ["proof"] = Proof,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["windowsWslZipIdentity"] = false,
        };
    }

    /// <summary>
    /// Compose, build, then commit: files reach store.Files only after both earlier steps succeed,
    /// so a failed write leaves them untouched.
    /// </summary>
    private static DramenexExtCliResult RunWrite(DramenexExtPackageFormatStore store, FlagState flags)
    {
        var composed = ComposeSource(store, flags);
        if (!composed.Ok)
        {
            return Deny(store, composed.Code, composed.Pointer, flags.Json, "write", extracted: false);
        }

        var built = BuildPackage(composed);
        if (!built.Ok)
        {
            return Deny(store, built.Code, built.Pointer, flags.Json, "write", extracted: false);
        }

        string root = PackageRoot(built.PackageId, built.Digest);
        CommitPackage(store, root, built);
        var package = built.Package;
        // Package sections are copied through CloneNode because a JsonNode can have only one
        // parent and these nodes already sit inside package.
        var document = new JsonObject
        {
            ["archiveKind"] = ArchiveKind,
            ["artifacts"] = CloneNode(package["artifacts"]),
            ["assets"] = CloneNode(package["assets"]),
            ["checksums"] = CloneNode(package["checksums"]),
            ["command"] = "write",
            ["compose"] = CloneNode(composed.Compose),
            ["compression"] = Compression,
            ["contract"] = Contract,
            ["contractLock"] = CloneNode(package["contractLock"]),
            ["contractVersion"] = ContractVersion,
            ["digest"] = built.Digest,
            ["documentKind"] = "dramenex-ext-package-format-write",
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["extracted"] = false,
            ["extension"] = Extension,
            ["layout"] = Layout,
            ["manifest"] = CloneNode(package["manifest"]),
            ["mediaType"] = MediaType,
            ["ok"] = true,
            ["package"] = CloneNode(package),
            ["paths"] = new JsonObject
            {
                ["cache"] = "dramenex-ext://cache/index.json",
                ["config"] = "dramenex-ext://config/user.json",
                ["package"] = root,
            },
            ["proof"] = Proof,
            ["provenance"] = CloneNode(package["provenance"]),
            ["root"] = root,
            ["sbom"] = CloneNode(package["sbom"]),
            ["schemas"] = CloneNode(package["schemas"]),
            ["signature"] = CloneNode(package["signature"]),
            ["source"] = CloneNode(composed.Source),
            ["spawned"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["windowsWslZipIdentity"] = false,
        };
        return Succeed(store, flags, document, "dramenex-ext package-format: wrote " + root + "\n", "write");
    }

    /// <summary>
    /// Works only on the seeded archive and fails with invalid_usage without one; the package id
    /// falls back to dev.example.canonical when the store has none.
    /// </summary>
    private static DramenexExtCliResult RunRead(DramenexExtPackageFormatStore store, FlagState flags)
    {
        var archive = store.Archive;
        if (archive == null)
        {
            return Deny(store, "invalid_usage", "/archive", flags.Json, "read", extracted: false);
        }

        archive = ExpandArchive(archive);
        // Any canary in any string value of the archive, including fields that validation does not
        // read, is reported at /archive before per-entry checks.
        string secret = ScanAnswers(archive);
        if (secret != null)
        {
            return Deny(store, secret, "/archive", flags.Json, "read", extracted: false);
        }

        var validated = ValidateArchive(archive);
        if (!validated.Ok)
        {
            return Deny(store, validated.Code, validated.Pointer, flags.Json, "read", extracted: false);
        }

        string packageId = store.PackageId ?? "dev.example.canonical";
        // ValidateEntries returns entries sorted by path, so the same entry set in any input order
        // yields the same digest and root.
        string digest = DigestOf(DramenexExtCli.CanonicalJson(EntriesNode(validated.Entries)));
        string root = PackageRoot(packageId, digest);
        // Validated entries are committed under the root by their NFC-normalized paths,
        // overwriting any earlier file with the same key.
        foreach (var entry in validated.Entries)
        {
            store.Files[root + entry.Path] = entry.Content ?? string.Empty;
        }

        var entryList = new JsonArray();
        foreach (var entry in validated.Entries)
        {
            entryList.Add(new JsonObject
            {
                ["digest"] = entry.Digest ?? "",
                ["kind"] = "file",
                ["mode"] = ModeFile,
                ["mtime"] = Epoch,
                ["path"] = entry.Path,
                ["size"] = entry.Size,
            });
        }

        var document = new JsonObject
        {
            ["archiveKind"] = ArchiveKind,
            ["command"] = "read",
            ["compression"] = Compression,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["digest"] = digest,
            ["documentKind"] = "dramenex-ext-package-format-read",
            ["entries"] = entryList,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["extracted"] = true,
            ["extension"] = Extension,
            ["layout"] = Layout,
            ["mediaType"] = MediaType,
            ["ok"] = true,
            ["paths"] = new JsonObject
            {
                ["cache"] = "dramenex-ext://cache/index.json",
                ["config"] = "dramenex-ext://config/user.json",
                ["package"] = root,
            },
            ["proof"] = Proof,
            ["root"] = root,
            ["spawned"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["windowsWslZipIdentity"] = false,
        };
        return Succeed(store, flags, document, "dramenex-ext package-format: read " + root + "\n", "read");
    }

    /// <summary>
    /// Without --source, any seeded inputs or entries select files, otherwise declarative. python
    /// and python-preview share one composer, and go always fails.
    /// </summary>
    private static ComposeResult ComposeSource(DramenexExtPackageFormatStore store, FlagState flags)
    {
        string source = flags.Source ?? (HasLocalInput(store) ? "files" : "declarative");
        if (!KnownSources.Contains(source))
        {
            return FailCompose("unknown_source", "/source");
        }

        if (source == "go")
        {
            return ComposeGo(store);
        }

        if (source == "rust")
        {
            return ComposeRust(store, flags);
        }

        if (source == "python" || source == "python-preview")
        {
            return ComposePython(store, flags);
        }

        if (source == "files")
        {
            return ComposeFiles(store, flags);
        }

        return ComposeDeclarative(store, flags);
    }

    private static bool HasLocalInput(DramenexExtPackageFormatStore store)
    {
        return store.Inputs.Count > 0 || store.Entries.Count > 0;
    }

    /// <summary>
    /// Merges Inputs first and then Entries by exact path, so an entry with the same path as an
    /// input replaces it; at least one file is required.
    /// </summary>
    private static ComposeResult ComposeFiles(DramenexExtPackageFormatStore store, FlagState flags)
    {
        var combined = new Dictionary<string, DramenexExtPackageArchiveEntry>(StringComparer.Ordinal);
        foreach (var pair in store.Inputs)
        {
            combined[pair.Key] = new DramenexExtPackageArchiveEntry { Path = pair.Key, Content = pair.Value, Kind = "file" };
        }

        foreach (var entry in store.Entries)
        {
            combined[entry.Path] = entry;
        }

        if (combined.Count == 0)
        {
            return FailCompose("invalid_usage", "/files");
        }

        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        var raw = new List<DramenexExtPackageArchiveEntry>();
        foreach (var entry in combined.Values)
        {
            // Path, content and link are each scanned; the first hit in that order is reported.
            var leak = ScanPackageText(entry.Path) ?? ScanPackageText(entry.Content) ?? ScanPackageText(entry.Link);
            if (leak != null)
            {
                return FailCompose(leak, "/files");
            }

            files[entry.Path] = entry.Content ?? "";
            raw.Add(entry);
        }

        // Package id precedence is flag, then store, then dev.example.canonical, and the result
        // must match PackageIdPattern.
        string packageId = flags.PackageId ?? store.PackageId ?? "dev.example.canonical";
        if (!PackageIdPattern.IsMatch(packageId))
        {
            return FailCompose("invalid_usage", "/packageId");
        }

        return new ComposeResult
        {
            Ok = true,
            Files = files,
            RawEntries = raw,
            PackageId = packageId,
            Publisher = flags.Publisher ?? store.Publisher ?? PublisherFrom(packageId),
            Name = store.Name ?? packageId,
            Version = store.Version,
            Language = flags.Language,
            RequiresRuntime = false,
            Source = new JsonObject { ["id"] = packageId, ["kind"] = "files" },
            Compose = new JsonObject { ["files"] = true, ["wasm"] = false },
        };
    }

    /// <summary>
    /// Creates the templates store on first use and keeps it on this store, asks it for the
    /// pack-input tree of the template id, and strips the virtual root before scanning for canaries
    /// and wasm.
    /// </summary>
    private static ComposeResult ComposeDeclarative(DramenexExtPackageFormatStore store, FlagState flags)
    {
        store.Templates ??= DramenexExtTemplates.CreateStore(store.Storage, cachePrepared: true);
        string id = flags.Id ?? DefaultTemplate;
        var result = DramenexExtTemplates.Run(store.Templates, new[] { "--json", "template", "pack-input", "--id", id });
        if (!result.Ok)
        {
            return FailCompose(result.Code ?? "invalid_usage", result.Pointer ?? "/source");
        }

        var files = StripVirtualRoot(ReadFileMap(result.Json, "packInput", "files"));
        string leak = ScanAnswers(files);
        if (leak != null)
        {
            return FailCompose(leak, "/tree");
        }

        if (HasWasm(files))
        {
            return FailCompose("wasm_forbidden", "/artifacts");
        }

        // Package id comes from the flag, else the id or packageId in the tree's manifest, else
        // dev.example.notes-skill.
        string packageId = flags.PackageId ?? InferPackageId(files) ?? "dev.example.notes-skill";
        return new ComposeResult
        {
            Ok = true,
            Files = files,
            RawEntries = MapFiles(files),
            PackageId = packageId,
            Publisher = flags.Publisher ?? PublisherFrom(packageId),
            Name = packageId,
            Version = DefaultVersion,
            RequiresRuntime = false,
            Source = new JsonObject { ["id"] = id, ["kind"] = "declarative" },
            Compose = new JsonObject { ["declarative"] = true, ["wasm"] = false },
        };
    }

    /// <summary>
    /// Creates the Rust SDK store on first use and scaffolds with the given package id and profile,
    /// which default to DefaultRust and compat.
    /// </summary>
    private static ComposeResult ComposeRust(DramenexExtPackageFormatStore store, FlagState flags)
    {
        store.Rust ??= DramenexExtRustSdk.CreateStore(store.Storage);
        string packageId = flags.PackageId ?? DefaultRust;
        string profile = flags.Profile ?? "compat";
        var result = DramenexExtRustSdk.Run(
            store.Rust,
            new[] { "--json", "sdk", "rust", "scaffold", "--package-id", packageId, "--profile", profile, "--force" });
        if (!result.Ok)
        {
            return FailCompose(result.Code ?? "invalid_usage", result.Pointer ?? "/source");
        }

        var files = StripVirtualRoot(ReadFileMap(result.Json, "tree", "files"));
        string leak = ScanAnswers(files);
        if (leak != null)
        {
            return FailCompose(leak, "/tree");
        }

        if (HasWasm(files))
        {
            return FailCompose("wasm_forbidden", "/artifacts");
        }

        // A missing nativeBuildSupported property records false.
        bool nativeBuild = result.Json.TryGetProperty("nativeBuildSupported", out var native) && native.GetBoolean();
        return new ComposeResult
        {
            Ok = true,
            Files = files,
            RawEntries = MapFiles(files),
            PackageId = packageId,
            Publisher = flags.Publisher ?? PublisherFrom(packageId),
            Name = packageId,
            Version = DefaultVersion,
            Language = "rust",
            RequiresRuntime = false,
            Source = new JsonObject { ["id"] = packageId, ["kind"] = "rust" },
            Compose = new JsonObject { ["nativeBuildSupported"] = nativeBuild, ["rustFacade"] = true, ["wasm"] = false },
        };
    }

    /// <summary>
    /// Creates the Python preview store on first use and passes --opt-in and --package-id only when
    /// given; a failure without its own code maps to preview_opt_in_required.
    /// </summary>
    private static ComposeResult ComposePython(DramenexExtPackageFormatStore store, FlagState flags)
    {
        store.Python ??= DramenexExtPythonPreview.CreateStore(store.Storage);
        var argv = new List<string> { "--json", "python-preview" };
        if (flags.OptIn)
        {
            argv.Add("--opt-in");
        }

        if (flags.PackageId != null)
        {
            argv.Add("--package-id");
            argv.Add(flags.PackageId);
        }

        var result = DramenexExtPythonPreview.Run(store.Python, argv);
        if (!result.Ok)
        {
            return FailCompose(result.Code ?? "preview_opt_in_required", result.Pointer ?? "/source");
        }

        var files = StripVirtualRoot(ReadFileMap(result.Json, "tree", "files"));
        string leak = ScanAnswers(files);
        if (leak != null)
        {
            return FailCompose(leak, "/tree");
        }

        if (HasWasm(files))
        {
            return FailCompose("wasm_forbidden", "/artifacts");
        }

        // Package id precedence is flag, then the preview result's packageId, then
        // dev.example.python-preview.
        string packageId = flags.PackageId
            ?? (result.Json.TryGetProperty("packageId", out var pid) ? pid.GetString() : null)
            ?? "dev.example.python-preview";
        string support = result.Json.TryGetProperty("support", out var sup) ? sup.GetString() : "preview";
        return new ComposeResult
        {
            Ok = true,
            Files = files,
            RawEntries = MapFiles(files),
            PackageId = packageId,
            Publisher = flags.Publisher ?? PublisherFrom(packageId),
            Name = packageId,
            Version = DefaultVersion,
            Language = "python",
            RequiresRuntime = false,
            Source = new JsonObject { ["id"] = packageId, ["kind"] = "python-preview" },
            Compose = new JsonObject { ["pythonSupport"] = support, ["wasm"] = false },
        };
    }

    /// <summary>
    /// Always fails with go_component_blocked; the go-support evaluation only supplies a label,
    /// which defaults to blocked.
    /// </summary>
    private static ComposeResult ComposeGo(DramenexExtPackageFormatStore store)
    {
        store.Go ??= DramenexExtGoSupport.CreateStore(store.Storage);
        var status = DramenexExtGoSupport.Run(store.Go, new[] { "--json", "go-support", "evaluate" });
        string label = status.Json.TryGetProperty("label", out var lb) ? lb.GetString() : "blocked";
        return new ComposeResult
        {
            Ok = false,
            Code = "go_component_blocked",
            Pointer = "/source",
            Compose = new JsonObject { ["goLabel"] = label, ["wasm"] = false },
        };
    }

    /// <summary>
    /// Classifies and validates the entries, then derives documents in a fixed order: manifest and
    /// lock, SBOM and provenance over the files so far, checksums over those plus SBOM and
    /// provenance, a placeholder signature, and finally the archive digest. Each document covers
    /// only files written before it, so reordering these steps changes the digests.
    /// </summary>
    private static BuildResult BuildPackage(ComposeResult composed)
    {
        var entries = new List<DramenexExtPackageArchiveEntry>();
        foreach (var entry in composed.RawEntries)
        {
            // Raw paths become bucket-prefixed relative paths before validation; backslashes are
            // converted to slashes here.
            var (bucket, relative) = ClassifyRelative(entry.Path);
            entries.Add(new DramenexExtPackageArchiveEntry
            {
                Bucket = bucket,
                Content = entry.Content ?? "",
                Kind = "file",
                Mode = ModeFile,
                Mtime = Epoch,
                Path = relative,
            });
        }

        // Validation runs on bucketed paths, so collisions can appear after mapping; e.g. raw
        // a.txt and artifacts/a.txt both become artifacts/a.txt and fail as duplicate_entry.
        var validated = ValidateEntries(entries);
        if (!validated.Ok)
        {
            return new BuildResult { Ok = false, Code = validated.Code, Pointer = validated.Pointer };
        }

        var artifacts = new List<JsonObject>();
        var assets = new List<JsonObject>();
        var schemas = new List<JsonObject>();
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        // Manifest and lock entries stay in files but are left out of the artifact, asset and
        // schema lists.
        foreach (var entry in entries)
        {
            files[entry.Path] = entry.Content ?? "";
            var item = new JsonObject
            {
                ["digest"] = DigestOf(entry.Content ?? ""),
                ["executable"] = false,
                ["path"] = entry.Path,
                ["size"] = Utf8Bytes(entry.Content ?? ""),
            };
            if (entry.Bucket == "artifacts")
            {
                artifacts.Add(item);
            }
            else if (entry.Bucket == "assets")
            {
                assets.Add(item);
            }
            else if (entry.Bucket == "schemas")
            {
                schemas.Add(item);
            }
        }

        // Each list is sorted ordinally by path so its order does not depend on input order.
        artifacts.Sort((left, right) => string.CompareOrdinal(left["path"].GetValue<string>(), right["path"].GetValue<string>()));
        assets.Sort((left, right) => string.CompareOrdinal(left["path"].GetValue<string>(), right["path"].GetValue<string>()));
        schemas.Sort((left, right) => string.CompareOrdinal(left["path"].GetValue<string>(), right["path"].GetValue<string>()));

        // Both read the tree's own manifest and lock from files before the next two lines replace
        // them with canonical versions.
        var manifest = BuildManifest(composed, files);
        var lockDoc = BuildLock(composed, files);
        files["dramenex.extension.json"] = DramenexExtCli.CanonicalJson(manifest) + "\n";
        files["lock.json"] = DramenexExtCli.CanonicalJson(lockDoc) + "\n";

        var sbom = new JsonArray();
        // SBOM hashes drop the sha256: prefix, and paths under artifacts/ are typed as library.
        foreach (var path in files.Keys.OrderBy(key => key, StringComparer.Ordinal))
        {
            sbom.Add(new JsonObject
            {
                ["hashes"] = new JsonArray
                {
                    new JsonObject { ["alg"] = "sha256", ["content"] = DigestOf(files[path])["sha256:".Length..] },
                },
                ["name"] = path,
                ["type"] = path.StartsWith("artifacts/", StringComparison.Ordinal) ? "library" : "file",
                ["version"] = composed.Version,
            });
        }

        var sbomDoc = new JsonObject
        {
            ["components"] = sbom,
            ["spec"] = "dramenex.sbom",
            ["specVersion"] = 1,
        };

        var materials = new JsonArray();
        foreach (var path in files.Keys.OrderBy(key => key, StringComparer.Ordinal))
        {
            materials.Add(new JsonObject { ["digest"] = DigestOf(files[path]), ["path"] = path });
        }

        var provenance = new JsonObject
        {
            ["builder"] = "dramenex-ext package-format",
            ["builderId"] = Kind,
            ["materials"] = materials,
            ["source"] = CloneNode(composed.Source),
            ["spec"] = "dramenex.provenance",
            ["specVersion"] = 1,
            ["timestamp"] = Epoch,
        };

        files["sbom.json"] = DramenexExtCli.CanonicalJson(sbomDoc) + "\n";
        files["provenance.json"] = DramenexExtCli.CanonicalJson(provenance) + "\n";

        var checksums = new JsonObject();
        // Checksums cover every file written so far, including sbom.json and provenance.json, but
        // not checksums.json or signature.json.
        foreach (var path in files.Keys.OrderBy(key => key, StringComparer.Ordinal))
        {
            checksums[path] = DigestOf(files[path]);
        }

        files["checksums.json"] = DramenexExtCli.CanonicalJson(checksums) + "\n";

        // Placeholder with a null payloadDigest; it is written to files so the archive hashed next
        // contains a signature.json.
        var signature = new JsonObject
        {
            ["algorithm"] = SignAlgorithm,
            ["canonicalization"] = Canonicalization,
            ["fields"] = Arr(SignedFields),
            ["keyId"] = JsonString(null),
            ["payloadDigest"] = JsonString(null),
            ["signature"] = JsonString(null),
            ["signed"] = false,
        };
        files["signature.json"] = DramenexExtCli.CanonicalJson(signature) + "\n";

        var entryList = new JsonArray();
        foreach (var path in files.Keys.OrderBy(key => key, StringComparer.Ordinal))
        {
            entryList.Add(new JsonObject
            {
                ["digest"] = DigestOf(files[path]),
                ["kind"] = "file",
                ["mode"] = ModeFile,
                ["mtime"] = Epoch,
                ["path"] = path,
                ["size"] = Utf8Bytes(files[path]),
            });
        }

        var fileObject = FileObject(files);
        var baseArchive = new JsonObject
        {
            ["archiveKind"] = ArchiveKind,
            ["artifacts"] = ToArray(artifacts),
            ["assets"] = ToArray(assets),
            ["checksums"] = checksums,
            ["compression"] = Compression,
            ["contractLock"] = lockDoc,
            ["entries"] = entryList,
            ["extension"] = Extension,
            ["files"] = fileObject,
            ["layout"] = Layout,
            ["manifest"] = manifest,
            ["mediaType"] = MediaType,
            ["proof"] = Proof,
            ["provenance"] = provenance,
            ["sbom"] = sbomDoc,
            ["schemas"] = ToArray(schemas),
            ["signature"] = signature,
            ["windowsWslZipIdentity"] = false,
        };
        // The digest is taken while the signature still has a null payloadDigest and before the
        // digest key exists, because the signature record then carries this digest; a verifier
        // must rebuild that exact pre-digest archive to check it.
        string digest = DigestOf(DramenexExtCli.CanonicalJson(baseArchive));
        var unsignedSig = new JsonObject
        {
            ["algorithm"] = SignAlgorithm,
            ["canonicalization"] = Canonicalization,
            ["fields"] = Arr(SignedFields),
            ["keyId"] = JsonString(null),
            ["payloadDigest"] = digest,
            ["signature"] = JsonString(null),
            ["signed"] = false,
        };
        files["signature.json"] = DramenexExtCli.CanonicalJson(unsignedSig) + "\n";
        baseArchive["signature"] = unsignedSig;
        // Files are rebuilt so the archive carries the final signature.json holding the payload
        // digest.
        baseArchive["files"] = FileObject(files);
        baseArchive["digest"] = digest;

        string canonical = DramenexExtCli.CanonicalJson(baseArchive);
        // Parsing the canonical text gives a detached node tree that no longer shares parents with
        // the objects above.
        var packageDoc = JsonNode.Parse(canonical).AsObject();
        return new BuildResult
        {
            Ok = true,
            Digest = digest,
            PackageId = composed.PackageId,
            Package = packageDoc,
            Files = files,
        };
    }

    /// <summary>
    /// Starts from the tree's manifest when it parses as a JSON object, using an empty base for
    /// invalid JSON. Only license, name, permissions, publisher and version can carry over,
    /// composed values win, and permissions are sorted ordinally with nulls dropped.
    /// </summary>
    private static JsonObject BuildManifest(ComposeResult composed, Dictionary<string, string> files)
    {
        var base_ = new JsonObject();
        if (files.TryGetValue("dramenex.extension.json", out var existing))
        {
            try
            {
                base_ = JsonNode.Parse(existing)?.AsObject() ?? new JsonObject();
            }
            catch (JsonException)
            {
                base_ = new JsonObject();
            }
        }

        var permissions = new JsonArray();
        if (base_["permissions"] is JsonArray existingPermissions)
        {
            foreach (string value in existingPermissions.Select(node => node?.GetValue<string>()).Where(value => value != null)
                         .OrderBy(value => value, StringComparer.Ordinal))
            {
                permissions.Add(value);
            }
        }

        return new JsonObject
        {
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["id"] = composed.PackageId,
            ["layout"] = Layout,
            ["license"] = base_["license"]?.GetValue<string>() ?? "MIT",
            ["mediaType"] = MediaType,
            ["name"] = composed.Name ?? base_["name"]?.GetValue<string>() ?? composed.PackageId,
            ["permissions"] = permissions,
            ["publisher"] = composed.Publisher ?? base_["publisher"]?.GetValue<string>() ?? PublisherFrom(composed.PackageId),
            ["version"] = composed.Version ?? base_["version"]?.GetValue<string>() ?? DefaultVersion,
        };
    }

    /// <summary>
    /// language is JSON null when neither composer nor base lock supplies one; schemaVersion
    /// defaults to 2; source is the composed source kind.
    /// </summary>
    private static JsonObject BuildLock(ComposeResult composed, Dictionary<string, string> files)
    {
        var base_ = new JsonObject();
        if (files.TryGetValue("lock.json", out var existing))
        {
            try
            {
                base_ = JsonNode.Parse(existing)?.AsObject() ?? new JsonObject();
            }
            catch (JsonException)
            {
                base_ = new JsonObject();
            }
        }

        return new JsonObject
        {
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["kind"] = Kind,
            ["language"] = composed.Language != null || base_["language"] != null
                ? JsonValue.Create(composed.Language ?? base_["language"]?.GetValue<string>())
                : JsonString(null),
            ["requiresRuntime"] = composed.RequiresRuntime,
            ["schemaVersion"] = base_["schemaVersion"]?.GetValue<int>() ?? 2,
            ["source"] = composed.Source["kind"].GetValue<string>(),
        };
    }

    /// <summary>
    /// Writes package.json and then each generated file under the root, overwriting any existing
    /// keys with the same paths.
    /// </summary>
    private static void CommitPackage(DramenexExtPackageFormatStore store, string root, BuildResult built)
    {
        store.Files[root + "package.json"] = DramenexExtCli.CanonicalJson(built.Package) + "\n";
        foreach (var pair in built.Files)
        {
            store.Files[root + pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// Non-object items in entries are skipped, and a missing entries array yields an empty list,
    /// which validates.
    /// </summary>
    private static ValidateResult ValidateArchive(JsonObject archive)
    {
        var entries = new List<DramenexExtPackageArchiveEntry>();
        if (archive["entries"] is JsonArray json)
        {
            foreach (JsonNode node in json)
            {
                if (node is JsonObject child)
                {
                    entries.Add(ParseEntry(JsonDocument.Parse(child.ToJsonString()).RootElement));
                }
            }
        }

        return ValidateEntries(entries);
    }

    /// <summary>
    /// Checks entries in input order and stops at the first failure, reporting its index. Per entry
    /// the order is kind, canaries, path shape, exact duplicate, NFC collision, case collision,
    /// wasm, size, ratio, mode, then the running total. Returns normalized copies sorted ordinally
    /// by path.
    /// </summary>
    private static ValidateResult ValidateEntries(List<DramenexExtPackageArchiveEntry> entries)
    {
        // The count check runs first, so 257 entries fail as entry_count_exceeded even if entry 0
        // is also bad.
        if (entries.Count > MaxEntries)
        {
            return new ValidateResult { Ok = false, Code = "entry_count_exceeded", Pointer = "/entries" };
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var foldSeen = new Dictionary<string, string>(StringComparer.Ordinal);
        var caseSeen = new Dictionary<string, string>(StringComparer.Ordinal);
        var out_ = new List<DramenexExtPackageArchiveEntry>();
        int totalBytes = 0;

        for (int index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            string pointer = $"/entries/{index}";
            // A missing kind counts as file.
            string kind = entry.Kind ?? "file";
            if (kind == "symlink")
            {
                return new ValidateResult { Ok = false, Code = "symlink_forbidden", Pointer = pointer };
            }

            if (kind == "hardlink")
            {
                return new ValidateResult { Ok = false, Code = "hardlink_forbidden", Pointer = pointer };
            }

            if (kind != "file")
            {
                return new ValidateResult { Ok = false, Code = "unsafe_archive", Pointer = pointer };
            }

            string path = entry.Path ?? "";
            var leak = ScanPackageText(path) ?? ScanPackageText(entry.Content) ?? ScanPackageText(entry.Link);
            if (leak != null)
            {
                return new ValidateResult { Ok = false, Code = leak, Pointer = pointer };
            }

            // An over-long path is reported as path_traversal too; e.g. a 181-character path fails
            // against MaxPath 180.
            if (string.IsNullOrEmpty(path) || PathTraversal(path) || path.Length > MaxPath)
            {
                return new ValidateResult { Ok = false, Code = "path_traversal", Pointer = pointer };
            }

            if (!seen.Add(path))
            {
                return new ValidateResult { Ok = false, Code = "duplicate_entry", Pointer = pointer };
            }

            // Paths equal after NFC but different as given collide; e.g. precomposed é after e
            // plus combining acute gives unicode_collision. Identical paths were already caught as
            // duplicates.
            string folded = path.Normalize(NormalizationForm.FormC);
            if (foldSeen.TryGetValue(folded, out var prior) && prior != path)
            {
                return new ValidateResult { Ok = false, Code = "unicode_collision", Pointer = pointer };
            }

            foldSeen[folded] = path;
            // Lowercase forms are compared invariantly; e.g. README.md followed by readme.md gives
            // case_collision.
            string lower = folded.ToLowerInvariant();
            if (caseSeen.TryGetValue(lower, out var casePrior) && casePrior != folded)
            {
                return new ValidateResult { Ok = false, Code = "case_collision", Pointer = pointer };
            }

            caseSeen[lower] = folded;
            string content = entry.Content ?? "";
            if (path.EndsWith(".wasm", StringComparison.Ordinal) || content.StartsWith(WasmMagic, StringComparison.Ordinal))
            {
                return new ValidateResult { Ok = false, Code = "wasm_forbidden", Pointer = pointer };
            }

            // Size is UTF-8 bytes, so é counts 2.
            int size = Utf8Bytes(content);
            if (size > MaxEntryBytes)
            {
                return new ValidateResult { Ok = false, Code = "entry_oversize", Pointer = pointer };
            }

            // Declared uncompressed size over actual bytes, with actual floored at 1 so empty
            // content does not divide by zero; e.g. 1 byte declaring 21 gives 21 > 20 and fails,
            // declaring 20 passes. Without a declaration the ratio is 1.
            int uncompressed = entry.UncompressedSize ?? size;
            if ((double)uncompressed / Math.Max(size, 1) > MaxRatio)
            {
                return new ValidateResult { Ok = false, Code = "compression_ratio_exceeded", Pointer = pointer };
            }

            string mode = entry.Mode ?? ModeFile;
            // Only a mode IsExecutableMode accepts, on an entry not marked executable, is
            // rejected; a marked entry passes but is still emitted with ModeFile.
            if (mode != ModeFile && mode != "0644" && IsExecutableMode(mode) && !entry.Executable)
            {
                return new ValidateResult { Ok = false, Code = "undeclared_executable", Pointer = pointer };
            }

            // The total is checked after each entry's own checks; e.g. five entries of 262144
            // bytes reach 1048576 after four, within the limit, and the fifth pushes the total to
            // 1310720 and fails at /entries.
            totalBytes += size;
            if (totalBytes > MaxTotalBytes)
            {
                return new ValidateResult { Ok = false, Code = "entry_oversize", Pointer = "/entries" };
            }

            // Copies keep the NFC path, a digest and UTF-8 size, with fixed kind, mode and mtime;
            // the executable marker, link and declared size are dropped.
            out_.Add(new DramenexExtPackageArchiveEntry
            {
                Content = content,
                Digest = DigestOf(content),
                Kind = "file",
                Mode = ModeFile,
                Mtime = Epoch,
                Path = folded,
                Size = size,
            });
        }

        out_.Sort((left, right) => string.CompareOrdinal(left.Path, right.Path));
        return new ValidateResult { Ok = true, Entries = out_ };
    }

    /// <summary>
    /// Normalizes separators and a leading ./, then buckets by leaf and prefix; e.g. src/lib.rs
    /// becomes artifacts/src/lib.rs, README.md becomes assets/README.md, wit/world.wit becomes
    /// schemas/wit/world.wit. Any dramenex.extension.json or lock.json leaf, at any depth,
    /// collapses to the root name, so two of them collide.
    /// </summary>
    private static (string Bucket, string Relative) ClassifyRelative(string relative)
    {
        string normalized = (relative ?? "").Replace('\\', '/');
        if (normalized.StartsWith("./", StringComparison.Ordinal))
        {
            normalized = normalized[2..];
        }

        int slash = normalized.LastIndexOf('/');
        string leaf = slash == -1 ? normalized : normalized[(slash + 1)..];
        if (leaf == "dramenex.extension.json")
        {
            return ("manifest", "dramenex.extension.json");
        }

        if (leaf == "lock.json")
        {
            return ("lock", "lock.json");
        }

        if (leaf == "wit.lock.json" || normalized.EndsWith(".wit", StringComparison.Ordinal)
            || normalized.StartsWith("schemas/", StringComparison.Ordinal) || normalized.StartsWith("wit/", StringComparison.Ordinal))
        {
            return ("schemas", normalized.StartsWith("schemas/", StringComparison.Ordinal) ? normalized : "schemas/" + normalized);
        }

        if (normalized.StartsWith("assets/", StringComparison.Ordinal) || normalized.StartsWith("tokens/", StringComparison.Ordinal)
            || normalized.StartsWith("ui/", StringComparison.Ordinal) || normalized.StartsWith("fixtures/", StringComparison.Ordinal)
            || normalized.StartsWith("tests/", StringComparison.Ordinal) || normalized.StartsWith("diagnostics/", StringComparison.Ordinal)
            || leaf == "README.md" || leaf == "LICENSE")
        {
            return ("assets", normalized.StartsWith("assets/", StringComparison.Ordinal) ? normalized : "assets/" + normalized);
        }

        return ("artifacts", normalized.StartsWith("artifacts/", StringComparison.Ordinal) ? normalized : "artifacts/" + normalized);
    }

    /// <summary>
    /// True for backslashes, NUL, absolute or drive-letter paths, any :// scheme, and empty, dot or
    /// dot-dot segments; the empty-segment rule also catches a//b and trailing slashes.
    /// </summary>
    private static bool PathTraversal(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Contains('\\') || path.Contains('\0'))
        {
            return true;
        }

        if (path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal)
            || Regex.IsMatch(path, @"^[A-Za-z]:"))
        {
            return true;
        }

        if (path.Contains("://", StringComparison.Ordinal))
        {
            return true;
        }

        return path.Split('/').Any(segment => segment is "" or "." or "..");
    }

    /// <summary>
    /// Parses the mode as octal and tests mask 73, the three execute bits; e.g. 0744 is 484 and 484
    /// &amp; 73 = 64, executable, while 0644 is 420 and 420 &amp; 73 = 0. Strings that fail to
    /// parse count as not executable.
    /// </summary>
    private static bool IsExecutableMode(string mode)
    {
        if (mode is "0755" or "0777" or "755" or "777")
        {
            return true;
        }

        try
        {
            return (Convert.ToInt32(mode, 8) & 73) != 0;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool HasWasm(Dictionary<string, string> files)
    {
        // Checks both the .wasm extension and the content prefix, so a renamed module is still
        // caught.
        return files.Any(pair => pair.Key.EndsWith(".wasm", StringComparison.Ordinal)
                                 || pair.Value.StartsWith(WasmMagic, StringComparison.Ordinal));
    }

    /// <summary>
    /// Sorted ordinally so BuildPackage sees entries in a stable order.
    /// </summary>
    private static List<DramenexExtPackageArchiveEntry> MapFiles(Dictionary<string, string> files)
    {
        return files.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new DramenexExtPackageArchiveEntry { Path = pair.Key, Content = pair.Value, Kind = "file" })
            .ToList();
    }

    private static Dictionary<string, string> StripVirtualRoot(Dictionary<string, string> files)
    {
        var stripped = new Dictionary<string, string>(StringComparer.Ordinal);
        if (files.Count == 0)
        {
            return stripped;
        }

        string[] keys = files.Keys.ToArray();
        string prefix = keys[0][..(keys[0].LastIndexOf('/') + 1)];
        while (!string.IsNullOrEmpty(prefix) && keys.Any(key => !key.StartsWith(prefix, StringComparison.Ordinal)))
        {
            string trimmed = prefix.EndsWith('/') ? prefix[..^1] : prefix;
            int slash = trimmed.LastIndexOf('/');
            prefix = slash == -1 ? "" : trimmed[..(slash + 1)];
        }

        if (!prefix.StartsWith("dramenex-ext://", StringComparison.Ordinal) || prefix == "dramenex-ext://")
        {
            var match = Regex.Match(keys[0], "^(dramenex-ext://(?:package|project|template|sdk|install)/(?:[^/]+/)+)");
            prefix = match.Success ? match.Groups[1].Value : "";
        }

        foreach (var pair in files)
        {
            string relative = string.IsNullOrEmpty(prefix) || !pair.Key.StartsWith(prefix, StringComparison.Ordinal)
                ? Regex.Replace(pair.Key, @"^dramenex-ext://[^/]+/(?:[^/]+/)+", "")
                : pair.Key[prefix.Length..];
            stripped[relative] = pair.Value;
        }

        return stripped;
    }

    /// <summary>
    /// Reads id, else packageId, from the tree's manifest; a missing or unparsable manifest gives
    /// null.
    /// </summary>
    private static string InferPackageId(Dictionary<string, string> files)
    {
        if (!files.TryGetValue("dramenex.extension.json", out var manifest))
        {
            return null;
        }

        try
        {
            var doc = JsonNode.Parse(manifest)?.AsObject();
            return doc?["id"]?.GetValue<string>() ?? doc?["packageId"]?.GetValue<string>();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the first two dot segments; e.g. dev.example.notes-rust gives dev.example, and a
    /// single-segment id falls back to dev.example.
    /// </summary>
    private static string PublisherFrom(string packageId)
    {
        string[] parts = packageId.Split('.');
        if (parts.Length <= 1)
        {
            return "dev.example";
        }

        return string.Join('.', parts.Take(2));
    }

    /// <summary>
    /// Package path shows only the prefix, since describe and help have no package id or digest.
    /// </summary>
    private static JsonObject PathView()
    {
        return new JsonObject
        {
            ["cache"] = "dramenex-ext://cache/index.json",
            ["config"] = "dramenex-ext://config/user.json",
            ["package"] = Prefix,
        };
    }

    /// <summary>
    /// Descriptive rules for the describe document; the checks themselves live in ValidateEntries
    /// and PathTraversal.
    /// </summary>
    private static JsonObject RulesObject()
    {
        return new JsonObject
        {
            ["case"] = "unique-after-fold",
            ["compression"] = Compression,
            ["duplicates"] = "reject",
            ["hardlinks"] = "reject",
            ["maxEntries"] = MaxEntries,
            ["maxEntryBytes"] = MaxEntryBytes,
            ["maxRatio"] = MaxRatio,
            ["maxTotalBytes"] = MaxTotalBytes,
            ["permissions"] = ModeFile,
            ["proof"] = Proof,
            ["symlinks"] = "reject",
            ["timestamps"] = Epoch,
            ["traversal"] = "reject",
            ["undeclaredExecutable"] = "reject",
            ["unicode"] = "nfc",
            ["windowsWslZipIdentity"] = false,
        };
    }

    /// <summary>
    /// Reads json[first][second] as a path-to-content map, with raw JSON text for non-string
    /// values; a missing or non-object map yields an empty map, which still builds a package
    /// holding only the generated documents.
    /// </summary>
    private static Dictionary<string, string> ReadFileMap(JsonElement json, string first, string second)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!json.TryGetProperty(first, out var nested) || !nested.TryGetProperty(second, out var map)
            || map.ValueKind != JsonValueKind.Object)
        {
            return files;
        }

        foreach (var pair in map.EnumerateObject())
        {
            files[pair.Name] = pair.Value.ValueKind == JsonValueKind.String
                ? pair.Value.GetString() ?? ""
                : pair.Value.GetRawText();
        }

        return files;
    }

    /// <summary>
    /// Missing path and content become empty strings and a missing kind becomes file. A declared
    /// uncompressed size beyond Int32 becomes int.MaxValue, so it still fails the ratio check
    /// instead of throwing.
    /// </summary>
    private static DramenexExtPackageArchiveEntry ParseEntry(JsonElement item)
    {
        var file = new DramenexExtPackageArchiveEntry
        {
            Path = item.TryGetProperty("path", out var path) ? path.GetString() ?? "" : "",
            Content = item.TryGetProperty("content", out var content) ? content.GetString() ?? "" : "",
            Kind = item.TryGetProperty("kind", out var kind) ? kind.GetString() ?? "file" : "file",
            Mode = item.TryGetProperty("mode", out var mode) ? mode.GetString() : null,
            Mtime = item.TryGetProperty("mtime", out var mtime) ? mtime.GetString() : null,
            Link = item.TryGetProperty("link", out var link) ? link.GetString() : null,
        };
        if (item.TryGetProperty("uncompressedSize", out var uncompressed) && uncompressed.ValueKind == JsonValueKind.Number)
        {
            file.UncompressedSize = uncompressed.TryGetInt32(out var declared) ? declared : int.MaxValue;
        }

        if (item.TryGetProperty("executable", out var executable) && executable.ValueKind == JsonValueKind.True)
        {
            file.Executable = true;
        }

        return file;
    }

    /// <summary>
    /// Includes content, so the read digest changes when any byte of any entry changes.
    /// </summary>
    private static JsonArray EntriesNode(List<DramenexExtPackageArchiveEntry> entries)
    {
        var array = new JsonArray();
        foreach (var entry in entries)
        {
            array.Add(new JsonObject
            {
                ["content"] = entry.Content,
                ["digest"] = entry.Digest,
                ["kind"] = entry.Kind,
                ["mode"] = entry.Mode,
                ["mtime"] = entry.Mtime,
                ["path"] = entry.Path,
                ["size"] = entry.Size,
            });
        }

        return array;
    }

    /// <summary>
    /// Ordinal key order keeps the files object deterministic.
    /// </summary>
    private static JsonObject FileObject(Dictionary<string, string> files)
    {
        var json = new JsonObject();
        foreach (string path in files.Keys.OrderBy(key => key, StringComparer.Ordinal))
        {
            json[path] = files[path];
        }

        return json;
    }

    /// <summary>
    /// Each item is cloned so the same object can also be placed elsewhere without a parent
    /// conflict.
    /// </summary>
    private static JsonArray ToArray(List<JsonObject> items)
    {
        var array = new JsonArray();
        foreach (var item in items)
        {
            array.Add(CloneNode(item));
        }

        return array;
    }

    /// <summary>
    /// Round-trips through canonical text to get a detached deep copy.
    /// </summary>
    private static JsonNode CloneNode(JsonNode node)
    {
        return JsonNode.Parse(DramenexExtCli.CanonicalJson(node));
    }

    /// <summary>
    /// Both fields report the same stored opt-in flag.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtPackageFormatStore store)
    {
        return new JsonObject { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn };
    }

    /// <summary>
    /// JSON mode prints canonical text plus a newline and takes precedence over quiet; quiet prints
    /// nothing; otherwise human text gets a trailing newline. A verbose stderr line appears only in
    /// human, non-quiet, verbose mode.
    /// </summary>
    private static DramenexExtCliResult Succeed(
        DramenexExtPackageFormatStore store,
        FlagState flags,
        JsonObject document,
        string humanStdout,
        string command)
    {
        // Clone is needed because the parsed JsonDocument is disposed when the method returns.
        string canonical = DramenexExtCli.CanonicalJson(JsonNode.Parse(DramenexExtCli.CanonicalJson(document)));
        using var clone = JsonDocument.Parse(canonical);
        var json = clone.RootElement.Clone();
        string stdout = flags.Json
            ? canonical + "\n"
            : flags.Quiet
                ? ""
                : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }

        string stderr = flags.Json || flags.Quiet || !flags.Verbose
            ? ""
            : $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")} json={(flags.Json ? "true" : "false")}\n";
        return Seal(new DramenexExtCliResult(
            true,
            "ok",
            null,
            0,
            command,
            stdout,
            stderr,
            json,
            flags.Json,
            null,
            store.Storage,
            json), store);
    }

    /// <summary>
    /// Exit code comes from ExitCodes, else 1, and status is cancelled only for the cancelled code.
    /// JSON mode puts the diagnostic on stdout with empty stderr; otherwise a one-line code goes to
    /// stderr. extracted is added only when false.
    /// </summary>
    private static DramenexExtCliResult Deny(DramenexExtPackageFormatStore store, string code, string pointer, bool jsonMode, string command = null, string flag = null, bool? extracted = null)
    {
        int exit = ExitCodes.TryGetValue(code, out var parsedExit) ? parsedExit : 1;
        string status = code == "cancelled" ? "cancelled" : "failed";
        var document = new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["exitCode"] = exit,
            ["flag"] = JsonString(flag),
            ["ok"] = false,
            ["pointer"] = pointer,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
        if (extracted == false)
        {
            document["extracted"] = false;
        }

        string canonical = DramenexExtCli.CanonicalJson(JsonNode.Parse(DramenexExtCli.CanonicalJson(document)));
        using var clone = JsonDocument.Parse(canonical);
        var json = clone.RootElement.Clone();
        return Seal(new DramenexExtCliResult(
            false,
            status,
            code,
            exit,
            command,
            jsonMode ? canonical + "\n" : "",
            jsonMode ? "" : "dramenex-ext: " + code + "\n",
            json,
            jsonMode,
            pointer,
            store.Storage,
            json), store);
    }

    /// <summary>
    /// Last step for every result: joins stdout, stderr and canonical JSON and scans the whole
    /// text. Any hit replaces the result with a secret_in_cli diagnostic that has empty stdout and
    /// keeps only the command and JSON mode of the original.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtPackageFormatStore store)
    {
        string projection = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()))}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(projection) || ScanPackageText(projection) != null)
        {
            string diagnostic = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["code"] = "secret_in_cli",
                ["command"] = JsonString(null),
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["documentKind"] = "dramenex-ext-diagnostic",
                ["exitCode"] = ExitCodes["secret_in_cli"],
                ["flag"] = JsonString(null),
                ["ok"] = false,
                ["pointer"] = "/argv",
                ["status"] = "failed",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
            });
            using var document = JsonDocument.Parse(diagnostic);
            return new DramenexExtCliResult(
                false,
                "failed",
                "secret_in_cli",
                ExitCodes["secret_in_cli"],
                result.Command,
                "",
                "dramenex-ext: secret_in_cli\n",
                document.RootElement.Clone(),
                result.JsonMode,
                "/argv",
                store.Storage,
                null);
        }

        return result;
    }

    /// <summary>
    /// Exact item matches only, so --json after -- still counts and --json=x does not.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv)
    {
        return argv.Contains("--json") || argv.Contains("-j");
    }

    /// <summary>
    /// Returns the first canary code in argv order, or null.
    /// </summary>
    private static string ScanValues(IEnumerable<string> values)
    {
        foreach (string item in values)
        {
            var leak = ScanPackageText(item);
            if (leak != null)
            {
                return leak;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks strings, JSON elements, nodes and string dictionaries recursively and returns the
    /// first canary code. Numbers, booleans and other types give null; JSON object property names
    /// are not scanned, while dictionary keys are.
    /// </summary>
    private static string ScanAnswers(object value)
    {
        if (value == null)
        {
            return null;
        }

        switch (value)
        {
            case string text:
                return ScanPackageText(text);

            case JsonElement element:
                return ScanAnswers(JsonNode.Parse(element.GetRawText()));

            case JsonValue node when node.TryGetValue<string>(out var text):
                return ScanPackageText(text);

            case JsonArray array:
                foreach (JsonNode child in array)
                {
                    var leak = ScanAnswers(child);
                    if (leak != null)
                    {
                        return leak;
                    }
                }

                return null;

            case JsonObject obj:
                foreach (var pair in obj)
                {
                    var leak = ScanAnswers(pair.Value);
                    if (leak != null)
                    {
                        return leak;
                    }
                }

                return null;

            case Dictionary<string, string> dictionary:
                foreach (var pair in dictionary)
                {
                    var leak = ScanPackageText(pair.Key) ?? ScanPackageText(pair.Value);
                    if (leak != null)
                    {
                        return leak;
                    }
                }

                return null;

            default:
                return null;
        }
    }

    /// <summary>
    /// A null value gives a null node, which serializes as JSON null.
    /// </summary>
    private static JsonNode JsonString(string value)
    {
        return value == null ? JsonValue.Create((string)null) : JsonValue.Create(value);
    }

    private static JsonArray Arr(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (string item in items)
        {
            array.Add(item);
        }

        return array;
    }

    /// <summary>
    /// Counts UTF-8 bytes, not characters; sizes and limits all use this count.
    /// </summary>
    private static int Utf8Bytes(string content)
    {
        return Encoding.UTF8.GetByteCount(content);
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes as sha256: followed by 64 lowercase hex characters.
    /// </summary>
    private static string DigestOf(string content)
    {
        string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
        return "sha256:" + hex;
    }

    /// <summary>
    /// Failed compose results carry only code and pointer, and RunWrite turns them into a denial
    /// without writing files.
    /// </summary>
    private static ComposeResult FailCompose(string code, string pointer)
    {
        return new ComposeResult { Ok = false, Code = code, Pointer = pointer };
    }
}
