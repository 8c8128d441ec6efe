/*
 * Implements the "signing" subcommand of a command-line contract against an in-memory
 * DramenexExtSigningStore. Raw argv is scanned for forbidden text, parsed into flags and at most
 * two positionals, and dispatched to verbs that create, import, list, rotate and revoke Ed25519
 * test keys, sign a package produced by DramenexExtPackageFormat, or verify the signed result. The
 * store carries all shared state: key records, seeds in Secrets, virtual files, the cached
 * unsigned and signed packages, telemetry opt-in and a short invocation log. Verb outcomes are
 * built by Succeed or Deny and then pass through Seal, which swaps any result whose output trips
 * the sensitive-text scan for a blocking diagnostic. Store-based verify only finds a signature
 * after sign has cached the signed package in the same store, and ApplyDocument and
 * EvaluateFixture drive this same path from JSON fixture documents.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>Local signing and verification for extensions.</summary>
public static class DramenexExtSigning
{
    /// <summary>
    /// Contract and ContractVersion are echoed in every document, and Execute accepts no contract
    /// version other than this one, whether it comes from the flag or from the parameter.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-signing";
    /// <summary>
    /// Used as the documentKind of the help document built by HelpDocument.
    /// </summary>
    public const string HelpKind = "dramenex-ext-signing-help";
    /// <summary>
    /// Execute denies with unsupported_storage unless store.Storage equals this exact string, and
    /// every document reports it under "storage".
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Canary values: ScanSigningText fails any text that contains one of these with the code
    /// paired to it. Seal scans output the same way, so they must not reach stdout, stderr or JSON
    /// either.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4013canaryNEVER";
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4013private";

    /// <summary>
    /// Root of the virtual keystore. KeyRoot appends a key id to it, and RunSign checks whether
    /// canonical SBOM text contains it to decide the "excluded from SBOM" flags.
    /// </summary>
    public const string Prefix = "dramenex-ext://keys/";
    /// <summary>
    /// Reported only in describe's ciInjection view; slots are looked up in store.CiSlots by plain
    /// names such as "default", not by this prefix.
    /// </summary>
    public const string CiPrefix = "dramenex-ext://keys/ci/";
    /// <summary>
    /// Algorithm and Canonicalization are written into every signing payload, so changing either
    /// changes the bytes that verify rebuilds and makes earlier signatures fail with bad_signature.
    /// </summary>
    public const string Algorithm = "ed25519";
    public const string Canonicalization = "dramenex.package.canonicalization.v2";
    /// <summary>
    /// The only accepted key class. RequireTestClass also lets an absent or empty --key-class
    /// through.
    /// </summary>
    public const string KeyClass = "test";
    /// <summary>
    /// Used by create and by sign, rotate and revoke when neither --id nor --key-id is given.
    /// </summary>
    public const string DefaultKeyId = "dramenex.test.local";
    /// <summary>
    /// Fallback package id when the cached unsigned package has no string manifest id.
    /// </summary>
    public const string DefaultPackageId = "dev.example.canonical";
    /// <summary>
    /// ApplyDocument uses this when a seed document's "version" member is JSON null.
    /// </summary>
    public const string DefaultVersion = "1.0.0";
    /// <summary>
    /// The only value --vector accepts; any other value makes verify deny with invalid_usage.
    /// </summary>
    public const string VectorName = "rfc8032-1";
    public const string KeystoreKind = "os-secure-virtual";

    /// <summary>RFC 8032 section 7.1 Ed25519 test vector 1 public key (shared host/portal fixture).</summary>
    public const string Rfc8032PublicKeyB64 = "11qYAYKxCrfVS/7TyWQHOg7hcvPapiMlrwIaaPcHURo=";

    /// <summary>RFC 8032 section 7.1 Ed25519 test vector 1 signature over the empty message.</summary>
    public const string Rfc8032SignatureB64 =
        "5VZDAMNgrHKQhuLMgG6CioSHfx645dl02HPgZSJJAVVfuIIVkKM7rMYeOXAc+bRr0lv18FlbviRlUUFDjnoQCw==";

    /// <summary>
    /// Source for KnownCommands, the help listing and the "commands" arrays in documents. Each name
    /// needs a CommandHelp entry, or RenderHelp throws on the dictionary lookup.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands =
    [
        "create",
        "describe",
        "help",
        "import",
        "list",
        "revoke",
        "rotate",
        "sign",
        "verify",
    ];

    /// <summary>
    /// Reported in help and describe only. Parsing goes by LongFlags, so a new flag also needs a
    /// LongFlags entry and a SetFlag case.
    /// </summary>
    public static readonly IReadOnlyList<string> FlagNames =
    [
        "--ci-slot",
        "--contract-version",
        "--from",
        "--help",
        "--id",
        "--json",
        "--key-class",
        "--key-id",
        "--no-telemetry",
        "--package-id",
        "--publisher",
        "--quiet",
        "--source",
        "--telemetry",
        "--verbose",
        "--vector",
    ];

    /// <summary>
    /// Reported as the envelope's "fields" list. The payload itself is built from fixed members in
    /// BuildSigningPayload, not from this list.
    /// </summary>
    public static readonly IReadOnlyList<string> SignedFields = DramenexExtPackageFormat.SignedFields;

    /// <summary>
    /// Reported as keyClassAllowed by describe.
    /// </summary>
    public static readonly IReadOnlyList<string> KeyClasses = ["test"];

    /// <summary>
    /// Usage and policy denials exit 2, contract-version and storage problems exit 3,
    /// leaked-material codes exit 4, and cancellation exits 130. Deny turns any code missing from
    /// this table, such as one passed up from the package writer, into exit 1.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["production_key_forbidden"] = 2,
        ["key_not_found"] = 2,
        ["key_revoked"] = 2,
        ["key_rotated"] = 2,
        ["key_inactive"] = 2,
        ["ci_injection_missing"] = 2,
        ["bad_signature"] = 2,
        ["tampered"] = 2,
        ["unsigned"] = 2,
        ["package_not_found"] = 2,
        ["remote_publish_forbidden"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["private_key_printed"] = 4,
        ["cancelled"] = 130,
    };

    /// <summary>
    /// Ordinal, so "Sign" is not a known command.
    /// </summary>
    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    /// <summary>
    /// Decides whether an unknown long flag is echoed back in the diagnostic's "flag" member.
    /// "--bogus" is echoed, but "--Bogus" or a flag longer than 66 characters is reported as null.
    /// </summary>
    private static readonly Regex SafeFlag = new(@"^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same echo rule for single-dash tokens: "-x" is echoed, "-1" is not.
    /// </summary>
    private static readonly Regex SafeShort = new(@"^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same echo rule for unknown verbs, which appear as the diagnostic's command label only when
    /// they match.
    /// </summary>
    private static readonly Regex SafeCommand = new(@"^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Ids are "dramenex.test." (14 characters) plus a lowercase letter or digit and up to 119 more
    /// of [a-z0-9.-], so at most 134 characters in all.
    /// </summary>
    private static readonly Regex KeyIdPattern = new(@"^dramenex\.test\.[a-z0-9][a-z0-9.-]{0,119}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "production" anywhere, ignoring case, or "prod" or "live" as a whole segment bounded
    /// by '.', '-' or the ends. "team.prod" and "my-live-key" are rejected, while "prodigy" and
    /// "lively" pass.
    /// </summary>
    private static readonly Regex ProductionLike = new(
        @"production|(^|[.-])prod([.-]|$)|(^|[.-])live([.-]|$)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Fixed substrings; any occurrence, compared ordinally, makes ContainsPrivateKeyMaterial
    /// return true.
    /// </summary>
    private static readonly string[] PrivateMarkers =
    [
        "BEGIN PRIVATE KEY",
        "BEGIN OPENSSH PRIVATE",
        "BEGIN EC PRIVATE",
        "302e020100300506032b6570",
    ];

    /// <summary>
    /// One-line summaries printed by RenderHelp in Commands order.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["create"] = "Create a non-production test key in virtual OS secure storage",
        ["describe"] = "Record algorithm, envelope, canonicalization, and CI injection",
        ["help"] = "Show this help",
        ["import"] = "Import a test key from a virtual CI slot",
        ["list"] = "List public test-key records (never private material)",
        ["revoke"] = "Revoke a test key so it cannot sign",
        ["rotate"] = "Rotate a test key and retire the predecessor",
        ["sign"] = "Sign a 40-12 in-memory canonical package",
        ["verify"] = "Verify a signature envelope and report key status",
    };

    /// <summary>
    /// Help text only; it has no effect on parsing.
    /// </summary>
    private static readonly (string Flag, string Summary)[] FlagHelp =
    [
        ("--ci-slot <id>", "Virtual CI injection slot"),
        ("--from <source>", "ci"),
        ("--id <id>", "Test key id"),
        ("--key-class <class>", "Must be test"),
        ("--key-id <id>", "Key id for sign/verify/rotate/revoke"),
        ("--package-id <id>", "Package id to sign or verify"),
        ("--publisher <id>", "Publisher namespace recorded in identity"),
        ("--source <name>", "40-12 package source (files)"),
        ("--vector <name>", "Shared host/portal verification vector"),
    ];

    /// <summary>
    /// Help text for the flags every verb accepts.
    /// </summary>
    private static readonly (string Flag, string Summary)[] GlobalHelp =
    [
        ("--contract-version <n>", "Require CLI contract version"),
        ("--help, -h", "Show help"),
        ("--json, -j", "Write canonical JSON to stdout"),
        ("--no-telemetry", "Leave telemetry off"),
        ("--quiet, -q", "Suppress non-error human output"),
        ("--telemetry", "Opt in to telemetry (default: off)"),
        ("--verbose, -v", "Write extra diagnostics to stderr"),
    ];

    /// <summary>
    /// Maps each long flag to its SetFlag key. Flag true marks a boolean switch that takes no
    /// value; false marks a flag that consumes a value, either inline after '=' or as the next
    /// token.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Flag)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--id"] = ("id", false),
        ["--key-id"] = ("keyId", false),
        ["--key-class"] = ("keyClass", false),
        ["--from"] = ("from", false),
        ["--ci-slot"] = ("ciSlot", false),
        ["--package-id"] = ("packageId", false),
        ["--publisher"] = ("publisher", false),
        ["--source"] = ("source", false),
        ["--vector"] = ("vector", false),
    };

    /// <summary>
    /// Only these four single-letter switches exist, and each one sets a boolean.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };

    /// <summary>
    /// Each call returns a new store, so state from earlier calls is not visible to it.
    /// </summary>
    public static DramenexExtSigningStore CreateStore(string? storage = null) => new(storage);

    public static string KeyRoot(string keyId) => $"{Prefix}{keyId}/";

    /// <summary>
    /// Convenience overload that runs against a fresh store, so keys and packages made by one call
    /// are gone before the next.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    /// <summary>
    /// Entry point for callers that keep a store across calls, which is how sign and verify share a
    /// package.
    /// </summary>
    public static DramenexExtCliResult Run(
        DramenexExtSigningStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null argv items become empty strings, so the scanners and parser never see null.
        var argvArray = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, argvArray, cancelled, contractVersion);
        // Every result is logged, including denials and Seal replacements, as a tuple of command
        // label, ok flag, code, exit code and JSON mode.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // Keeps only the 32 most recent invocations: adding a 33rd drops the oldest at index 0.
        if (store.Invocations.Count > 32)
        {
            store.Invocations.RemoveAt(0);
        }

        return result;
    }

    /// <summary>
    /// Builds the fixed human help text; the JSON help document comes from HelpDocument.
    /// </summary>
    public static string RenderHelp()
    {
        // PadRight(12) aligns the summaries into a column, and a name of 12 or more characters
        // just pushes its summary right, since PadRight never truncates.
        var commandLines = string.Join('\n', Commands.Select(name => $"  {name.PadRight(12)}{CommandHelp[name]}"));
        var flagLines = string.Join('\n', FlagHelp.Select(item => $"  {item.Flag.PadRight(26)}{item.Summary}"));
        var globalLines = string.Join('\n', GlobalHelp.Select(item => $"  {item.Flag.PadRight(26)}{item.Summary}"));
        // The final empty entry makes the joined text end with a newline.
        return string.Join('\n',
        [
            "dramenex-ext signing - local publisher keys, signing and verification (test keys only)",
            "",
            "Usage:",
            "  dramenex-ext signing <command> [options]",
            "  dramenex-ext signing create --id dramenex.test.local",
            "  dramenex-ext signing sign --key-id dramenex.test.local",
            "  dramenex-ext signing verify",
            "",
            "Commands:",
            commandLines,
            "",
            "Signing options:",
            flagLines,
            "",
            "Global options:",
            globalLines,
            "",
            "Algorithm: ed25519",
            "Canonicalization: dramenex.package.canonicalization.v2",
            "Keystore: virtual dramenex-ext://keys/ (brokered-memory, not a host OS keystore)",
            "Test keys only. 40-01 new/pack/publish/sign stay unknown_command. No remote publish.",
            "",
        ]);
    }

    /// <summary>
    /// Returns the code of the first rule that matches, checking in order: secret canaries,
    /// private-token canaries, the host-path canary, private-key material, then the package-format
    /// scanner. Null or empty text yields null.
    /// </summary>
    public static string? ScanSigningText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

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
            || text.Contains(HostPathCanary, StringComparison.Ordinal))
        {
            return "host_path_forbidden";
        }

        if (ContainsPrivateKeyMaterial(text))
        {
            return "private_key_printed";
        }

        // Falls back to the package format's scanner, so its codes can also surface from signing
        // commands.
        return DramenexExtPackageFormat.ScanPackageText(text);
    }

    /// <summary>Build the signing payload for a package and key (payload-only).</summary>
    public static string BuildSigningPayload(JsonObject pkg, string keyId)
    {
        // A missing or non-object manifest is treated as empty, so identity and version come out
        // as JSON null instead of throwing.
        var manifest = pkg["manifest"] as JsonObject ?? new JsonObject();
        // Each permission is copied in position, and a non-string entry becomes "": ["net", 5]
        // becomes ["net", ""].
        var permissions = new JsonArray();
        if (manifest["permissions"] is JsonArray perms)
        {
            foreach (var item in perms)
            {
                permissions.Add(item is JsonValue value && value.TryGetValue<string>(out var text) ? text : "");
            }
        }

        // Only these members are signed. The package's own "signature" member is not read, so
        // attaching the envelope after signing leaves the payload unchanged, while any edit to
        // contractLock, checksums, provenance, sbom or the manifest id, publisher, version or
        // permissions changes it.
        var payload = new JsonObject
        {
            ["algorithm"] = Algorithm,
            ["canonicalization"] = Canonicalization,
            ["contracts"] = CloneNode(pkg["contractLock"]),
            ["digests"] = CloneNode(pkg["checksums"]),
            ["identity"] = new JsonObject
            {
                ["id"] = JsonString(manifest["id"] is JsonValue id && id.TryGetValue<string>(out var idText) ? idText : null),
                ["publisher"] = JsonString(manifest["publisher"] is JsonValue pub && pub.TryGetValue<string>(out var pubText) ? pubText : null),
            },
            ["keyId"] = keyId,
            ["permissions"] = permissions,
            ["provenance"] = CloneNode(pkg["provenance"]),
            ["sbom"] = CloneNode(pkg["sbom"]),
            ["version"] = JsonString(manifest["version"] is JsonValue ver && ver.TryGetValue<string>(out var verText) ? verText : null),
        };
        // RunVerify rebuilds this string from the stored package and must get the same UTF-8 bytes
        // for the signature to check.
        return DramenexExtCli.CanonicalJson(payload);
    }

    /// <summary>
    /// Checks the Ed25519 implementation against the fixed public key and signature over an empty
    /// message; true only when DramenexExtEd25519.Verify accepts them.
    /// </summary>
    public static bool VerifyRfc8032Vector()
    {
        var pub = Convert.FromBase64String(Rfc8032PublicKeyB64);
        var sig = Convert.FromBase64String(Rfc8032SignatureB64);
        return DramenexExtEd25519.Verify(pub, [], sig);
    }

    /// <summary>
    /// Runs a fixture document and compares the result with its optional "expected" object,
    /// returning the name of each member that differed. Matched is true when that list is empty,
    /// which includes the case where no "expected" object is given.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Failures, bool Matched) EvaluateFixture(
        JsonElement document,
        DramenexExtSigningStore? store = null)
    {
        // Without a caller-supplied store, each fixture starts from an empty store.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var failures = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var ok) && result.Ok != ok.GetBoolean())
            {
                failures.Add("ok");
            }

            if (expected.TryGetProperty("code", out var code))
            {
                // An expected code of JSON null or undefined means the result must have no code,
                // which is what a success has.
                var expectedCode = code.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : code.GetString();
                if (result.Code != expectedCode)
                {
                    failures.Add("code");
                }
            }

            if (expected.TryGetProperty("exitCode", out var exitCode) && result.ExitCode != exitCode.GetInt32())
            {
                failures.Add("exitCode");
            }

            if (expected.TryGetProperty("command", out var command) && result.Command != command.GetString())
            {
                failures.Add("command");
            }

            if (expected.TryGetProperty("status", out var status) && result.Status != status.GetString())
            {
                failures.Add("status");
            }

            // Stays false unless a "json" expectation is present and equal, so the stdout check
            // below applies normally when no JSON is expected.
            var jsonMatches = false;
            if (expected.TryGetProperty("json", out var jsonMember))
            {
                // Both sides are reparsed and canonicalized before the string comparison, so the
                // comparison does not depend on how the expected JSON was written.
                jsonMatches = DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)
                    == DramenexExtCli.CanonicalJson(JsonNode.Parse(jsonMember.GetRawText())!);
                if (!jsonMatches)
                {
                    failures.Add("json");
                }
            }

            // A stdout mismatch is ignored when the JSON already matched, since in JSON mode
            // stdout is that same canonical text plus a newline.
            if (expected.TryGetProperty("stdout", out var stdout)
                && result.Stdout != stdout.GetString()
                && !jsonMatches)
            {
                failures.Add("stdout");
            }
        }

        return (result, failures, failures.Count == 0);
    }

    /// <summary>
    /// Applies one fixture document to the store: a "commands" array replays nested documents in
    /// order, otherwise "seed" data is loaded and then "argv" is run.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtSigningStore store)
    {
        // Nested documents share the store, so keys created by one step are visible to the next,
        // and only the last result is returned. The outer document's own seed and argv are not
        // read in this branch.
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("commands", out var commands)
            && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var item in commands.EnumerateArray())
            {
                last = ApplyDocument(item, store);
            }

            // An empty "commands" array yields an invalid_usage denial rather than null.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        // Seed data is written into the store before argv runs, so the same document can set up a
        // CI slot and then import it.
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("seed", out var seed)
            && seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("ciSlots", out var ciSlots) && ciSlots.ValueKind == JsonValueKind.Object)
            {
                foreach (var slot in ciSlots.EnumerateObject())
                {
                    var node = slot.Value;
                    // A slot without "keyClass" is treated as the test class; one with a non-test
                    // class makes import deny with production_key_forbidden.
                    var record = new DramenexExtSigningCiSlot
                    {
                        KeyClass = node.TryGetProperty("keyClass", out var kc) ? kc.GetString() ?? KeyClass : KeyClass,
                    };
                    // Seeds are base64. Invalid base64, a non-string seed or a missing seed leaves
                    // Seed null, and RunImport then denies with ci_injection_missing because it
                    // needs exactly 32 bytes.
                    if (node.TryGetProperty("seed", out var s) && s.ValueKind == JsonValueKind.String)
                    {
                        try
                        {
                            record.Seed = Convert.FromBase64String(s.GetString() ?? "");
                        }
                        catch (FormatException)
                        {
                            record.Seed = null;
                        }
                    }

                    // A slot with the same name as an existing one replaces it.
                    store.CiSlots[slot.Name] = record;
                }
            }

            if (seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
            {
                foreach (var file in files.EnumerateObject())
                {
                    // String members are stored as their text; any other JSON value is stored as
                    // its raw JSON text.
                    store.Packages.Inputs[file.Name] = file.Value.ValueKind == JsonValueKind.String
                        ? file.Value.GetString()!
                        : file.Value.GetRawText();
                }
            }

            // A JSON null packageId or publisher clears the stored value, which EnsurePackage then
            // leaves out of the package-format argv.
            if (seed.TryGetProperty("packageId", out var pkgId))
            {
                store.Packages.PackageId = pkgId.GetString();
            }

            if (seed.TryGetProperty("version", out var ver))
            {
                store.Packages.Version = ver.GetString() ?? DramenexExtSigning.DefaultVersion;
            }

            if (seed.TryGetProperty("publisher", out var pub))
            {
                store.Packages.Publisher = pub.GetString();
            }
        }

        // A non-object document or one without an argv array runs with empty argv, which Execute
        // hands to the general CLI because the first positional is not "signing".
        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("argv", out var argvElement)
            && argvElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var token in argvElement.EnumerateArray())
            {
                argv.Add(token.GetString() ?? "");
            }
        }

        // Only a literal JSON true counts as cancelled.
        var cancelled = document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("cancelled", out var cancelledElement)
            && cancelledElement.ValueKind == JsonValueKind.True;

        // A number becomes an int and anything else is read as a string; Execute then compares
        // either form's text with ContractVersion.
        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("contractVersion", out var contractElement)
            && contractElement.ValueKind is not JsonValueKind.Null)
        {
            contractVersion = contractElement.ValueKind == JsonValueKind.Number
                ? contractElement.GetInt32()
                : contractElement.GetString();
        }

        return Run(store, argv, cancelled, contractVersion);
    }

    /// <summary>
    /// The checks run in a fixed order: sensitive-text scan of raw argv, cancellation, storage
    /// kind, parsing, delegation of non-signing commands, the quiet/verbose conflict, telemetry,
    /// contract version, help, and finally the verb.
    /// </summary>
    private static DramenexExtCliResult Execute(
        DramenexExtSigningStore store,
        string[] argv,
        bool cancelled,
        object? contractVersion)
    {
        // Every raw token is scanned, including those after "--", before any parsing, so leaked
        // material wins over cancellation and every other error.
        var bad = ScanValues(argv);
        if (bad is not null)
        {
            // Parsing has not run yet, so JSON mode is read from the raw tokens "--json" or "-j".
            return Deny(store, bad, "/argv", ArgvIncludesJson(argv));
        }

        // Cancellation is reported only when no token tripped the scan.
        if (cancelled)
        {
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        }

        if (store.Storage != DramenexExtSigning.Storage)
        {
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
        }

        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            // The parse failure keeps the flags seen before the bad token, so JSON mode depends on
            // token order; the command label prefers the verb over the command.
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, command: parsed.Verb ?? parsed.Command, flag: parsed.Flag);
        }

        // Any first positional other than "signing", including none at all, goes to the general
        // CLI with the same argv, cancellation and contract version, using the store's separate
        // Cli state.
        if (parsed.Command != "signing")
        {
            return DramenexExtCli.Run(store.Cli, argv, cancelled, contractVersion);
        }

        var flagState = parsed.FlagState;
        // Checked only for signing commands. Because of this, Succeed never sees quiet and verbose
        // together.
        if (flagState.Quiet && flagState.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flagState.Json, command: parsed.Verb ?? "signing");
        }

        // Both settings persist in the store for later calls; when both flags are given,
        // --no-telemetry is applied last and wins.
        if (flagState.Telemetry)
        {
            store.TelemetryOptIn = true;
        }

        if (flagState.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // The flag overrides the parameter. "--contract-version 01" passes the digits check in
        // ParseArgv, int.TryParse gives 1, and it is accepted; "2" or a non-numeric parameter
        // string is denied.
        var cvRaw = flagState.ContractVersion ?? contractVersion?.ToString();
        if (cvRaw is not null)
        {
            if (!int.TryParse(cvRaw, out var cv) || cv != DramenexExtSigning.ContractVersion)
            {
                return Deny(store, "unknown_contract_version", "/contractVersion", flagState.Json, command: parsed.Verb ?? "signing");
            }
        }

        // "signing" with no verb shows help, as does --help with any verb, even an unknown one.
        var verb = parsed.Verb ?? "help";
        if (flagState.Help || verb == "help")
        {
            return Succeed(store, flagState, HelpDocument(store), RenderHelp(), "help");
        }

        if (!KnownCommands.Contains(verb))
        {
            // The fifth argument is Deny's command label, so an unknown verb is echoed only when
            // it looks like a plain command name.
            return Deny(store, "unknown_command", "/argv", flagState.Json, SafeCommand.IsMatch(verb) ? verb : null);
        }

        // "help" was already handled above, so a name added to Commands without an arm here falls
        // through to invalid_usage.
        return verb switch
        {
            "describe" => RunDescribe(store, flagState),
            "create" => RunCreate(store, flagState),
            "import" => RunImport(store, flagState),
            "list" => RunList(store, flagState),
            "rotate" => RunRotate(store, flagState),
            "revoke" => RunRevoke(store, flagState),
            "sign" => RunSign(store, flagState),
            "verify" => RunVerify(store, flagState),
            _ => Deny(store, "invalid_usage", "/argv", flagState.Json, command: verb),
        };
    }

    /// <summary>
    /// Splits argv into flags and positionals, stopping at the first error. Positional 0 is the
    /// command and positional 1 is the verb.
    /// </summary>
    private static ParseResult ParseArgv(string[] argv)
    {
        var flagState = new FlagState();
        var positionals = new List<string>();

        var index = 0;
        while (index < argv.Length)
        {
            var token = argv[index];
            // Everything after "--" is positional, even tokens that start with '-'.
            if (token == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }

            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                // "--key-id=x" carries its value inline after the first '='; without '=', the
                // value is the next token.
                var equals = token.IndexOf('=');
                var key = equals == -1 ? token : token[..equals];
                var inline = equals == -1 ? null : token[(equals + 1)..];
                if (!LongFlags.TryGetValue(key, out var mapping))
                {
                    // Unknown long flags fail at once, so later tokens, including a later --json,
                    // are never seen.
                    return FailParse("unknown_flag", "/flags", flagState, positionals, SafeFlag.IsMatch(key) ? key : null);
                }

                if (mapping.Flag)
                {
                    // A boolean switch with any inline value, for example "--json=true", is
                    // reported as unknown_flag.
                    if (inline is not null)
                    {
                        return FailParse("unknown_flag", "/flags", flagState, positionals, SafeFlag.IsMatch(key) ? key : null);
                    }

                    SetFlag(flagState, mapping.Key, true);
                    index++;
                    continue;
                }

                // Without an inline value the index steps once here and once more below, so "--id
                // x" consumes both tokens.
                var value = inline ?? (index + 1 < argv.Length ? argv[index + 1] : null);
                if (inline is null)
                {
                    index++;
                }

                // A missing value at the end of argv, or a value starting with '-' such as "--id
                // -q", is invalid_usage; a real value can never begin with '-'.
                if (value is null || value.StartsWith('-'))
                {
                    return FailParse("invalid_usage", "/flags", flagState, positionals);
                }

                // Values are scanned here as well, so an inline value such as "--id=<secret>"
                // fails with the scanner's own code.
                var danger = ScanSigningText(value);
                if (danger is not null)
                {
                    return FailParse(danger, "/flags", flagState, positionals);
                }

                // Repeating a value flag keeps the last value.
                SetFlag(flagState, mapping.Key, value);
                index++;
                continue;
            }

            // Exactly two characters beginning with '-'; "--" was handled above, so this covers
            // "-h", "-j", "-q", "-v" and unknown letters.
            if (token.StartsWith('-') && token.Length == 2)
            {
                if (!ShortFlags.TryGetValue(token, out var shortKey))
                {
                    return FailParse("unknown_flag", "/flags", flagState, positionals, SafeShort.IsMatch(token) ? token : null);
                }

                SetFlag(flagState, shortKey, true);
                index++;
                continue;
            }

            // Longer single-dash tokens such as "-hj" or "-id" are not split and fail with no flag
            // echoed.
            if (token.StartsWith('-'))
            {
                return FailParse("unknown_flag", "/flags", flagState, positionals);
            }

            var bad = ScanSigningText(token);
            if (bad is not null)
            {
                return FailParse(bad, "/argv", flagState, positionals);
            }

            positionals.Add(token);
            index++;
        }

        // "signing sign extra" has three positionals and is rejected.
        if (positionals.Count > 2)
        {
            return FailParse("invalid_usage", "/argv", flagState, positionals);
        }

        // The flag value must be all ASCII digits; an empty value never reaches here because the
        // value check above fails first.
        if (flagState.ContractVersion is not null && !Regex.IsMatch(flagState.ContractVersion, @"^[0-9]+$"))
        {
            return FailParse("unknown_contract_version", "/contractVersion", flagState, positionals);
        }

        return new ParseResult(
            Ok: true,
            Code: null,
            Pointer: null,
            FlagState: flagState,
            Command: positionals.ElementAtOrDefault(0),
            Verb: positionals.ElementAtOrDefault(1),
            Flag: null);
    }

    /// <summary>
    /// Keeps the partial flag state and any positionals gathered so far. With "--json --bogus" the
    /// diagnostic is JSON on stdout, while with "--bogus --json" it is text on stderr.
    /// </summary>
    private static ParseResult FailParse(
        string code,
        string pointer,
        FlagState flagState,
        List<string> positionals,
        string? flag = null)
        => new(
            Ok: false,
            Code: code,
            Pointer: pointer,
            FlagState: flagState,
            Command: positionals.ElementAtOrDefault(0),
            Verb: positionals.ElementAtOrDefault(1),
            Flag: flag);

    /// <summary>
    /// Keys come from LongFlags and ShortFlags; an unmatched key is ignored. Booleans ignore the
    /// value, and string fields take it with "as string".
    /// </summary>
    private static void SetFlag(FlagState flagState, string key, object? value)
    {
        switch (key)
        {
            case "help":
                flagState.Help = true;
                break;
            case "json":
                flagState.Json = true;
                break;
            case "quiet":
                flagState.Quiet = true;
                break;
            case "verbose":
                flagState.Verbose = true;
                break;
            case "telemetry":
                flagState.Telemetry = true;
                break;
            case "noTelemetry":
                flagState.NoTelemetry = true;
                break;
            case "contractVersion":
                flagState.ContractVersion = value as string;
                break;
            case "id":
                flagState.Id = value as string;
                break;
            case "keyId":
                flagState.KeyId = value as string;
                break;
            case "keyClass":
                flagState.KeyClass = value as string;
                break;
            case "from":
                flagState.From = value as string;
                break;
            case "ciSlot":
                flagState.CiSlot = value as string;
                break;
            case "packageId":
                flagState.PackageId = value as string;
                break;
            case "publisher":
                flagState.Publisher = value as string;
                break;
            case "source":
                flagState.Source = value as string;
                break;
            case "vector":
                flagState.Vector = value as string;
                break;
        }
    }

    /// <summary>
    /// Reports the fixed algorithm, canonicalization, keystore, CI injection rules and flags. It
    /// reads only HttpCalls and telemetry from the store and changes nothing.
    /// </summary>
    private static DramenexExtCliResult RunDescribe(DramenexExtSigningStore store, FlagState flagState)
    {
        var document = new JsonObject
        {
            ["algorithm"] = Algorithm,
            ["canonicalization"] = Canonicalization,
            ["ciInjection"] = CiInjectionView(),
            ["command"] = "describe",
            ["commands"] = Arr(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-signing-describe",
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["flags"] = Arr(FlagNames),
            ["httpCalls"] = store.HttpCalls,
            ["keyClassAllowed"] = Arr(KeyClasses),
            ["keystore"] = KeystoreView(),
            ["ok"] = true,
            ["paths"] = PathView(),
            ["remotePublish"] = false,
            ["signedFields"] = Arr(SignedFields),
            ["spawned"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["testKeysExcludedFromArtifacts"] = true,
            ["testKeysExcludedFromSbom"] = true,
            ["vectors"] = Arr([VectorName]),
        };

        // The human line names only the algorithm and canonicalization; the full record is
        // available with --json.
        return Succeed(store, flagState, document, $"dramenex-ext signing: ed25519 {Canonicalization}\n", "describe");
    }

    /// <summary>
    /// Also used for "--help" with any verb, so help output never depends on the requested verb.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtSigningStore store)
        => new()
        {
            ["algorithm"] = Algorithm,
            ["canonicalization"] = Canonicalization,
            ["command"] = "help",
            ["commands"] = Arr(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = HelpKind,
            ["exitCode"] = 0,
            ["flags"] = Arr(FlagNames),
            ["keystore"] = KeystoreView(),
            ["ok"] = true,
            ["paths"] = PathView(),
            ["remotePublish"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["testKeysExcludedFromArtifacts"] = true,
        };

    /// <summary>
    /// Creates a key with a fresh random seed. An id that already exists is replaced, and its seed
    /// and record are overwritten.
    /// </summary>
    private static DramenexExtCliResult RunCreate(DramenexExtSigningStore store, FlagState flagState)
    {
        if (!RequireTestClass(flagState.KeyClass))
        {
            return Deny(store, "production_key_forbidden", "/flags/key-class", flagState.Json, command: "create");
        }

        // --id takes precedence over --key-id, which takes precedence over the default id; a bare
        // "alice" becomes "dramenex.test.alice".
        var idValidation = NormalizeKeyId(flagState.Id ?? flagState.KeyId ?? DefaultKeyId);
        if (!idValidation.Ok)
        {
            return Deny(store, idValidation.Code!, "/flags/id", flagState.Json, command: "create");
        }

        var (seed, publicKey) = GeneratePair();
        var record = PutKey(store, idValidation.KeyId!, seed, publicKey, predecessor: null, status: "active", source: "create");
        var payload = KeyDocument(store, "create", record, created: true, imported: false);
        return Succeed(store, flagState, payload, $"dramenex-ext signing: created {record.KeyId}\n", "create");
    }

    /// <summary>
    /// Imports a key whose seed was placed in a CI slot, deriving the public key from that seed
    /// instead of generating a new pair.
    /// </summary>
    private static DramenexExtCliResult RunImport(DramenexExtSigningStore store, FlagState flagState)
    {
        if (!RequireTestClass(flagState.KeyClass))
        {
            return Deny(store, "production_key_forbidden", "/flags/key-class", flagState.Json, command: "import");
        }

        // Only "ci" or no --from is allowed.
        if (flagState.From is not null and not "ci")
        {
            return Deny(store, "invalid_usage", "/flags/from", flagState.Json, command: "import");
        }

        // Without --ci-slot the slot named "default" is used, so a fixture must seed that name.
        var slotId = flagState.CiSlot ?? "default";
        if (!store.CiSlots.TryGetValue(slotId, out var slot))
        {
            return Deny(store, "ci_injection_missing", "/ci", flagState.Json, command: "import");
        }

        // An empty slot class is accepted as test, in the same way RequireTestClass treats an
        // empty flag.
        if (!string.IsNullOrEmpty(slot.KeyClass) && slot.KeyClass != KeyClass)
        {
            return Deny(store, "production_key_forbidden", "/ci/keyClass", flagState.Json, command: "import");
        }

        // Only a 32-byte seed is usable: null, empty or any other length is treated as missing
        // injection.
        if (slot.Seed is not { Length: 32 })
        {
            return Deny(store, "ci_injection_missing", "/ci/seed", flagState.Json, command: "import");
        }

        // Imports default to "dramenex.test.local.ci", so they do not replace the default created
        // key.
        var idValidation = NormalizeKeyId(flagState.Id ?? flagState.KeyId ?? "dramenex.test.local.ci");
        if (!idValidation.Ok)
        {
            return Deny(store, idValidation.Code!, "/flags/id", flagState.Json, command: "import");
        }

        var publicKey = Convert.ToBase64String(DramenexExtEd25519.PublicKeyFromSeed(slot.Seed));
        var record = PutKey(store, idValidation.KeyId!, slot.Seed, publicKey, predecessor: null, status: "active", source: "ci");
        var payload = KeyDocument(store, "import", record, created: false, imported: true);
        // Added after KeyDocument, so only import documents carry the slot name.
        payload["ciSlot"] = slotId;
        return Succeed(store, flagState, payload, $"dramenex-ext signing: imported {record.KeyId}\n", "import");
    }

    /// <summary>
    /// Lists public records in ordinal id order; seeds in store.Secrets are never read here.
    /// </summary>
    private static DramenexExtCliResult RunList(DramenexExtSigningStore store, FlagState flagState)
    {
        var keys = new JsonArray();
        foreach (var record in store.Records.Keys.OrderBy(item => item, StringComparer.Ordinal))
        {
            keys.Add(PublicRecord(store.Records[record]));
        }

        var document = new JsonObject
        {
            ["command"] = "list",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-signing-list",
            ["exitCode"] = 0,
            ["keyClass"] = KeyClass,
            ["keys"] = keys,
            ["ok"] = true,
            ["paths"] = PathView(),
            ["privateKeysPrinted"] = false,
            ["remotePublish"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["testKeysExcludedFromArtifacts"] = true,
            ["testKeysExcludedFromSbom"] = true,
        };

        // The count includes rotated and revoked keys, since records are never removed.
        return Succeed(store, flagState, document, $"dramenex-ext signing: {store.Records.Count} test key(s)\n", "list");
    }

    /// <summary>
    /// Marks the key rotated and creates a successor with a new random seed under the next free
    /// ".rN" id. Only revoked keys are refused; a key already marked rotated passes and gets a
    /// further successor, with its Successor overwritten.
    /// </summary>
    private static DramenexExtCliResult RunRotate(DramenexExtSigningStore store, FlagState flagState)
    {
        var lookup = FindKey(store, flagState.KeyId ?? flagState.Id ?? DefaultKeyId, flagState.Json, "rotate");
        if (!lookup.Ok)
        {
            return lookup.Result!;
        }

        var record = lookup.Record!;
        if (record.Status == "revoked")
        {
            return Deny(store, "key_revoked", "/keys/status", flagState.Json, command: "rotate");
        }

        // The public file is written again after Successor is set, so the stored public.json ends
        // up holding both the rotated status and the successor id.
        record.Status = "rotated";
        WritePublicFile(store, record);
        var nextId = NextRotatedId(store, record.KeyId);
        var (seed, publicKey) = GeneratePair();
        // The successor records its predecessor and is active; the old key keeps its seed, but
        // RunSign refuses it because of its status.
        var newRecord = PutKey(store, nextId, seed, publicKey, predecessor: record.KeyId, status: "active", source: "create");
        record.Successor = newRecord.KeyId;
        WritePublicFile(store, record);
        // The document describes the new key, with the old id added as "predecessor".
        var document = KeyDocument(store, "rotate", newRecord, created: false, imported: false);
        document["predecessor"] = record.KeyId;
        document["rotated"] = true;
        return Succeed(store, flagState, document, $"dramenex-ext signing: rotated {record.KeyId} -> {newRecord.KeyId}\n", "rotate");
    }

    /// <summary>
    /// Revokes without any status check, so revoking a rotated or an already revoked key succeeds
    /// again and simply sets the status.
    /// </summary>
    private static DramenexExtCliResult RunRevoke(DramenexExtSigningStore store, FlagState flagState)
    {
        var lookup = FindKey(store, flagState.KeyId ?? flagState.Id ?? DefaultKeyId, flagState.Json, "revoke");
        if (!lookup.Ok)
        {
            return lookup.Result!;
        }

        var record = lookup.Record!;
        record.Status = "revoked";
        WritePublicFile(store, record);
        var document = KeyDocument(store, "revoke", record, created: false, imported: false);
        document["revoked"] = true;
        return Succeed(store, flagState, document, $"dramenex-ext signing: revoked {record.KeyId}\n", "revoke");
    }

    /// <summary>
    /// Signs the package with the key's seed, caches the signed copy in the store for verify, and
    /// writes signature.json under the package root.
    /// </summary>
    private static DramenexExtCliResult RunSign(DramenexExtSigningStore store, FlagState flagState)
    {
        var lookup = FindKey(store, flagState.KeyId ?? flagState.Id ?? DefaultKeyId, flagState.Json, "sign");
        if (!lookup.Ok)
        {
            return lookup.Result!;
        }

        var record = lookup.Record!;
        // Status is checked in a fixed order: revoked, then rotated, then any other non-active
        // value, each with its own code.
        if (record.Status == "revoked")
        {
            return Deny(store, "key_revoked", "/keys/status", flagState.Json, command: "sign");
        }

        if (record.Status == "rotated")
        {
            return Deny(store, "key_rotated", "/keys/status", flagState.Json, command: "sign");
        }

        if (record.Status != "active")
        {
            return Deny(store, "key_inactive", "/keys/status", flagState.Json, command: "sign");
        }

        // The package is loaded only after the key checks pass, so a bad key never triggers a
        // package build.
        var loaded = EnsurePackage(store, flagState);
        if (!loaded.Ok)
        {
            return loaded.Result!;
        }

        // Every record made by PutKey has a matching Secrets entry, so this lookup relies on
        // records only ever being added through PutKey.
        var seed = store.Secrets[record.KeyId];
        var payload = BuildSigningPayload(loaded.Package!, record.KeyId);
        var signingInput = Encoding.UTF8.GetBytes(payload);
        // The signature covers the UTF-8 bytes of the canonical payload and is stored as
        // "ed25519:" plus its base64 text.
        var compact = DramenexExtEd25519.Sign(seed, signingInput);
        var envelope = new JsonObject
        {
            ["algorithm"] = Algorithm,
            ["canonicalization"] = Canonicalization,
            ["fields"] = Arr(SignedFields),
            ["keyClass"] = KeyClass,
            ["keyId"] = record.KeyId,
            ["payloadDigest"] = loaded.Package!["digest"]?.GetValue<string>(),
            ["publicKey"] = record.PublicKey,
            ["signature"] = $"ed25519:{Convert.ToBase64String(compact)}",
            ["signed"] = true,
        };

        // The signed package is a canonical copy of the unsigned one plus the envelope, so the
        // cached unsigned package stays unchanged and can be signed again.
        var signed = JsonNode.Parse(DramenexExtCli.CanonicalJson(loaded.Package!))!.AsObject();
        signed["signature"] = JsonNode.Parse(DramenexExtCli.CanonicalJson(envelope));
        store.SignedPackage = signed;
        store.PackageDigest = loaded.Package!["digest"]?.GetValue<string>();
        store.PackageRoot = loaded.Root;
        // The envelope file is stored under the package root, for example "<root>signature.json",
        // with a trailing newline.
        store.Files[$"{loaded.Root}signature.json"] = $"{DramenexExtCli.CanonicalJson(envelope)}\n";
        var sbomText = loaded.Package["sbom"] is { } s ? DramenexExtCli.CanonicalJson(s) : "{}";
        // True when the canonical SBOM text, or "{}" when there is no SBOM, contains no keystore
        // URI.
        var testKeysExcludedFromSbom = !sbomText.Contains(Prefix, StringComparison.Ordinal);
        var digest = loaded.Package["digest"]?.GetValue<string>();
        // Prefers the string manifest id inside the package and falls back to the id EnsurePackage
        // reported.
        var packageId = loaded.Package["manifest"] is JsonObject manifest
            && manifest["id"] is JsonValue idValue
            && idValue.TryGetValue<string>(out var idText)
                ? idText
                : loaded.PackageId;
        var document = new JsonObject
        {
            ["artifactsExcludeKeys"] = true,
            ["command"] = "sign",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["digest"] = digest,
            ["documentKind"] = "dramenex-ext-signing-sign",
            ["envelope"] = JsonNode.Parse(DramenexExtCli.CanonicalJson(envelope)),
            ["excludedFromArtifacts"] = true,
            ["excludedFromSbom"] = testKeysExcludedFromSbom,
            ["exitCode"] = 0,
            ["httpCalls"] = store.HttpCalls,
            ["keyClass"] = KeyClass,
            ["keyId"] = record.KeyId,
            ["ok"] = true,
            ["package"] = new JsonObject
            {
                ["digest"] = digest,
                ["id"] = packageId,
                ["signature"] = JsonNode.Parse(DramenexExtCli.CanonicalJson(envelope)),
            },
            ["paths"] = new JsonObject
            {
                ["cache"] = "dramenex-ext://cache/index.json",
                ["config"] = "dramenex-ext://config/user.json",
                ["keys"] = DramenexExtSigning.Prefix,
                ["package"] = loaded.Root,
            },
            ["remotePublish"] = false,
            ["root"] = loaded.Root,
            ["sbomExcludesTestKeys"] = testKeysExcludedFromSbom,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["testKeysExcludedFromArtifacts"] = true,
            ["testKeysExcludedFromSbom"] = testKeysExcludedFromSbom,
        };

        return Succeed(store, flagState, document, $"dramenex-ext signing: signed {digest}\n", "sign");
    }

    /// <summary>
    /// Either checks the fixed test vector or verifies the signature cached in the store. A
    /// successful check exits 0 whatever the key's status, and the status is reported in the
    /// document.
    /// </summary>
    private static DramenexExtCliResult RunVerify(DramenexExtSigningStore store, FlagState flagState)
    {
        // The vector path ignores the store's packages and keys entirely.
        if (flagState.Vector is not null)
        {
            if (flagState.Vector != VectorName)
            {
                return Deny(store, "invalid_usage", "/flags/vector", flagState.Json, command: "verify");
            }

            if (!VerifyRfc8032Vector())
            {
                return Deny(store, "bad_signature", "/vector", flagState.Json, command: "verify");
            }

            var vectorDocument = new JsonObject
            {
                ["algorithm"] = Algorithm,
                ["command"] = "verify",
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["documentKind"] = "dramenex-ext-signing-verify",
                ["exitCode"] = 0,
                ["keyClass"] = KeyClass,
                ["keyStatus"] = "test-vector",
                ["ok"] = true,
                ["publicKey"] = Rfc8032PublicKeyB64,
                ["remotePublish"] = false,
                ["status"] = "ok",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
                ["vector"] = VectorName,
                ["verified"] = true,
            };
            return Succeed(store, flagState, vectorDocument, $"dramenex-ext signing: verified {VectorName}\n", "verify");
        }

        // A signed package takes precedence; with only an unsigned package cached, the envelope
        // check below fails with "unsigned".
        var pkg = store.SignedPackage ?? store.UnsignedPackage;
        if (pkg is null)
        {
            return Deny(store, "package_not_found", "/package", flagState.Json, command: "verify");
        }

        // The envelope must be an object with signed == true and string "signature" and "keyId";
        // any other shape counts as unsigned.
        if (pkg["signature"] is not JsonObject envelope
            || envelope["signed"] is not JsonValue signedValue
            || !signedValue.TryGetValue<bool>(out var signed)
            || !signed
            || envelope["signature"] is not JsonValue sigValue
            || !sigValue.TryGetValue<string>(out var signatureText)
            || envelope["keyId"] is not JsonValue idValue
            || !idValue.TryGetValue<string>(out var keyId))
        {
            return Deny(store, "unsigned", "/signature", flagState.Json, command: "verify");
        }

        // The payload is rebuilt from the stored package with the envelope's key id, so changing
        // any signed member or the keyId makes the check fail.
        var payload = BuildSigningPayload(pkg, keyId);
        var signingInput = Encoding.UTF8.GetBytes(payload);
        // The "ed25519:" prefix is optional; bare base64 is accepted too.
        var compactSig = signatureText.StartsWith("ed25519:", StringComparison.Ordinal)
            ? signatureText["ed25519:".Length..]
            : signatureText;

        // The public key is taken from the local record first. The envelope's string publicKey is
        // used only when the store has no record for the key id.
        var publicKey = store.Records.TryGetValue(keyId, out var localRecord)
            ? localRecord.PublicKey
            : envelope["publicKey"] is JsonValue pkv && pkv.TryGetValue<string>(out var pkText)
                ? pkText
                : null;

        // Reached when there is no local record and the envelope has no string publicKey, or when
        // the key text is empty.
        if (string.IsNullOrEmpty(publicKey))
        {
            return Deny(store, "key_not_found", "/signature/keyId", flagState.Json, command: "verify");
        }

        // Malformed base64 in either the key or the signature counts as a bad signature instead of
        // an exception.
        var ok = false;
        try
        {
            ok = DramenexExtEd25519.Verify(
                Convert.FromBase64String(publicKey),
                signingInput,
                Convert.FromBase64String(compactSig));
        }
        catch (FormatException)
        {
            ok = false;
        }

        if (!ok)
        {
            return Deny(store, "bad_signature", "/signature", flagState.Json, command: "verify");
        }

        // A key verified only through the envelope's key reports "unknown". After "sign" and then
        // "rotate", verify still passes with the old record's key and reports status "rotated".
        var keyStatus = store.Records.TryGetValue(keyId, out var record) ? record.Status : "unknown";
        // The package's own digest is preferred; the envelope's payloadDigest is used only when
        // the package has none.
        var digest = pkg["digest"] is JsonValue digestValue && digestValue.TryGetValue<string>(out var digestText)
            ? digestText
            : envelope["payloadDigest"]?.GetValue<string>();

        // "status" is "ok" only for an active key and is otherwise the key status itself, while ok
        // stays true and the exit code stays 0.
        var document = new JsonObject
        {
            ["command"] = "verify",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["digest"] = digest,
            ["documentKind"] = "dramenex-ext-signing-verify",
            ["envelope"] = new JsonObject
            {
                ["algorithm"] = envelope["algorithm"]?.GetValue<string>(),
                ["canonicalization"] = envelope["canonicalization"]?.GetValue<string>(),
                ["fields"] = CloneNode(envelope["fields"]),
                ["keyClass"] = envelope["keyClass"]?.GetValue<string>() ?? KeyClass,
                ["keyId"] = keyId,
                ["payloadDigest"] = envelope["payloadDigest"]?.GetValue<string>(),
                ["publicKey"] = envelope["publicKey"]?.GetValue<string>(),
                ["signature"] = signatureText,
                ["signed"] = true,
            },
            ["exitCode"] = 0,
            ["keyClass"] = KeyClass,
            ["keyId"] = keyId,
            ["keyStatus"] = keyStatus,
            ["ok"] = true,
            ["remotePublish"] = false,
            ["status"] = keyStatus == "active" ? "ok" : keyStatus,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["testKeysExcludedFromArtifacts"] = true,
            ["verified"] = true,
        };

        return Succeed(store, flagState, document, $"dramenex-ext signing: verified {keyId} ({keyStatus})\n", "verify");
    }

    /// <summary>
    /// Returns the package to sign, reusing the cached unsigned package unless --package-id or
    /// --source asks for a new build.
    /// </summary>
    private static PackageLoad EnsurePackage(DramenexExtSigningStore store, FlagState flagState)
    {
        // --publisher alone does not force a rebuild, and in this path it is not recorded in
        // store.Packages either.
        if (store.UnsignedPackage is not null && flagState.PackageId is null && flagState.Source is null)
        {
            return new PackageLoad
            {
                Ok = true,
                Package = store.UnsignedPackage,
                Root = store.PackageRoot,
                PackageId = store.UnsignedPackage["manifest"] is JsonObject manifest
                    && manifest["id"] is JsonValue idValue
                    && idValue.TryGetValue<string>(out var fromManifest)
                        ? fromManifest
                        : DramenexExtSigning.DefaultPackageId,
            };
        }

        // These values are written into the shared package state, so they persist for later builds
        // in the same store.
        if (flagState.PackageId is not null)
        {
            store.Packages.PackageId = flagState.PackageId;
        }

        if (flagState.Publisher is not null)
        {
            store.Packages.Publisher = flagState.Publisher;
        }

        // Runs the package writer in JSON mode, for example "--json package-format write --source
        // files --package-id x --publisher y", with empty ids left out.
        var packFlags = new List<string>
        {
            "--json",
            "package-format",
            "write",
            "--source",
            flagState.Source ?? "files",
        };

        if (!string.IsNullOrEmpty(store.Packages.PackageId))
        {
            packFlags.Add("--package-id");
            packFlags.Add(store.Packages.PackageId);
        }

        if (!string.IsNullOrEmpty(store.Packages.Publisher))
        {
            packFlags.Add("--publisher");
            packFlags.Add(store.Packages.Publisher);
        }

        // The writer works on store.Packages, where ApplyDocument seeds input files and package
        // metadata.
        var pack = DramenexExtPackageFormat.Run(store.Packages, packFlags, false, null);
        if (!pack.Ok)
        {
            // Writer failures keep the writer's code and pointer but are always labelled as the
            // sign command, and a code missing from ExitCodes gives exit 1.
            return new PackageLoad
            {
                Ok = false,
                Result = Deny(store, pack.Code ?? "package_not_found", pack.Pointer ?? "/package", flagState.Json, command: "sign"),
            };
        }

        // The writer's JSON output must have "package", "root" and "digest" members; the package
        // is reparsed so the store holds its own node tree.
        var package = JsonNode.Parse(pack.Json.GetProperty("package").GetRawText())!.AsObject();
        var root = pack.Json.GetProperty("root").GetString();
        store.UnsignedPackage = package;
        store.PackageRoot = root;
        store.PackageDigest = pack.Json.GetProperty("digest").GetString();
        return new PackageLoad
        {
            Ok = true,
            Package = package,
            Root = root,
            PackageId = pack.Json.TryGetProperty("manifest", out var packManifest)
                && packManifest.TryGetProperty("id", out var pid)
                    ? pid.GetString()
                    : store.Packages.PackageId,
        };
    }

    /// <summary>
    /// Null, empty and "test" pass; any other class, including "Test", is refused.
    /// </summary>
    private static bool RequireTestClass(string? value) => string.IsNullOrEmpty(value) || value == KeyClass;

    /// <summary>
    /// Returns a normalized "dramenex.test.*" id or a denial code. The production check runs on the
    /// raw input before any prefix is added.
    /// </summary>
    private static (bool Ok, string? Code, string? KeyId) NormalizeKeyId(string raw)
    {
        var normalized = string.IsNullOrEmpty(raw) ? DefaultKeyId : raw;
        // "prod-key" or "team.live" gives production_key_forbidden rather than invalid_usage.
        if (ProductionLike.IsMatch(normalized))
        {
            return (false, "production_key_forbidden", null);
        }

        // A bare name gets the test prefix; "ci" becomes "dramenex.test.ci". Only the exact
        // lowercase prefix is recognised. "Dramenex.Test.x" is prefixed again, then fails the
        // pattern because of its uppercase letters.
        var candidate = normalized.StartsWith("dramenex.test.", StringComparison.Ordinal)
            ? normalized
            : $"dramenex.test.{normalized}";
        // Uppercase letters, underscores, a leading '.' or '-' after the prefix, or too long an id
        // give invalid_usage.
        if (!KeyIdPattern.IsMatch(candidate))
        {
            return (false, "invalid_usage", null);
        }

        return (true, null, candidate);
    }

    /// <summary>
    /// Normalizes the id and then looks it up; a bad id is reported at "/flags/key-id" and an
    /// unknown id at "/keys".
    /// </summary>
    private static KeyLookup FindKey(DramenexExtSigningStore store, string rawId, bool jsonMode, string command)
    {
        var normalized = NormalizeKeyId(rawId);
        if (!normalized.Ok)
        {
            return new KeyLookup
            {
                Ok = false,
                Result = Deny(store, normalized.Code!, "/flags/key-id", jsonMode, command: command),
            };
        }

        if (!store.Records.TryGetValue(normalized.KeyId!, out var record))
        {
            return new KeyLookup
            {
                Ok = false,
                Result = Deny(store, "key_not_found", "/keys", jsonMode, command: command),
            };
        }

        return new KeyLookup { Ok = true, Record = record };
    }

    /// <summary>
    /// Generates a 32-byte random seed and returns it with its base64 public key.
    /// </summary>
    private static (byte[] Seed, string PublicKey) GeneratePair()
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        var publicKey = Convert.ToBase64String(DramenexExtEd25519.PublicKeyFromSeed(seed));
        return (seed, publicKey);
    }

    /// <summary>
    /// Stores a copy of the seed in Secrets and the public record in Records under the same id,
    /// replacing any previous entry, then writes that key's public.json.
    /// </summary>
    private static DramenexExtSigningKeyRecord PutKey(
        DramenexExtSigningStore store,
        string keyId,
        byte[] seed,
        string publicKey,
        string? predecessor,
        string status,
        string source)
    {
        store.Secrets[keyId] = seed.ToArray();
        var record = new DramenexExtSigningKeyRecord
        {
            KeyId = keyId,
            PublicKey = publicKey,
            Status = status,
            Predecessor = predecessor,
            Source = source,
            Root = KeyRoot(keyId),
        };
        store.Records[keyId] = record;
        WritePublicFile(store, record);
        return record;
    }

    /// <summary>
    /// Only fields from PublicRecord go into the file, so no seed is ever written to store.Files.
    /// </summary>
    private static void WritePublicFile(DramenexExtSigningStore store, DramenexExtSigningKeyRecord record)
    {
        store.Files[$"{record.Root}public.json"] = $"{DramenexExtCli.CanonicalJson(PublicRecord(record))}\n";
    }

    /// <summary>
    /// The public view of a key: no seed, and predecessor or successor are JSON null when not set.
    /// </summary>
    private static JsonObject PublicRecord(DramenexExtSigningKeyRecord record)
        => new()
        {
            ["algorithm"] = Algorithm,
            ["excludedFromArtifacts"] = true,
            ["excludedFromSbom"] = true,
            ["keyClass"] = KeyClass,
            ["keyId"] = record.KeyId,
            ["predecessor"] = JsonString(record.Predecessor),
            ["production"] = false,
            ["publicKey"] = record.PublicKey,
            ["root"] = record.Root,
            ["status"] = record.Status,
            ["successor"] = JsonString(record.Successor),
        };

    /// <summary>
    /// Shared document for create, import, rotate and revoke; documentKind is
    /// "dramenex-ext-signing-" followed by the command name.
    /// </summary>
    private static JsonObject KeyDocument(
        DramenexExtSigningStore store,
        string command,
        DramenexExtSigningKeyRecord record,
        bool created,
        bool imported)
    {
        // The generic path view gains a "key" entry pointing at this key's root.
        var paths = PathView();
        paths["key"] = record.Root;
        return new JsonObject
        {
            ["command"] = command,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["created"] = created,
            ["documentKind"] = $"dramenex-ext-signing-{command}",
            ["excludedFromArtifacts"] = true,
            ["excludedFromSbom"] = true,
            ["exitCode"] = 0,
            ["imported"] = imported,
            ["key"] = PublicRecord(record),
            ["keyClass"] = KeyClass,
            ["keyId"] = record.KeyId,
            ["keystore"] = KeystoreView(),
            ["ok"] = true,
            ["paths"] = paths,
            ["privateKeysPrinted"] = false,
            ["production"] = false,
            ["remotePublish"] = false,
            ["root"] = record.Root,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["testKeysExcludedFromArtifacts"] = true,
            ["testKeysExcludedFromSbom"] = true,
        };
    }

    /// <summary>
    /// The first free suffix is used. For example, "dramenex.test.local" becomes
    /// "dramenex.test.local.r1", or ".r2" if ".r1" exists. Rotating ".r1" itself gives
    /// "dramenex.test.local.r1.r1".
    /// </summary>
    private static string NextRotatedId(DramenexExtSigningStore store, string currentId)
    {
        // Suffixes start at ".r1" and count up until an unused id is found.
        var counter = 1;
        var candidate = $"{currentId}.r{counter}";
        while (store.Records.ContainsKey(candidate))
        {
            counter++;
            candidate = $"{currentId}.r{counter}";
        }

        return candidate;
    }

    /// <summary>
    /// Describes the CI injection rules for describe only; import enforces them separately.
    /// </summary>
    private static JsonObject CiInjectionView()
    {
        var obj = new JsonObject();
        obj["backend"] = Storage;
        obj["printed"] = false;
        obj["remotePublish"] = false;
        obj["required"] = Arr(["keyClass=test", "never-print-private"]);
        obj["slotPrefix"] = DramenexExtSigning.CiPrefix;
        return obj;
    }

    /// <summary>
    /// The same fixed keystore description appears in help, describe and key documents.
    /// </summary>
    private static JsonObject KeystoreView()
        => new()
        {
            ["kind"] = KeystoreKind,
            ["uri"] = DramenexExtSigning.Prefix,
            ["writableHost"] = false,
        };

    private static JsonObject PathView()
        => new()
        {
            ["cache"] = "dramenex-ext://cache/index.json",
            ["config"] = "dramenex-ext://config/user.json",
            ["keys"] = DramenexExtSigning.Prefix,
            ["package"] = "dramenex-ext://package/",
        };

    /// <summary>
    /// "enabled" and "optIn" always carry the same stored value.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtSigningStore store)
        => new()
        {
            ["enabled"] = store.TelemetryOptIn,
            ["optIn"] = store.TelemetryOptIn,
        };

    /// <summary>
    /// Builds a success result from a document and human text, then passes it through Seal.
    /// </summary>
    private static DramenexExtCliResult Succeed(DramenexExtSigningStore store, FlagState flagState, JsonObject document, string humanStdout, string command)
    {
        // The document is serialized, reparsed and serialized again, so Json and stdout come from
        // the same canonical text rather than the live nodes.
        var canonical = DramenexExtCli.CanonicalJson(JsonNode.Parse(DramenexExtCli.CanonicalJson(document))!);
        // Clone lets the element be used after the parsed JsonDocument is gone.
        var element = JsonDocument.Parse(canonical).RootElement.Clone();
        // JSON mode prints the canonical document, quiet mode prints nothing, and otherwise the
        // human line is printed, always ending with a newline when not empty.
        var stdout = flagState.Json ? $"{canonical}\n" : flagState.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }

        // The verbose line goes to stderr only in human, non-quiet mode.
        var stderr = !flagState.Json && !flagState.Quiet && flagState.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")} json={(flagState.Json ? "true" : "false")}\n"
            : "";
        // Verify can report a status such as "rotated" here while Ok stays true.
        var status = document["status"] is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : "ok";
        return Seal(new DramenexExtCliResult(
            Ok: true,
            Status: status,
            Code: null,
            ExitCode: 0,
            Command: command,
            Stdout: stdout,
            Stderr: stderr,
            Json: element,
            JsonMode: flagState.Json,
            Pointer: null,
            Storage: store.Storage,
            Guest: element), store);
    }

    /// <summary>
    /// Builds a failure diagnostic. Quiet mode does not suppress it: JSON mode prints it on stdout,
    /// and otherwise a one-line code goes to stderr.
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtSigningStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null)
    {
        // Codes missing from ExitCodes exit with 1.
        var exitCode = ExitCodes.TryGetValue(code, out var exit) ? exit : 1;
        // Only "cancelled" gets its own status; every other denial is "failed".
        var status = code == "cancelled" ? "cancelled" : "failed";
        var diagnostic = new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["exitCode"] = exitCode,
            ["flag"] = JsonString(flag),
            ["httpCalls"] = store.HttpCalls,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["remotePublish"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
        var canonical = DramenexExtCli.CanonicalJson(JsonNode.Parse(DramenexExtCli.CanonicalJson(diagnostic))!);
        var element = JsonDocument.Parse(canonical).RootElement.Clone();
        var stdout = jsonMode ? $"{canonical}\n" : "";
        var stderr = jsonMode ? "" : $"dramenex-ext: {code}\n";
        return Seal(new DramenexExtCliResult(
            Ok: false,
            Status: status,
            Code: code,
            ExitCode: exitCode,
            Command: command,
            Stdout: stdout,
            Stderr: stderr,
            Json: element,
            JsonMode: jsonMode,
            Pointer: pointer,
            Storage: store.Storage,
            Guest: element), store);
    }

    /// <summary>
    /// Rescans the full output (stdout, stderr and canonical JSON) and replaces the result when
    /// anything sensitive shows up.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtSigningStore store)
    {
        // The three parts are joined with newlines so that one scan covers all of the output.
        var combined = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        var scan = ScanSigningText(combined);
        // The guest-view checks run only when the text scan found nothing, and a hit from them
        // maps to secret_in_cli.
        scan ??= DramenexExtCli.GuestViewExposesSensitiveMaterial(combined) || DramenexExtCli.GuestViewExposesSensitiveMaterial(result)
            ? "secret_in_cli"
            : null;
        if (scan is null && ContainsPrivateKeyMaterial(combined))
        {
            scan = "private_key_printed";
        }

        if (scan is not null)
        {
            // Every scan code other than private_key_printed is reported as secret_in_cli, so a
            // host-path hit in output exits 4 as secret_in_cli.
            var blocked = scan == "private_key_printed" ? "private_key_printed" : "secret_in_cli";
            var blockedDoc = new JsonObject
            {
                ["code"] = blocked,
                ["command"] = JsonString(null),
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["documentKind"] = "dramenex-ext-diagnostic",
                ["exitCode"] = ExitCodes[blocked],
                ["flag"] = JsonString(null),
                ["ok"] = false,
                ["pointer"] = "/argv",
                ["status"] = "failed",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
            };
            var canonical = DramenexExtCli.CanonicalJson(blockedDoc);
            var element = JsonDocument.Parse(canonical).RootElement.Clone();
            // The replacement drops the command label, flag and original pointer, and sets
            // Guest to null. It is returned directly, without going through Seal again.
            return new DramenexExtCliResult(
                Ok: false,
                Status: "failed",
                Code: blocked,
                ExitCode: ExitCodes[blocked],
                Command: result.Command,
                Stdout: result.JsonMode ? $"{canonical}\n" : "",
                Stderr: result.JsonMode ? "" : $"dramenex-ext: {blocked}\n",
                Json: element,
                JsonMode: result.JsonMode,
                Pointer: "/argv",
                Storage: store.Storage,
                Guest: null);
        }

        return result;
    }

    /// <summary>
    /// Used only before parsing, when flags have not yet been read.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv)
        => argv.Contains("--json") || argv.Contains("-j");

    /// <summary>
    /// Returns the first token's scan code in argv order, or null when every token is clean.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var hit = ScanSigningText(value);
            if (hit is not null)
            {
                return hit;
            }
        }

        return null;
    }

    /// <summary>
    /// True for any PrivateMarkers substring or for JSON-like "privateKey" or "secretKey" keys, and
    /// for "seed" only when a string value follows, so "seed": null does not match.
    /// </summary>
    private static bool ContainsPrivateKeyMaterial(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        if (PrivateMarkers.Any(marker => value.Contains(marker, StringComparison.Ordinal)))
        {
            return true;
        }

        return Regex.IsMatch(value, @"""privateKey""\s*:")
            || Regex.IsMatch(value, @"""secretKey""\s*:")
            || Regex.IsMatch(value, @"""seed""\s*:\s*""");
    }

    /// <summary>
    /// Copies through canonical text so the result has no parent and can be attached to a new
    /// object; null becomes a JSON null node.
    /// </summary>
    private static JsonNode CloneNode(JsonNode? node)
        => node is null ? JsonNode.Parse("null")! : JsonNode.Parse(DramenexExtCli.CanonicalJson(node))!;

    /// <summary>
    /// Gives an explicit JSON null for missing strings, so the member is still present in the
    /// document.
    /// </summary>
    private static JsonNode JsonString(string? value)
        => value is null ? JsonNode.Parse("null")! : JsonValue.Create(value);

    /// <summary>
    /// Builds a fresh JsonArray on every call, since a node can belong to only one parent.
    /// </summary>
    private static JsonArray Arr(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (var item in items)
        {
            array.Add(item);
        }

        return array;
    }

    /// <summary>
    /// Mutable flag bag filled by SetFlag; string fields stay null when the flag is not given.
    /// </summary>
    private sealed class FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public string? ContractVersion;
        public string? Id;
        public string? KeyId;
        public string? KeyClass;
        public string? From;
        public string? CiSlot;
        public string? PackageId;
        public string? Publisher;
        public string? Source;
        public string? Vector;
    }

    /// <summary>
    /// Result of EnsurePackage: on failure only Result is set; on success Package, Root and
    /// PackageId are set.
    /// </summary>
    private sealed class PackageLoad
    {
        public bool Ok;
        public DramenexExtCliResult? Result;
        public JsonObject? Package;
        public string? Root;
        public string? PackageId;
    }

    /// <summary>
    /// Result of FindKey: either a ready denial in Result or the found Record.
    /// </summary>
    private sealed class KeyLookup
    {
        public bool Ok;
        public DramenexExtCliResult? Result;
        public DramenexExtSigningKeyRecord? Record;
    }

    /// <summary>
    /// Code, Pointer and Flag are set only on failure; Command and Verb are the first two
    /// positionals when present.
    /// </summary>
    private readonly record struct ParseResult(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState FlagState,
        string? Command,
        string? Verb,
        string? Flag);
}
