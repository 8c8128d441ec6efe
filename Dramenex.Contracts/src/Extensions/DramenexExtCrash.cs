/*
 * Runs an offline, in-memory crash-report command. Argv is scanned for secrets, tokens, host paths
 * and email-like text, parsed into flag state and checked in a fixed order. The result is a help
 * document, a synthetic report, or a failure document. Every result is built by Succeed or Deny
 * and then passes through Seal, which rescans the rendered output and swaps in a minimal failure
 * if anything sensitive appears. A DramenexExtCrashStore carries the state shared between calls:
 * seeded projects, archived files, the telemetry opt-in, an invocation log, and the neighbouring
 * CLI, profile and diagnostics state that a report queries. Fixture documents drive the same path
 * through ApplyDocument and EvaluateFixture.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>Deterministic virtual <c>dramenex-ext crash</c> CLI — synthetic, offline, no guest execution.</summary>
public static class DramenexExtCrash
{
  /// <summary>
  /// The contract name is echoed into every document, and ContractVersion is the only version
  /// Execute accepts, whether it comes from the --contract-version flag or from the caller.
  /// </summary>
  public const string Contract = "dramenex.extensions.cli";
  public const int ContractVersion = 1;
  public const string Kind = "dramenex-ext-crash";
  /// <summary>
  /// Execute denies with unsupported_storage unless the store's Storage equals this value exactly.
  /// </summary>
  public const string Storage = "brokered-memory";
  /// <summary>
  /// ScanText matches these four canaries literally, on top of its general patterns, and each maps
  /// to its own failure code: secret_in_cli, host_path_forbidden, private_token_forbidden and
  /// pii_forbidden.
  /// </summary>
  public const string SecretCanary = "sk_live_dramenex4510canaryNEVER";
  public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
  public const string PrivateTokenCanary = "ntcmd_dramenex4510private";
  public const string PiiCanary = "ada.dramenex4510@example.com";
  /// <summary>
  /// CrashRoot and CrashArchiveRoot append a package id and a trailing slash to Prefix and
  /// ArchivePrefix. ParseLocator accepts locators under Prefix, ProjectPrefix and ProfilePrefix.
  /// </summary>
  public const string Prefix = "dramenex-ext://crash/";
  public const string ArchivePrefix = "dramenex-ext://crash/archive/";
  public const string RemediationPrefix = "dramenex-ext://crash/remediation/";
  public const string DocumentKind = "dramenex-ext-crash";
  public const string HelpKind = "dramenex-ext-crash-help";
  public const string DefaultId = "dev.example.skill";
  public const string Schema = "dramenex.ext.crash.v1";
  public const string ProjectPrefix = "dramenex-ext://project/";
  public const string ProfilePrefix = "dramenex-ext://profile/";

  /// <summary>
  /// ComposeDiagnostics parses these fixed diagnostics requests and applies them to the store's
  /// diagnostics state on every report, open first and then export.
  /// </summary>
  private const string DiagnosticsOpenJson =
    "{\"command\":\"open\",\"principal\":{\"accountId\":\"acct.notes\",\"applicationId\":\"app.dramenex-code\",\"packageId\":\"dev.example.notes\",\"contributionId\":\"inbox\",\"instanceId\":\"inst.default\",\"digest\":\"sha256:aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa\"},\"catalog\":[{\"packageId\":\"dev.example.notes\",\"digest\":\"sha256:aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa\",\"status\":\"available\"}],\"actor\":{\"actorId\":\"host.desktop\",\"kind\":\"host\",\"accountId\":\"acct.notes\"},\"now\":1,\"grants\":[{\"permissionId\":\"storage.read\",\"status\":\"granted\",\"family\":\"storage\"}]}";

  private const string DiagnosticsExportJson =
    "{\"command\":\"export\",\"principal\":{\"accountId\":\"acct.notes\",\"applicationId\":\"app.dramenex-code\",\"packageId\":\"dev.example.notes\",\"contributionId\":\"inbox\",\"instanceId\":\"inst.default\",\"digest\":\"sha256:aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa\"},\"catalog\":[{\"packageId\":\"dev.example.notes\",\"digest\":\"sha256:aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa\",\"status\":\"available\"}],\"actor\":{\"actorId\":\"ops.ada\",\"kind\":\"operator\"},\"reason\":\"Export notes\",\"now\":20}";

  /// <summary>
  /// Commands and FlagNames are only published in the help document. Execute dispatches on help,
  /// report and archive, and the LongFlags and ShortFlags tables are what ParseArgv actually
  /// recognises.
  /// </summary>
  public static readonly IReadOnlyList<string> Commands = new[] { "help", "report", "archive" };
  public static readonly IReadOnlyList<string> FlagNames = new[]
  {
    "--archive",
    "--consent",
    "--contract-version",
    "--help",
    "--id",
    "--issue",
    "--json",
    "--no-telemetry",
    "--project",
    "--quiet",
    "--telemetry",
    "--upload",
    "--verbose",
  };
  /// <summary>
  /// These codes get a remediation URI in failure documents, in the report's failures list and in
  /// its remediation map. Every entry must also be a key of ExitCodes, because CommonFailuresView
  /// indexes that table directly.
  /// </summary>
  public static readonly IReadOnlyList<string> CommonFailures = new[]
  {
    "host_path_forbidden",
    "issue_consent_required",
    "pii_forbidden",
    "private_token_forbidden",
    "quiet_verbose_conflict",
    "secret_in_cli",
    "unknown_flag",
    "upload_consent_required",
  };

  /// <summary>
  /// Usage errors exit with 2, version and storage problems with 3, and leaked sensitive material
  /// with 4. Seal also indexes this table for its replacement code, and codes missing here fall
  /// back through ExitCodeFor.
  /// </summary>
  public static readonly IReadOnlyDictionary<string, int> ExitCodes =
    new Dictionary<string, int>(StringComparer.Ordinal)
    {
      ["ok"] = 0,
      ["unknown_command"] = 2,
      ["unknown_flag"] = 2,
      ["invalid_usage"] = 2,
      ["quiet_verbose_conflict"] = 2,
      ["unknown_project"] = 2,
      ["upload_consent_required"] = 2,
      ["issue_consent_required"] = 2,
      ["unknown_contract_version"] = 3,
      ["unsupported_storage"] = 3,
      ["secret_in_cli"] = 4,
      ["host_path_forbidden"] = 4,
      ["private_token_forbidden"] = 4,
      ["pii_forbidden"] = 4,
      ["cancelled"] = 130,
    };

  /// <summary>
  /// A bare package id is a lowercase letter or digit followed by 1 to 127 lowercase letters,
  /// digits, dots or hyphens, so 2 to 128 characters in total; "a" alone fails.
  /// </summary>
  private static readonly Regex PackageId = new(
    "^[a-z0-9][a-z0-9.-]{1,127}$",
    RegexOptions.Compiled | RegexOptions.CultureInvariant);

  /// <summary>
  /// SafeFlag and SafeShort decide whether an unknown flag's text may be echoed into the failure
  /// document's flag field. "--Token" contains an uppercase letter, fails, and is reported with a
  /// null flag.
  /// </summary>
  private static readonly Regex SafeFlag = new(
    "^--[a-z][a-z0-9-]{0,63}$",
    RegexOptions.Compiled | RegexOptions.CultureInvariant);

  private static readonly Regex SafeShort = new(
    "^-[A-Za-z]$",
    RegexOptions.Compiled | RegexOptions.CultureInvariant);

  private static readonly Regex HostPath = new(
    "(?:^[A-Za-z]:[\\\\/])|" +
    "(?:^\\\\\\\\)|" +
    "(?:^file://)|" +
    "(?:^~(?:/|$))|" +
    "(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|" +
    "(?:[\\\\/]Users[\\\\/])|" +
    "(?:[\\\\/]\\.dramenex[\\\\/])",
    RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  /// <summary>
  /// Token prefixes and a bearer scheme followed by whitespace count wherever they appear in the
  /// text, in any letter case.
  /// </summary>
  private static readonly Regex PrivateToken = new(
    "ntcmd_|github_pat_|bearer\\s+",
    RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  /// <summary>
  /// Live and test key prefixes are reported as secret_in_cli, and so are PEM private-key headers
  /// matched by PemMaterial.
  /// </summary>
  private static readonly Regex SecretMaterial = new(
    "sk_live_|sk_test_",
    RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  private static readonly Regex PemMaterial = new(
    "BEGIN [A-Z ]*PRIVATE KEY",
    RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  private static readonly Regex Email = new(
    "[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,}",
    RegexOptions.Compiled | RegexOptions.CultureInvariant);

  /// <summary>
  /// Maps each long flag to its FlagState key and to whether it is a switch. Switches reject an
  /// inline "=value"; value flags take their value inline or from the next argument.
  /// </summary>
  private static readonly IReadOnlyDictionary<string, (string Key, bool Boolean)> LongFlags =
    new Dictionary<string, (string Key, bool Boolean)>(StringComparer.Ordinal)
    {
      ["--help"] = ("help", true),
      ["--json"] = ("json", true),
      ["--quiet"] = ("quiet", true),
      ["--verbose"] = ("verbose", true),
      ["--telemetry"] = ("telemetry", true),
      ["--no-telemetry"] = ("noTelemetry", true),
      ["--archive"] = ("archive", true),
      ["--upload"] = ("upload", true),
      ["--issue"] = ("issue", true),
      ["--consent"] = ("consent", true),
      ["--contract-version"] = ("contractVersion", false),
      ["--project"] = ("project", false),
      ["--id"] = ("id", false),
    };

  /// <summary>
  /// Only these four single-letter forms exist, and each one sets a switch.
  /// </summary>
  private static readonly IReadOnlyDictionary<string, string> ShortFlags =
    new Dictionary<string, string>(StringComparer.Ordinal)
    {
      ["-h"] = "help",
      ["-j"] = "json",
      ["-q"] = "quiet",
      ["-v"] = "verbose",
    };


  /// <summary>
  /// Execute later compares the returned store's Storage with the Storage constant before doing
  /// anything else.
  /// </summary>
  public static DramenexExtCrashStore CreateStore(string? storage = null)
  {
    return new DramenexExtCrashStore(storage);
  }

  public static string CrashRoot(string packageId)
  {
    return Prefix + packageId + "/";
  }

  public static string CrashArchiveRoot(string packageId)
  {
    return ArchivePrefix + packageId + "/";
  }

  public static string RemediationPointer(string code)
  {
    return RemediationPrefix + code;
  }

  /// <summary>
  /// The lines are joined with '\n' and have no final newline; Succeed adds one when this text goes
  /// to stdout.
  /// </summary>
  public static string RenderHelp()
  {
    string[] lines =
    {
      "dramenex-ext crash - redacted developer crash diagnostics",
      "",
      "Usage:",
      "  dramenex-ext crash report [--json] [--project dramenex-ext://crash/<id>/]",
      "  dramenex-ext crash archive [--json]",
      "  dramenex-ext crash report [--json] [--archive]",
      "  dramenex-ext crash report --upload --consent",
      "  dramenex-ext crash report --issue --consent",
      "",
      "Commands:",
      "  help     Show this help",
      "  report   Write a redacted crash/build diagnostic report (default)",
      "  archive  Persist an in-memory support archive (dramenex-ext://crash/archive/)",
      "",
      "Reports are synthetic. They are not live sidecar or wasm traces.",
      "Upload and issue creation require --consent and never leave process memory.",
      "crossMachineComparable is false. windowsWslCrashIdentity is false.",
    };
    return string.Join('\n', lines);
  }

  /// <summary>
  /// Builds a new store for this one call, so nothing seeded, archived or opted into outlives the
  /// call.
  /// </summary>
  public static DramenexExtCliResult Run(
    IEnumerable<string> argv,
    bool cancelled = false,
    object? contractVersion = null,
    string? storage = null)
  {
    DramenexExtCrashStore store = CreateStore(storage);
    return Run(store, argv, cancelled, contractVersion);
  }

  /// <summary>
  /// Null argv items become empty strings. Each result is appended to the store's invocation log,
  /// which keeps the most recent 32 entries by dropping the oldest whenever an add goes over the
  /// limit.
  /// </summary>
  public static DramenexExtCliResult Run(
    DramenexExtCrashStore store,
    IEnumerable<string> argv,
    bool cancelled = false,
    object? contractVersion = null)
  {
    string[] args = argv.Select(item => item ?? "").ToArray();
    DramenexExtCliResult result = Execute(store, args, cancelled, contractVersion);
    store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
    if (store.Invocations.Count > 32)
    {
      store.Invocations.RemoveAt(0);
    }
    return result;
  }

  /// <summary>
  /// Runs a fixture through ApplyDocument and compares only the fields present under "expected".
  /// Comparable is true when the mismatch list is empty, which includes the case where there is no
  /// expected object at all.
  /// </summary>
  public static (DramenexExtCliResult Result, IReadOnlyList<string> Fields, bool Comparable) EvaluateFixture(
    JsonElement document,
    DramenexExtCrashStore? store = null)
  {
    store ??= CreateStore();
    DramenexExtCliResult result = ApplyDocument(document, store);
    List<string> mismatches = new List<string>();
    if (document.TryGetProperty("expected", out JsonElement expected)
        && expected.ValueKind == JsonValueKind.Object)
    {
      if (expected.TryGetProperty("ok", out JsonElement okExpected)
          && result.Ok != okExpected.GetBoolean())
      {
        mismatches.Add("ok");
      }

      if (expected.TryGetProperty("code", out JsonElement codeExpected))
      {
        // An expected JSON null matches a successful result, because Succeed leaves Code null.
        string? expectedCode =
          codeExpected.ValueKind == JsonValueKind.Null ? null : codeExpected.GetString();
        if (result.Code != expectedCode)
        {
          mismatches.Add("code");
        }
      }

      if (expected.TryGetProperty("exitCode", out JsonElement exitExpected)
          && result.ExitCode != exitExpected.GetInt32())
      {
        mismatches.Add("exitCode");
      }

      if (expected.TryGetProperty("command", out JsonElement commandExpected)
          && result.Command != commandExpected.GetString())
      {
        mismatches.Add("command");
      }

      if (expected.TryGetProperty("status", out JsonElement statusExpected)
          && result.Status != statusExpected.GetString())
      {
        mismatches.Add("status");
      }

      bool jsonCompared = false;
      // Both sides go through DramenexExtCli.CanonicalJson before the string comparison.
      // jsonCompared is true only when an expected json exists and matches.
      if (expected.TryGetProperty("json", out JsonElement jsonExpected))
      {
        jsonCompared =
          DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)
          == DramenexExtCli.CanonicalJson(JsonNode.Parse(jsonExpected.GetRawText())!);
        if (!jsonCompared)
        {
          mismatches.Add("json");
        }
      }

      // A stdout difference is ignored once the JSON matched. It is recorded when there is no
      // expected json or when the json already differed.
      if (expected.TryGetProperty("stdout", out JsonElement stdoutExpected)
          && result.Stdout != stdoutExpected.GetString()
          && !jsonCompared)
      {
        mismatches.Add("stdout");
      }
    }

    return (result, mismatches, mismatches.Count == 0);
  }

  /// <summary>
  /// A "commands" array is replayed step by step against the same store, so seeds, archives and
  /// telemetry choices carry into later steps. Only the last result is returned. An empty array
  /// yields an invalid_usage failure in non-JSON mode. Other top-level keys are ignored when
  /// "commands" is present.
  /// </summary>
  public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtCrashStore store)
  {
    if (document.ValueKind == JsonValueKind.Object
        && document.TryGetProperty("commands", out JsonElement commands)
        && commands.ValueKind == JsonValueKind.Array)
    {
      DramenexExtCliResult? last = null;
      foreach (JsonElement step in commands.EnumerateArray())
      {
        last = ApplyDocument(step, store);
      }
      return last ?? Deny(store, "invalid_usage", "/argv", false);
    }

    // Seeded projects are normalised and replace any existing project with the same id before argv
    // runs.
    if (document.ValueKind == JsonValueKind.Object
        && document.TryGetProperty("seed", out JsonElement seed)
        && seed.ValueKind == JsonValueKind.Object
        && seed.TryGetProperty("projects", out JsonElement projects)
        && projects.ValueKind == JsonValueKind.Object)
    {
      foreach (JsonProperty prop in projects.EnumerateObject())
      {
        store.Projects[prop.Name] = NormalizeProject(prop.Name, prop.Value);
      }
    }

    List<string> argv = new();
    if (document.ValueKind == JsonValueKind.Object
        && document.TryGetProperty("argv", out JsonElement argvEl)
        && argvEl.ValueKind == JsonValueKind.Array)
    {
      foreach (JsonElement item in argvEl.EnumerateArray())
      {
        // JSON null items become empty strings, which later parse as an empty positional command.
        argv.Add(item.GetString() ?? "");
      }
    }

    // Only a literal JSON true cancels; the string "true" or the number 1 does not.
    bool cancelled =
      document.ValueKind == JsonValueKind.Object
      && document.TryGetProperty("cancelled", out JsonElement cancelEl)
      && cancelEl.ValueKind == JsonValueKind.True;

    object? contractVersion = null;
    if (document.ValueKind == JsonValueKind.Object
        && document.TryGetProperty("contractVersion", out JsonElement cve))
    {
      // A numeric version is read as an int; any other value is read as a string and parsed later
      // by Execute.
      contractVersion = cve.ValueKind == JsonValueKind.Number
        ? cve.GetInt32()
        : cve.GetString();
    }

    return Run(store, argv, cancelled, contractVersion);
  }

  /// <summary>
  /// Exposes the same classification that is applied to argv tokens, flag values, project contents
  /// and rendered output.
  /// </summary>
  public static string? ScanCrashText(string value)
  {
    return ScanText(value);
  }

  /// <summary>
  /// NormalizeProject receives an undefined JsonElement here, so the default project has no files,
  /// a root derived from DefaultId and the "declarative" support tier.
  /// </summary>
  public static Dictionary<string, CrashProject> DefaultProjects()
  {
    return new Dictionary<string, CrashProject>(StringComparer.Ordinal)
    {
      [DefaultId] = NormalizeProject(DefaultId, default),
    };
  }

  private static DramenexExtCliResult Execute(
    DramenexExtCrashStore store,
    string[] argv,
    bool cancelled,
    object? contractVersion)
  {
    string? leak = ScanValues(argv);
    if (leak is not null)
    {
      // These denials happen before parsing, so JSON mode is inferred only from the exact tokens
      // "--json" and "-j".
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

    Parsed parsed = ParseArgv(argv);
    if (!parsed.Ok)
    {
      return Deny(
        store,
        parsed.Code!,
        parsed.Pointer!,
        parsed.State.Json,
        parsed.Command,
        parsed.Flag);
    }

    FlagState state = parsed.State;
    if (state.Quiet && state.Verbose)
    {
      return Deny(store, "quiet_verbose_conflict", "/flags", state.Json, parsed.Command);
    }

    // The telemetry choice is stored on the store and persists across calls, even if a later check
    // in this call denies it. When both flags are given, --no-telemetry is applied last and wins.
    if (state.Telemetry)
    {
      store.TelemetryOptIn = true;
    }

    if (state.NoTelemetry)
    {
      store.TelemetryOptIn = false;
    }

    // A --contract-version flag overrides the caller's value. An int is compared directly;
    // anything else is parsed from its text, so "1" passes while "v1" becomes int.MinValue and
    // fails.
    object? directive = state.ContractVersion ?? contractVersion;
    if (directive is not null)
    {
      int version = directive is int number
        ? number
        : int.TryParse(directive.ToString(), out int parsedVersion) ? parsedVersion : int.MinValue;
      if (version != ContractVersion)
      {
        return Deny(store, "unknown_contract_version", "/contractVersion", state.Json, parsed.Command);
      }
    }

    // Consent is checked only after the version, and upload before issue, so "--upload --issue"
    // without --consent reports upload_consent_required.
    if (state.Upload && !state.Consent)
    {
      return Deny(store, "upload_consent_required", "/flags/upload", state.Json, parsed.Command);
    }

    if (state.Issue && !state.Consent)
    {
      return Deny(store, "issue_consent_required", "/flags/issue", state.Json, parsed.Command);
    }

    string command = parsed.Command!;
    // --help wins over any positional command, so "archive --help" returns help and archives
    // nothing.
    if (state.Help || command == "help")
    {
      return Succeed(store, state, HelpDocument(store), RenderHelp(), "help");
    }

    // Both "archive" and "report --archive" persist the report and print the archive line on
    // stdout, but the second still reports its command as "report".
    if (command == "report" || command == "archive")
    {
      bool archive = command == "archive" || state.Archive;
      return Report(store, state, archive, command == "archive" ? "archive" : "report");
    }

    // Any other positional ends here as unknown_command, including an empty string that came from
    // a null argv item.
    return Deny(store, "unknown_command", "/argv", state.Json, command);
  }

  /// <summary>
  /// Resolves and scans the project first, then queries the neighbouring tools and builds the whole
  /// document. The document is scanned twice: once for every string value, and once through
  /// ExtensionDiagnostics on a reparsed copy. Only after both scans pass is anything written to the
  /// store's files.
  /// </summary>
  private static DramenexExtCliResult Report(
    DramenexExtCrashStore store,
    FlagState state,
    bool archive,
    string command)
  {
    (bool targetOk, string? targetCode, string? targetPointer, CrashProject? project) =
      ResolveTarget(store, state);
    if (!targetOk || project is null)
    {
      return Deny(store, targetCode!, targetPointer!, state.Json, command);
    }

    (string Code, string Pointer)? leak = ScanProject(project);
    if (leak is not null)
    {
      return Deny(store, leak.Value.Code, leak.Value.Pointer, state.Json, command);
    }

    JsonObject composed = ComposeNeighbors(store);
    JsonObject report = ReportDocument(store, project, state, composed, archive, command);
    string? textLeak = ScanAnswers(report);
    if (textLeak is not null)
    {
      return Deny(store, textLeak, "/report", state.Json, command);
    }

    using (JsonDocument reportDoc = JsonDocument.Parse(report.ToJsonString()))
    {
      if (ExtensionDiagnostics.GuestViewExposesSensitiveMaterial(reportDoc.RootElement))
      {
        return Deny(store, "secret_in_cli", "/report", state.Json, command);
      }
    }

    if (archive)
    {
      string archiveUri = CrashArchiveRoot(project.Id) + "report.json";
      store.Files[archiveUri] = DramenexExtCli.CanonicalJson(report);
    }

    string stdout = archive
      ? $"dramenex-ext crash: {project.Id} archive {CrashArchiveRoot(project.Id)} (in-memory; not uploaded)\n"
      : "dramenex-ext crash: " + project.Id + " (redacted developer diagnostics; not live sidecar)\n";
    return Succeed(store, state, report, stdout, command);
  }

  /// <summary>
  /// Most fields are fixed literals declaring that the report is synthetic and that nothing live
  /// ran. The parts that vary are the project, the consent flags, telemetry, the archive view and
  /// the composed neighbour results. issueCreated and uploadConsented are true only when the
  /// matching flag came together with --consent.
  /// </summary>
  private static JsonObject ReportDocument(
    DramenexExtCrashStore store,
    CrashProject project,
    FlagState state,
    JsonObject composed,
    bool archive,
    string command)
  {
    bool uploadConsented = state.Upload && state.Consent;
    bool issueConsented = state.Issue && state.Consent;

    JsonObject document = new JsonObject
    {
      ["archive"] = ArchiveView(project.Id, archive),
      ["command"] = command,
      ["commandLogs"] = CommandLogsView(),
      ["component"] = ComponentView(project),
      ["compose"] = composed,
      ["consent"] = new JsonObject
      {
        ["issue"] = state.Consent && state.Issue,
        ["required"] = true,
        ["upload"] = state.Consent && state.Upload,
      },
      ["contract"] = Contract,
      ["contractVersion"] = 1,
      ["crossMachineComparable"] = false,
      ["documentKind"] = Kind,
      ["environment"] = EnvironmentView(),
      ["errorCodes"] = ErrorCodeCatalog(),
      ["executedGuest"] = false,
      ["exitCode"] = 0,
      ["failures"] = CommonFailuresView(),
      ["handshake"] = new JsonObject
      {
        ["event"] = "handshake",
        ["liveSidecar"] = false,
        ["liveWasm"] = false,
        ["plane"] = "host",
        ["status"] = "fixture",
        ["synthetic"] = true,
      },
      ["hostIssue"] = false,
      ["hostUpload"] = false,
      ["issueCreated"] = issueConsented,
      ["liveComponent"] = false,
      ["liveSidecar"] = false,
      ["liveWasm"] = false,
      ["ok"] = true,
      ["packageId"] = project.Id,
      ["remediation"] = RemediationMap(),
      ["root"] = project.Root,
      ["schema"] = Schema,
      ["spawn"] = false,
      ["status"] = "ok",
      ["storage"] = Storage,
      ["telemetry"] = TelemetryView(store),
      ["toolchain"] = ToolchainView(),
      ["trap"] = new JsonObject
      {
        ["event"] = "trap",
        ["executedGuest"] = false,
        ["liveSidecar"] = false,
        ["plane"] = "sidecar",
        ["signal"] = "none",
        ["spawn"] = false,
        ["synthetic"] = true,
      },
      ["uploadConsented"] = uploadConsented,
      ["windowsWslCrashIdentity"] = false,
    };
    return document;
  }

  /// <summary>
  /// Runs the thin CLI commands against the store's CLI state and the profile command against its
  /// profile state. Only their ok flags, codes and a few booleans are kept, never their output
  /// text. BoolProperty yields false for a field that is missing or not literally true.
  /// </summary>
  private static JsonObject ComposeNeighbors(DramenexExtCrashStore store)
  {
    DramenexExtCliResult doctor = DramenexExtCli.Run(store.Cli, new[] { "--json", "doctor" });
    DramenexExtCliResult check = DramenexExtCli.Run(store.Cli, new[] { "--json", "check" });
    DramenexExtCliResult createNew = DramenexExtCli.Run(store.Cli, new[] { "new" });
    DramenexExtCliResult inspect = DramenexExtCli.Run(store.Cli, new[] { "inspect" });
    DramenexExtCliResult profile = DramenexExtCli.Run(store.Cli, new[] { "profile" });
    DramenexExtCliResult dev = DramenexExtCli.Run(store.Cli, new[] { "dev" });
    DramenexExtCliResult profileCommand =
      DramenexExtProfile.Run(store.Profile, new[] { "--json", "profile" });

    JsonObject diagnostics = ComposeDiagnostics(store);
    return new JsonObject
    {
      ["diagnostics"] = diagnostics,
      ["profile"] = new JsonObject
      {
        ["crossMachineComparable"] = BoolProperty(profileCommand.Json, "crossMachineComparable"),
        ["executedGuest"] = BoolProperty(profileCommand.Json, "executedGuest"),
        ["liveSidecar"] = BoolProperty(profileCommand.Json, "liveSidecar"),
        ["liveWasm"] = BoolProperty(profileCommand.Json, "liveWasm"),
        ["ok"] = profileCommand.Ok,
        ["spawn"] = BoolProperty(profileCommand.Json, "spawn"),
      },
      ["thinCheck"] = new JsonObject
      {
        ["code"] = JsonString(check.Code),
        ["ok"] = check.Ok,
      },
      ["thinDev"] = JsonString(dev.Code),
      ["thinDoctor"] = new JsonObject
      {
        ["code"] = JsonString(doctor.Code),
        ["ok"] = doctor.Ok,
      },
      ["thinInspect"] = JsonString(inspect.Code),
      ["thinNew"] = JsonString(createNew.Code),
      ["thinProfile"] = JsonString(profile.Code),
    };
  }

  /// <summary>
  /// Applies open before export on every call, against the same diagnostics state held by the
  /// store. "bundle" is true only when the export returns a bundleId starting with "extbundle_".
  /// "redacted" needs both the guest view and the bundle to pass the sensitive-material check, and
  /// an absent view is passed as null. "ok" needs both calls to succeed.
  /// </summary>
  private static JsonObject ComposeDiagnostics(DramenexExtCrashStore store)
  {
    using JsonDocument open = JsonDocument.Parse(DiagnosticsOpenJson);
    ExtensionDiagnosticsResult openResult = store.Diagnostics.Apply(open.RootElement);
    using JsonDocument exportDoc = JsonDocument.Parse(DiagnosticsExportJson);
    ExtensionDiagnosticsResult exportResult = store.Diagnostics.Apply(exportDoc.RootElement);
    bool exportGuestRedacted =
      !ExtensionDiagnostics.GuestViewExposesSensitiveMaterial(
        exportResult.Guest is { } guest ? guest : (JsonElement?)null)
      && !ExtensionDiagnostics.GuestViewExposesSensitiveMaterial(
        exportResult.Bundle is { } bundle ? bundle : (JsonElement?)null);
    string? bundleId = null;
    if (exportResult.Bundle is { } export
        && export.ValueKind == JsonValueKind.Object
        && export.TryGetProperty("bundleId", out JsonElement bundleIdProp))
    {
      bundleId = bundleIdProp.GetString();
    }

    return new JsonObject
    {
      ["bundle"] = bundleId?.StartsWith("extbundle_", StringComparison.Ordinal) == true,
      ["liveSidecar"] = false,
      ["ok"] = openResult.Ok && exportResult.Ok,
      ["redacted"] = exportGuestRedacted,
      ["storage"] = Storage,
      ["uploaded"] = false,
    };
  }

  /// <summary>
  /// The roots are constant URIs. Telemetry shows the store's current opt-in, including a toggle
  /// given in this same call, since Execute applies toggles before dispatch.
  /// </summary>
  private static JsonObject HelpDocument(DramenexExtCrashStore store)
  {
    JsonObject document = new JsonObject
    {
      ["command"] = "help",
      ["commands"] = ToArray(Commands),
      ["contract"] = Contract,
      ["contractVersion"] = 1,
      ["crossMachineComparable"] = false,
      ["documentKind"] = HelpKind,
      ["errorCodes"] = ErrorCodeCatalog(),
      ["executedGuest"] = false,
      ["exitCode"] = 0,
      ["flags"] = ToArray(FlagNames),
      ["liveComponent"] = false,
      ["liveSidecar"] = false,
      ["liveWasm"] = false,
      ["ok"] = true,
      ["roots"] = new JsonObject
      {
        ["archive"] = ArchivePrefix,
        ["cache"] = "dramenex-ext://cache/index.json",
        ["config"] = "dramenex-ext://config/user.json",
        ["crash"] = Prefix,
        ["remediation"] = RemediationPrefix,
      },
      ["schema"] = Schema,
      ["spawn"] = false,
      ["status"] = "ok",
      ["storage"] = Storage,
      ["telemetry"] = TelemetryView(store),
      ["windowsWslCrashIdentity"] = false,
    };
    return document;
  }

  /// <summary>
  /// --project takes priority over --id, which takes priority over DefaultId. A well-formed id that
  /// is not in the store gives unknown_project at /flags/project, whichever flag supplied it.
  /// </summary>
  private static (bool Ok, string? Code, string? Pointer, CrashProject? Project) ResolveTarget(
    DramenexExtCrashStore store,
    FlagState state)
  {
    (bool ok, string? code, string? pointer, string? id) located =
      ParseLocator(state.Project ?? state.Id ?? DefaultId);
    if (!located.ok)
    {
      return (false, located.code, located.pointer, null);
    }

    if (!store.Projects.TryGetValue(located.id!, out CrashProject? project))
    {
      return (false, "unknown_project", "/flags/project", null);
    }

    return (true, null, null, project);
  }

  private static (bool Ok, string? Code, string? Pointer, string? Id) ParseLocator(string raw)
  {
    // The locator is scanned before any prefix handling, so a leaking value reports its own
    // failure code.
    string? secret = ScanText(raw);
    if (secret is not null)
    {
      return (false, secret, "/flags", null);
    }

    if (raw.StartsWith(Prefix, StringComparison.Ordinal))
    {
      string id = raw[Prefix.Length..].TrimEnd('/');
      return !PackageId.IsMatch(id)
        ? (false, "unknown_project", "/flags", null)
        : (true, null, null, id);
    }

    if (raw.StartsWith(ProfilePrefix, StringComparison.Ordinal)
        || raw.StartsWith(ProjectPrefix, StringComparison.Ordinal))
    {
      // The two prefixes do not overlap, so this choice only decides how many characters to strip.
      string? prefix = raw.StartsWith(ProfilePrefix, StringComparison.Ordinal)
        ? ProfilePrefix
        : ProjectPrefix;
      string id = raw[prefix!.Length..].TrimEnd('/');
      return !PackageId.IsMatch(id)
        ? (false, "unknown_project", "/flags", null)
        : (true, null, null, id);
    }

    if (raw.StartsWith("dramenex-ext://", StringComparison.Ordinal))
    {
      return (false, "invalid_usage", "/flags", null);
    }

    // A bare id must match PackageId; "Dev.Example" fails on its uppercase letters and gives
    // invalid_usage.
    if (LooksLikeHostPath(raw) || !PackageId.IsMatch(raw))
    {
      return (
        false,
        LooksLikeHostPath(raw) ? "host_path_forbidden" : "invalid_usage",
        "/flags",
        null);
    }

    return (true, null, null, raw);
  }

  /// <summary>
  /// Walks argv once, filling a FlagState and collecting positionals; tokens after "--" are taken
  /// as positionals without flag handling. A leading "crash" positional is dropped, at most one
  /// positional may remain, and none at all means "report". A failure names the first positional
  /// seen so far, or "report" if there is none.
  /// </summary>
  private static Parsed ParseArgv(string[] argv)
  {
    FlagState state = new();
    List<string> positional = new();

    for (int i = 0; i < argv.Length; i++)
    {
      string arg = argv[i];
      if (arg == "--")
      {
        positional.AddRange(argv.Skip(i + 1));
        break;
      }

      if (arg.StartsWith("--", StringComparison.Ordinal))
      {
        // Splits at the first '=' only, so "--id=a=b" gives the name "--id" and the value "a=b".
        int eq = arg.IndexOf('=');
        string name = eq == -1 ? arg : arg[..eq];
        string? inline = eq == -1 ? null : arg[(eq + 1)..];
        if (!LongFlags.TryGetValue(name, out (string Key, bool Boolean) spec))
        {
          return Fail(
            "unknown_flag",
            "/flags",
            state,
            positional.FirstOrDefault() ?? "report",
            SafeFlag.IsMatch(name) ? name : null);
        }

        if (spec.Boolean)
        {
          if (inline is not null)
          {
            return Fail(
              "unknown_flag",
              "/flags",
              state,
              positional.FirstOrDefault() ?? "report",
              SafeFlag.IsMatch(name) ? name : null);
          }

          SetFlag(ref state, spec.Key, true, null);
          continue;
        }

        // A value that starts with '-' is rejected, so "--id --json" is invalid_usage rather than
        // an id of "--json". A trailing "--id" with nothing after it is invalid_usage too.
        string? valueArg = inline
          ?? (i + 1 < argv.Length ? argv[i + 1] : null);
        if (inline is null)
        {
          i++;
        }

        if (valueArg is null || valueArg.StartsWith('-'))
        {
          return Fail(
            "invalid_usage",
            "/flags",
            state,
            positional.FirstOrDefault() ?? "report");
        }

        // Each value is scanned before it is stored. A repeated value flag keeps its last value.
        string? valueLeak = ScanText(valueArg);
        if (valueLeak is not null)
        {
          return Fail(valueLeak, "/flags", state, positional.FirstOrDefault() ?? "report");
        }

        SetFlag(ref state, spec.Key, false, valueArg);
        continue;
      }

      // Two-character tokens that start with '-' are short flags. "-x" is unknown_flag and is
      // echoed because it matches SafeShort; "-1" is unknown_flag with a null flag.
      if (arg.StartsWith('-') && arg.Length == 2)
      {
        if (!ShortFlags.TryGetValue(arg, out string? key))
        {
          return Fail(
            "unknown_flag",
            "/flags",
            state,
            positional.FirstOrDefault() ?? "report",
            SafeShort.IsMatch(arg) ? arg : null);
        }

        SetFlag(ref state, key, true, null);
        continue;
      }

      // Longer single-dash tokens such as "-json", and a lone "-", are unknown flags and are never
      // echoed.
      if (arg.StartsWith('-'))
      {
        return Fail("unknown_flag", "/flags", state, positional.FirstOrDefault() ?? "report");
      }

      string? leak = ScanText(arg);
      if (leak is not null)
      {
        return Fail(leak, "/argv", state, positional.FirstOrDefault() ?? "report");
      }

      positional.Add(arg);
    }

    // "crash report" and "report" are equivalent. "crash crash" leaves "crash" as the command,
    // which Execute rejects as unknown_command.
    if (positional.Count > 0 && positional[0] == "crash")
    {
      positional.RemoveAt(0);
    }

    // "report archive" is invalid_usage, with the command reported as "report".
    if (positional.Count > 1)
    {
      return Fail("invalid_usage", "/argv", state, positional[0]);
    }

    return new Parsed(true, null, null, state, positional.FirstOrDefault() ?? "report", null);
  }

  /// <summary>
  /// Switches are only ever set to true, so repeating one changes nothing and none can be cleared
  /// within a call. Value keys store the given string, and unknown keys are ignored.
  /// </summary>
  private static void SetFlag(ref FlagState state, string key, bool boolean, string? value)
  {
    switch (key)
    {
      case "help":
        state.Help = true;
        break;
      case "json":
        state.Json = true;
        break;
      case "quiet":
        state.Quiet = true;
        break;
      case "verbose":
        state.Verbose = true;
        break;
      case "telemetry":
        state.Telemetry = true;
        break;
      case "noTelemetry":
        state.NoTelemetry = true;
        break;
      case "archive":
        state.Archive = true;
        break;
      case "upload":
        state.Upload = true;
        break;
      case "issue":
        state.Issue = true;
        break;
      case "consent":
        state.Consent = true;
        break;
      case "contractVersion":
        state.ContractVersion = value;
        break;
      case "project":
        state.Project = value;
        break;
      case "id":
        state.Id = value;
        break;
    }
  }

  private static Parsed Fail(
    string code,
    string pointer,
    FlagState state,
    string command,
    string? flag = null)
  {
    return new Parsed(false, code, pointer, state, command, flag);
  }

  /// <summary>
  /// The document is canonicalised once and reparsed, and Clone keeps the JsonElement valid after
  /// the JsonDocument is disposed. Stdout is the JSON plus a newline in JSON mode, empty when
  /// quiet, and otherwise the human text with one trailing newline added if it is missing.
  /// </summary>
  private static DramenexExtCliResult Succeed(
    DramenexExtCrashStore store,
    FlagState state,
    JsonObject document,
    string humanStdout,
    string command)
  {
    string rendered = DramenexExtCli.CanonicalJson(document);
    using JsonDocument doc = JsonDocument.Parse(rendered);
    JsonElement json = doc.RootElement.Clone();
    bool jsonMode = state.Json;
    string stdout = jsonMode
      ? rendered + "\n"
      : state.Quiet
        ? ""
        : humanStdout.Length == 0 || humanStdout.EndsWith('\n')
          ? humanStdout
          : humanStdout + "\n";
    // Stderr carries the verbose line only outside JSON and quiet modes, for example
    // "dramenex-ext: verbose command=report telemetry=off".
    string stderr = jsonMode || state.Quiet || !state.Verbose
      ? ""
      : $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n";
    DramenexExtCliResult result = new(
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
      json);
    return Seal(result, store);
  }

  private static DramenexExtCliResult Deny(
    DramenexExtCrashStore store,
    string code,
    string pointer,
    bool jsonMode,
    string? command = null,
    string? flag = null)
  {
    // The exit code is looked up in this table, then in DramenexExtCli.ExitCodes, and defaults to
    // 1. The status is "cancelled" only for the cancelled code.
    int exit = ExitCodeFor(code);
    // Only CommonFailures codes get a remediation URI. In JSON mode the document goes to stdout
    // and stderr stays empty; otherwise stdout is empty and stderr gets "dramenex-ext: " followed
    // by the code.
    string status = code == "cancelled" ? "cancelled" : "failed";
    JsonObject invalid = new JsonObject
    {
      ["code"] = code,
      ["command"] = JsonString(command),
      ["contract"] = Contract,
      ["contractVersion"] = 1,
      ["crossMachineComparable"] = false,
      ["documentKind"] = "dramenex-ext-diagnostic",
      ["executedGuest"] = false,
      ["exitCode"] = exit,
      ["flag"] = JsonString(flag),
      ["liveComponent"] = false,
      ["liveSidecar"] = false,
      ["liveWasm"] = false,
      ["ok"] = false,
      ["pointer"] = pointer,
      ["remediation"] = CommonFailures.Contains(code) ? RemediationPointer(code) : null,
      ["spawn"] = false,
      ["status"] = status,
      ["storage"] = Storage,
      ["telemetry"] = TelemetryView(store),
      ["windowsWslCrashIdentity"] = false,
    };
    string rendered = DramenexExtCli.CanonicalJson(invalid);
    using JsonDocument doc = JsonDocument.Parse(rendered);
    JsonElement json = doc.RootElement.Clone();
    DramenexExtCliResult result = new(
      false,
      status,
      code,
      exit,
      command,
      jsonMode ? rendered + "\n" : "",
      jsonMode ? "" : "dramenex-ext: " + code + "\n",
      json,
      jsonMode,
      pointer,
      store.Storage,
      json);
    return Seal(result, store);
  }

  /// <summary>
  /// Every result passes through here. Stdout, stderr and the canonical JSON are joined and checked
  /// by ScanText and DramenexExtCli, then the JSON alone is checked by ExtensionDiagnostics. On a
  /// hit the result is replaced by a minimal failure that keeps only the command name and the
  /// JSON-mode flag. Its JSON names no command or flag, points at /argv and lists no remediation,
  /// and its stdout stays empty even in JSON mode.
  /// </summary>
  private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtCrashStore store)
  {
    string output = result.Stdout + "\n" + result.Stderr + "\n"
      + DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!);
    string? secretLeak = ScanText(output);
    secretLeak ??= DramenexExtCli.GuestViewExposesSensitiveMaterial(output)
                    || DramenexExtCli.GuestViewExposesSensitiveMaterial(result)
      ? "secret_in_cli"
      : null;
    secretLeak ??= ExtensionDiagnostics.GuestViewExposesSensitiveMaterial(result.Json)
      ? "secret_in_cli"
      : null;
    if (secretLeak is not null)
    {
      // Codes from ScanText pass through unchanged, and the checks that return only a boolean
      // become secret_in_cli. All four possible codes are keys of ExitCodes, so the indexer
      // lookups below succeed.
      string safe = secretLeak is "pii_forbidden"
                       || secretLeak is "host_path_forbidden"
                       || secretLeak is "private_token_forbidden"
        ? secretLeak
        : "secret_in_cli";
      string invalidJson =
        DramenexExtCli.CanonicalJson(new JsonObject
        {
          ["code"] = safe,
          ["command"] = JsonString(null),
          ["contract"] = Contract,
          ["contractVersion"] = 1,
          ["crossMachineComparable"] = false,
          ["documentKind"] = "dramenex-ext-diagnostic",
          ["executedGuest"] = false,
          ["exitCode"] = ExitCodes[safe],
          ["flag"] = JsonString(null),
          ["liveComponent"] = false,
          ["liveSidecar"] = false,
          ["liveWasm"] = false,
          ["ok"] = false,
          ["pointer"] = "/argv",
          ["spawn"] = false,
          ["status"] = "failed",
          ["storage"] = Storage,
          ["telemetry"] = TelemetryView(store),
          ["windowsWslCrashIdentity"] = false,
        });
      using JsonDocument doc = JsonDocument.Parse(invalidJson);
      JsonElement json = doc.RootElement.Clone();
      return new DramenexExtCliResult(
        false,
        "failed",
        safe,
        ExitCodes[safe],
        result.Command,
        "",
        "dramenex-ext: " + safe + "\n",
        json,
        result.JsonMode,
        "/argv",
        store.Storage,
        null);
    }

    return result;
  }

  /// <summary>
  /// enabled and optIn always carry the same value.
  /// </summary>
  private static JsonObject TelemetryView(DramenexExtCrashStore store)
  {
    return new JsonObject
    {
      ["enabled"] = store.TelemetryOptIn,
      ["optIn"] = store.TelemetryOptIn,
    };
  }

  /// <summary>
  /// These are constants, not read from the process environment, so this section is identical on
  /// every machine.
  /// </summary>
  private static JsonObject EnvironmentView()
  {
    return new JsonObject
    {
      ["LANG"] = "C",
      ["SOURCE_DATE_EPOCH"] = "0",
      ["TZ"] = "UTC",
      ["network"] = "offline",
      ["os"] = "contract-virtual",
      ["rid"] = "contract-virtual",
    };
  }

  private static JsonObject ToolchainView()
  {
    return new JsonObject
    {
      ["cli"] = "dramenex-ext",
      ["contract"] = Contract,
      ["contractVersion"] = 1,
      ["runtime"] = Storage,
      ["sidecar"] = false,
      ["wasm"] = false,
    };
  }

  /// <summary>
  /// The uri is null when not archiving; otherwise it equals the key that Report writes.
  /// </summary>
  private static JsonObject ArchiveView(string packageId, bool present)
  {
    return new JsonObject
    {
      ["inMemory"] = true,
      ["present"] = present,
      ["root"] = ArchivePrefix,
      ["uploaded"] = false,
      ["uri"] = present ? CrashArchiveRoot(packageId) + "report.json" : null,
    };
  }

  /// <summary>
  /// A fixed list, not derived from the neighbour runs, so its codes stay the same whatever
  /// ComposeNeighbors returns.
  /// </summary>
  private static JsonArray CommandLogsView()
  {
    return new JsonArray
    {
      new JsonObject
      {
        ["command"] = "doctor",
        ["redacted"] = true,
        ["source"] = "dramenex-ext",
      },
      new JsonObject
      {
        ["command"] = "check",
        ["redacted"] = true,
        ["source"] = "dramenex-ext",
      },
      new JsonObject
      {
        ["code"] = "unknown_command",
        ["command"] = "new",
        ["redacted"] = true,
        ["source"] = "dramenex-ext",
      },
      new JsonObject
      {
        ["code"] = "unknown_command",
        ["command"] = "inspect",
        ["redacted"] = true,
        ["source"] = "dramenex-ext",
      },
      new JsonObject
      {
        ["code"] = "unknown_command",
        ["command"] = "profile",
        ["redacted"] = true,
        ["source"] = "dramenex-ext",
      },
      new JsonObject
      {
        ["code"] = "unknown_command",
        ["command"] = "dev",
        ["redacted"] = true,
        ["source"] = "dramenex-ext",
      },
      new JsonObject
      {
        ["command"] = "profile",
        ["redacted"] = true,
        ["source"] = "dramenex-ext-profile",
        ["synthetic"] = true,
      },
      new JsonObject
      {
        ["command"] = "export",
        ["redacted"] = true,
        ["source"] = "diagnostics",
        ["synthetic"] = true,
      },
    };
  }

  /// <summary>
  /// The version is fixed; the root and the support tier come from the project.
  /// </summary>
  private static JsonObject ComponentView(CrashProject project)
  {
    return new JsonObject
    {
      ["id"] = project.Id,
      ["kind"] = "extension",
      ["root"] = project.Root,
      ["supportTier"] = project.SupportTier,
      ["synthetic"] = true,
      ["version"] = "0.1.0",
    };
  }

  /// <summary>
  /// Lists every exit-code entry except "ok" in ordinal order, 14 in all, from "cancelled" with 130
  /// to "upload_consent_required" with 2.
  /// </summary>
  private static JsonArray ErrorCodeCatalog()
  {
    JsonArray values = new();
    foreach (string code in ExitCodes.Keys.Where(item => item != "ok").OrderBy(item => item, StringComparer.Ordinal))
    {
      values.Add(new JsonObject
      {
        ["code"] = code,
        ["exitCode"] = ExitCodes[code],
      });
    }

    return values;
  }

  /// <summary>
  /// Follows the declared order of CommonFailures rather than sorting it.
  /// </summary>
  private static JsonArray CommonFailuresView()
  {
    JsonArray values = new();
    foreach (string code in CommonFailures)
    {
      values.Add(new JsonObject
      {
        ["code"] = code,
        ["exitCode"] = ExitCodes[code],
        ["remediation"] = RemediationPointer(code),
      });
    }

    return values;
  }

  /// <summary>
  /// One key per common failure, each mapping to its remediation URI.
  /// </summary>
  private static JsonObject RemediationMap()
  {
    JsonObject map = new();
    foreach (string code in CommonFailures)
    {
      map[code] = RemediationPointer(code);
    }

    return map;
  }

  /// <summary>
  /// For example, "cancelled" gives 130, and a code found in neither table gives 1.
  /// </summary>
  private static int ExitCodeFor(string code)
  {
    return ExitCodes.TryGetValue(code, out int exit) ? exit : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);
  }

  /// <summary>
  /// Matches exact tokens only; "--json=1" is not detected here.
  /// </summary>
  private static bool ArgvIncludesJson(IEnumerable<string> argv)
  {
    return argv.Contains("--json") || argv.Contains("-j");
  }

  /// <summary>
  /// The first leaking value in argv order decides the code.
  /// </summary>
  private static string? ScanValues(IEnumerable<string> values)
  {
    foreach (string value in values)
    {
      string? leak = ScanText(value);
      if (leak is not null)
      {
        return leak;
      }
    }

    return null;
  }

  /// <summary>
  /// Walks the node depth-first and scans only string values; property names, numbers and booleans
  /// are skipped. The first hit in document order is returned.
  /// </summary>
  private static string? ScanAnswers(JsonNode? value)
  {
    if (value is null)
    {
      return null;
    }

    if (value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out string? text))
    {
      return ScanText(text);
    }

    if (value is JsonArray array)
    {
      foreach (JsonNode? item in array)
      {
        if (ScanAnswers(item) is { } hit)
        {
          return hit;
        }
      }

      return null;
    }

    if (value is JsonObject obj)
    {
      foreach (KeyValuePair<string, JsonNode?> kv in obj)
      {
        if (ScanAnswers(kv.Value) is { } hit)
        {
          return hit;
        }
      }
    }

    return null;
  }

  private static (string Code, string Pointer)? ScanProject(CrashProject project)
  {
    foreach (string text in new[] { project.Id, project.Root, project.SupportTier })
    {
      string? leak = ScanText(text);
      if (leak is not null)
      {
        return (leak, "/project");
      }
    }

    foreach ((string uri, string text) in project.Files)
    {
      if (!uri.StartsWith("dramenex-ext://", StringComparison.Ordinal))
      {
        return ("host_path_forbidden", "/tree");
      }

      string? leak = ScanText(uri) ?? ScanText(text);
      if (leak is not null)
      {
        return (leak, "/project");
      }
    }

    return null;
  }

  /// <summary>
  /// Checks run in a fixed order: secrets, private tokens, host paths, email-like text, then
  /// DramenexExtCli's check. Text holding both a key prefix and an email therefore reports
  /// secret_in_cli. Null or empty text returns null.
  /// </summary>
  private static string? ScanText(string text)
  {
    if (string.IsNullOrEmpty(text))
    {
      return null;
    }

    if (text.Contains(SecretCanary, StringComparison.Ordinal)
        || SecretMaterial.IsMatch(text)
        || PemMaterial.IsMatch(text))
    {
      return "secret_in_cli";
    }

    if (text.Contains(PrivateTokenCanary, StringComparison.Ordinal)
        || PrivateToken.IsMatch(text))
    {
      return "private_token_forbidden";
    }

    if (text.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(text))
    {
      return "host_path_forbidden";
    }

    if (text.Contains(PiiCanary, StringComparison.Ordinal) || Email.IsMatch(text))
    {
      return "pii_forbidden";
    }

    if (DramenexExtCli.GuestViewExposesSensitiveMaterial(text))
    {
      return "secret_in_cli";
    }

    return null;
  }

  private static bool LooksLikeHostPath(string value)
  {
    if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal))
    {
      return false;
    }

    if (Regex.IsMatch(value, "^https?://", RegexOptions.IgnoreCase))
    {
      return false;
    }

    return HostPath.IsMatch(value) || Regex.IsMatch(value, "^[A-Za-z]:\\\\");
  }

  private static bool BoolProperty(JsonElement json, string name)
  {
    return json.ValueKind == JsonValueKind.Object
      && json.TryGetProperty(name, out JsonElement value)
      && value.ValueKind == JsonValueKind.True;
  }

  private static JsonArray ToArray(IEnumerable<string> values)
  {
    JsonArray array = new();
    foreach (string value in values)
    {
      array.Add(value);
    }

    return array;
  }

  /// <summary>
  /// A null value becomes a JSON null property instead of leaving the key out.
  /// </summary>
  private static JsonNode? JsonString(string? value)
  {
    return value is null ? null : JsonValue.Create(value);
  }

  /// <summary>
  /// String file contents are stored as they are, and other values as their raw JSON text, so 42
  /// becomes "42". A missing or null supportTier becomes "declarative". The root is always derived
  /// from the id and cannot be set by the input.
  /// </summary>
  private static CrashProject NormalizeProject(string id, JsonElement input)
  {
    Dictionary<string, string> files = new(StringComparer.Ordinal);
    if (input.ValueKind == JsonValueKind.Object
        && input.TryGetProperty("files", out JsonElement filesEl)
        && filesEl.ValueKind == JsonValueKind.Object)
    {
      foreach (JsonProperty prop in filesEl.EnumerateObject())
      {
        files[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
          ? prop.Value.GetString() ?? ""
          : prop.Value.GetRawText();
      }
    }

    CrashProject project = new()
    {
      Id = id,
      Root = CrashRoot(id),
    };
    project.SupportTier = input.ValueKind == JsonValueKind.Object
      && input.TryGetProperty("supportTier", out JsonElement tierEl)
      ? tierEl.GetString() ?? "declarative"
      : "declarative";
    project.Files = files;
    return project;
  }

  /// <summary>
  /// Command is filled on failure as well, so the denial can name it. Flag is set only for unknown
  /// flags that pass SafeFlag or SafeShort.
  /// </summary>
  private readonly record struct Parsed(
    bool Ok,
    string? Code,
    string? Pointer,
    FlagState State,
    string? Command,
    string? Flag);

  /// <summary>
  /// A mutable struct that ParseArgv passes by ref to SetFlag and that is copied by value into
  /// Parsed when parsing ends.
  /// </summary>
  private struct FlagState
  {
    public bool Help;
    public bool Json;
    public bool Quiet;
    public bool Verbose;
    public bool Telemetry;
    public bool NoTelemetry;
    public bool Archive;
    public bool Upload;
    public bool Issue;
    public bool Consent;
    /// <summary>
    /// Kept as text; Execute parses it when it checks the version.
    /// </summary>
    public string? ContractVersion;
    public string? Project;
    public string? Id;
  }
}
