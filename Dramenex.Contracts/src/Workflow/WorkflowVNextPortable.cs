/*
 * Defines the portable export format for workflows: a signed envelope, how it is packed into a
 * bounded archive of named JSON files, and the checks run on both. Canonicalize produces one
 * key-sorted JSON text per value, and ContentHashOf, SignCanonical and VerifySignature all work on
 * that text, so documents that differ only in property order or whitespace hash and sign the same.
 * The validators append WorkflowDiagnostic errors to a list the caller owns instead of returning a
 * result. Throughout, ScanLeak rejects secret-looking strings, host paths and value-copy fields
 * anywhere in the content. PackArchive splits an envelope's payload into the fixed file set that
 * ValidatePortableArchive accepts; CollectPlaceholders lists the secret handles and resources a
 * document references; SemanticDiff reports per-path changes between two documents.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextPortable
{
    /// <summary>
    /// The validators compare incoming values against these: an envelope, archive or manifest whose
    /// contract, contractVersion, recordKind, algorithm or mediaType differs from them gets an
    /// error.
    /// </summary>
    public const string Contract = "dramenex.workflow.vnext.portable";
    public const int ContractVersion = 1;
    public const string Kind = "workflow-portable-envelope";
    public const string ArchiveKind = "workflow-portable-archive";
    public const string DocumentKind = "workflow-portable-document";
    public const string MediaType = "application/vnd.dramenex.workflow.portable+json";
    public const string EventType = "dramenex.workflow.vnext.portable.updated";
    /// <summary>
    /// Marker string: LooksLikeSecret reports any text containing it as a secret before its
    /// heuristic checks run.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex2513canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string Algorithm = "hmac-sha256";
    public const string HashPrefix = "sha256:";
    public const string DemoKeyId = "wk_portable_demo";
    /// <summary>
    /// Hex-encoded HMAC key paired with DemoKeyId. It must stay valid even-length hex because
    /// SignCanonical decodes it with Convert.FromHexString.
    /// </summary>
    public const string DemoKeyHex = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    public const string EtagPrefix = "W/\"portable:";
    /// <summary>
    /// Archive bounds, in entries and UTF-8 bytes as SizeOf counts them: 131072 is 128 KiB per file
    /// and 262144 is 256 KiB for the sum of all entries.
    /// </summary>
    public const int MaxArchiveFiles = 16;
    public const int MaxFileBytes = 131072;
    public const int MaxArchiveBytes = 262144;
    /// <summary>
    /// IsMaliciousPath accepts only these entry names, matched exactly and case-sensitively.
    /// PackArchive writes them in this same order.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedArchivePaths =
    [
        "envelope.json", "manifest.json", "definition.json", "modules.json", "tests.json",
        "placeholders.json", "repository.json",
    ];
    private static readonly HashSet<string> AllowedPathSet = new(AllowedArchivePaths, StringComparer.Ordinal);
    /// <summary>
    /// ScanLeak rejects these property names outright when they hold a string. The match is
    /// case-sensitive, so "Token" is not caught by name and is only checked by its content.
    /// </summary>
    private static readonly HashSet<string> ValueCopyKeys = new(StringComparer.Ordinal)
    {
        "value", "plaintext", "raw", "secret", "token", "password", "credential", "authorization",
    };
    /// <summary>
    /// One or more letters, digits, dots, underscores, colons or hyphens. CollectPlaceholders uses
    /// it to accept handle and id strings.
    /// </summary>
    private static readonly Regex HandlePattern = new("^[A-Za-z0-9._:-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SlugPattern = new("^[A-Za-z0-9][A-Za-z0-9_.-]{0,79}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly 64 lowercase hex digits, the shape of a hex-encoded SHA-256 or HMAC-SHA256 value.
    /// </summary>
    private static readonly Regex Hex64 = new("^[a-f0-9]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HostPath = new(@"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Each null argument falls back to a fixed demo account, application or profile. seed and now
    /// pass unchanged to the WorkflowVNextPortableStore constructor.
    /// </summary>
    public static WorkflowVNextPortableStore CreateStore(
        string? accountId = null,
        string? applicationId = null,
        string? profile = null,
        bool seed = true,
        long now = 2513000) =>
        new(accountId ?? "acc_demo", applicationId ?? "app.dramenex-workflow-designer", profile ?? "workflow-designer", seed, now);

    /// <summary>
    /// Checks run in order and the first match wins. Null or empty is never a secret; after that
    /// come the canary marker, then the WorkflowVNextAttenuation heuristics, then the plaintext
    /// checks of WorkflowVNextInputs.
    /// </summary>
    public static bool LooksLikeSecret(string? value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        if (value.Contains(SecretCanary, StringComparison.Ordinal)) return true;
        if (WorkflowVNextAttenuation.LooksLikeSecret(value)) return true;
        return WorkflowVNextInputs.LooksLikePlaintextSecret(value);
    }

    public static bool LooksLikeHostPath(string? value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return false;
        if (value.Contains(HostPathCanary, StringComparison.Ordinal)) return true;
        if (HostPath.IsMatch(value)) return true;
        return Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    public static string CanonicalJson(JsonElement value) => Canonicalize(value);

    /// <summary>
    /// Hashes the UTF-8 bytes of the canonical text, so {"b":1,"a":2} and {"a":2, "b":1} give the
    /// same result: "sha256:" followed by 64 lowercase hex digits.
    /// </summary>
    public static string ContentHashOf(JsonElement value) =>
        HashPrefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Canonicalize(value)))).ToLowerInvariant();

    /// <summary>
    /// The key string is decoded to bytes; Convert.FromHexString throws FormatException on odd
    /// length or non-hex characters. The result is the HMAC-SHA256 of the UTF-8 payload as 64
    /// lowercase hex digits, the shape Hex64 demands in VerifySignature.
    /// </summary>
    public static string SignCanonical(string canonicalPayload, string keyHex)
    {
        byte[] key = Convert.FromHexString(keyHex);
        byte[] data = Encoding.UTF8.GetBytes(canonicalPayload);
        return Convert.ToHexString(HMACSHA256.HashData(key, data)).ToLowerInvariant();
    }

    /// <summary>
    /// The signature must be exactly 64 lowercase hex digits, so an uppercase copy of a valid
    /// signature is rejected before any HMAC is computed. The expected value is recomputed with the
    /// same key and compared with FixedTimeEquals, whose running time does not depend on where the
    /// bytes first differ.
    /// </summary>
    public static bool VerifySignature(string canonicalPayload, string? signature, string keyHex)
    {
        if (string.IsNullOrEmpty(signature) || !Hex64.IsMatch(signature)) return false;
        byte[] expected = Convert.FromHexString(SignCanonical(canonicalPayload, keyHex));
        byte[] provided = Convert.FromHexString(signature);
        return expected.Length == provided.Length && CryptographicOperations.FixedTimeEquals(expected, provided);
    }

    /// <summary>
    /// Parses the embedded sample and clones the root, so the returned element stays usable after
    /// the JsonDocument is disposed at the end of the method.
    /// </summary>
    public static JsonElement CreateDemoDocument()
    {
        using JsonDocument document = JsonDocument.Parse(DemoDocumentJson);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// A non-object input gets one error and nothing else. recordKind, contract, algorithm and
    /// mediaType are each checked only when present as strings, so an envelope missing all of them
    /// passes these header checks.
    /// </summary>
    public static void ValidatePortableEnvelope(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (document.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_portable_envelope", "Portable envelope must be an object.", path));
            return;
        }
        string? recordKind = StringProp(document, "recordKind");
        if (recordKind is not null && recordKind != Kind)
            diagnostics.Add(Error("unknown_record_kind", "recordKind must be workflow-portable-envelope.", path + "/recordKind"));
        string? contract = StringProp(document, "contract");
        if (contract is not null && contract != Contract)
            diagnostics.Add(Error("unsupported_portable", "Only dramenex.workflow.vnext.portable envelopes are supported.", path + "/contract"));
        // A contractVersion given as a string, a fraction or a number outside Int32 skips this
        // check rather than failing it.
        if (document.TryGetProperty("contractVersion", out JsonElement version) && version.ValueKind == JsonValueKind.Number
            && version.TryGetInt32(out int versionValue) && versionValue != ContractVersion)
            diagnostics.Add(Error("unknown_contract_version", "Unknown portable contract version.", path + "/contractVersion"));
        string? algorithm = StringProp(document, "algorithm");
        if (algorithm is not null && algorithm != Algorithm)
            diagnostics.Add(Error("unknown_signature_algorithm", "Only hmac-sha256 portable signatures are supported.", path + "/algorithm"));
        string? mediaType = StringProp(document, "mediaType");
        if (mediaType is not null && mediaType != MediaType)
            diagnostics.Add(Error("unsupported_portable", "Unknown portable media type.", path + "/mediaType"));
        // When there is no object-valued payload, the whole envelope is scanned as the payload,
        // which covers flat documents that carry definition at the top level.
        JsonElement payload = document.TryGetProperty("payload", out JsonElement payloadEl) && payloadEl.ValueKind == JsonValueKind.Object
            ? payloadEl
            : document;
        // ScanLeak stops at the first offending value, so this scan adds at most one leak
        // diagnostic. Its path is relative to the scanned element and starts with "/".
        WorkflowVNextClientBoundary? leak = ScanLeak(payload, "/");
        if (leak is not null) diagnostics.Add(Error(leak.Code, leak.Message, leak.Path ?? path + "/payload"));
        // A nested payload object is validated under path/payload. Otherwise the document itself
        // is validated only if it has a definition member, so an envelope with neither gets only
        // the header checks and the leak scan.
        if (document.TryGetProperty("payload", out JsonElement envelopePayload) && envelopePayload.ValueKind == JsonValueKind.Object)
        {
            ValidatePayload(envelopePayload, path + "/payload", diagnostics);
        }
        else if (document.TryGetProperty("definition", out _))
        {
            ValidatePayload(document, path, diagnostics);
        }
    }

    /// <summary>
    /// Failures that make the entry list unusable add one error and stop: not an object, files
    /// missing or not an array, or zero or more than MaxArchiveFiles entries. A problem with one
    /// entry adds an error and moves to the next entry, so a single pass can report several bad
    /// files.
    /// </summary>
    public static void ValidatePortableArchive(JsonElement archive, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (archive.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_portable_archive", "Portable archive must be an object.", path));
            return;
        }
        string? recordKind = StringProp(archive, "recordKind");
        if (recordKind is not null && recordKind != ArchiveKind)
            diagnostics.Add(Error("unknown_record_kind", "recordKind must be workflow-portable-archive.", path + "/recordKind"));
        string? contract = StringProp(archive, "contract");
        if (contract is not null && contract != Contract)
            diagnostics.Add(Error("unsupported_portable", "Only dramenex.workflow.vnext.portable archives are supported.", path + "/contract"));
        if (archive.TryGetProperty("contractVersion", out JsonElement version) && version.ValueKind == JsonValueKind.Number
            && version.TryGetInt32(out int versionValue) && versionValue != ContractVersion)
            diagnostics.Add(Error("unknown_contract_version", "Unknown portable contract version.", path + "/contractVersion"));
        if (!archive.TryGetProperty("files", out JsonElement files) || files.ValueKind != JsonValueKind.Array)
        {
            diagnostics.Add(Error("malicious_archive", "Archive files must be an array of path/content entries.", path + "/files"));
            return;
        }
        if (files.GetArrayLength() == 0 || files.GetArrayLength() > MaxArchiveFiles)
        {
            diagnostics.Add(Error("malicious_archive", "Archive file count is outside the safe bound.", path + "/files"));
            return;
        }
        // seen holds normalized entry paths to detect duplicates, total sums entry sizes for the
        // archive bound, and index numbers entries for diagnostic paths, advancing even for
        // skipped entries.
        HashSet<string> seen = new(StringComparer.Ordinal);
        int total = 0;
        int index = 0;
        foreach (JsonElement file in files.EnumerateArray())
        {
            string itemPath = $"{path}/files/{index}";
            index++;
            if (file.ValueKind != JsonValueKind.Object)
            {
                diagnostics.Add(Error("malicious_archive", "Archive entries must be objects.", itemPath));
                continue;
            }
            // Backslashes become forward slashes, the same normalization IsMaliciousPath applies.
            // An allowed name listed twice, such as envelope.json, gives a uniqueness error on the
            // second entry.
            string entryPath = (StringProp(file, "path") ?? "").Replace('\\', '/');
            if (string.IsNullOrEmpty(entryPath) || IsMaliciousPath(StringProp(file, "path")))
            {
                diagnostics.Add(Error("malicious_archive", "Archive path is not a declared portable file.", itemPath + "/path"));
                continue;
            }
            if (!seen.Add(entryPath))
            {
                diagnostics.Add(Error("malicious_archive", "Archive paths must be unique after normalization.", itemPath + "/path"));
                continue;
            }
            // A missing content member becomes the default element, which SizeOf counts as 0 bytes
            // and ScanLeak treats as clean.
            JsonElement content = file.TryGetProperty("content", out JsonElement contentEl) ? contentEl : default;
            int size = SizeOf(content);
            // An oversized file is reported but is still added to total and scanned, so it can
            // also push the archive past MaxArchiveBytes.
            if (size > MaxFileBytes)
                diagnostics.Add(Error("malicious_archive", "Archive file exceeds the size bound.", itemPath + "/content"));
            total += size;
            WorkflowVNextClientBoundary? leak = ScanLeak(content, "/");
            if (leak is not null) diagnostics.Add(Error(leak.Code, leak.Message, leak.Path ?? itemPath + "/content"));
        }
        // The bound is inclusive: two files of exactly MaxFileBytes each total 262144 and pass,
        // while one more byte in any entry fails.
        if (total > MaxArchiveBytes)
            diagnostics.Add(Error("malicious_archive", "Archive exceeds the total size bound.", path + "/files"));
    }

    /// <summary>
    /// Produces the shape ValidatePortableArchive expects: header fields plus seven entries in the
    /// order of AllowedArchivePaths. Missing pieces get placeholders rather than being left out.
    /// With no payload object, definition.json and repository.json hold null, modules.json and
    /// tests.json hold [], and placeholders.json holds {}. The whole envelope is also written as
    /// envelope.json, so payload content appears in the archive twice.
    /// </summary>
    public static JsonElement PackArchive(JsonElement envelope)
    {
        JsonElement payload = ObjectOrEmpty(envelope, "payload");
        return Snapshot(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("recordKind", ArchiveKind);
            writer.WriteString("contract", Contract);
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WritePropertyName("files");
            writer.WriteStartArray();
            WriteFile(writer, "envelope.json", envelope);
            WriteManifest(writer, envelope);
            WriteFile(writer, "definition.json", ObjectOrNull(payload, "definition"));
            WriteFile(writer, "modules.json", ArrayOrEmpty(payload, "modules"));
            WriteFile(writer, "tests.json", ArrayOrEmpty(payload, "tests"));
            WriteFile(writer, "placeholders.json", ObjectOrEmpty(payload, "placeholders"));
            WriteFile(writer, "repository.json", ObjectOrNull(payload, "repository"));
            writer.WriteEndArray();
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Returns an empty list when the two elements are canonically equal. Otherwise entries follow
    /// the walk order: depth-first, object keys sorted ordinally, array items by index.
    /// </summary>
    public static IReadOnlyList<PortableDiff> SemanticDiff(JsonElement left, JsonElement right)
    {
        List<PortableDiff> diffs = [];
        WalkDiff(left, right, "", diffs);
        return diffs;
    }

    /// <summary>
    /// Every diagnostic built here has severity "error".
    /// </summary>
    internal static WorkflowDiagnostic Error(string code, string message, string path) =>
        new(code, message, "error", path);

    /// <summary>
    /// Builds a fixed-shape error object: the category from CategoryFor, the given code, retryable
    /// false, source runtime and redaction none-required.
    /// </summary>
    internal static JsonElement TypedError(string code) =>
        WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("category", CategoryFor(code));
            writer.WriteString("code", code);
            writer.WriteBoolean("retryable", false);
            writer.WriteString("source", "runtime");
            writer.WriteString("redaction", "none-required");
            writer.WriteEndObject();
        });

    /// <summary>
    /// A few codes map to authorization or conflict; every other code, including unknown ones,
    /// falls back to validation. For example, "etag_mismatch" gives conflict and
    /// "malicious_archive" gives validation.
    /// </summary>
    internal static string CategoryFor(string code) =>
        code is "unauthorized_application_profile" or "broad_client_profile" ? "authorization" :
        code is "import_conflict" or "etag_mismatch" or "missing_etag" ? "conflict" :
        "validation";

    /// <summary>
    /// Returns true for anything that is not exactly one allowed file name after backslashes become
    /// slashes. That covers null, empty, NUL characters, rooted or drive-prefixed paths, and any
    /// path with an empty, "." or ".." segment. "manifest.json" is accepted, while
    /// "a/../manifest.json", "./tests.json", "C:tests.json" and sub\modules.json are rejected. No
    /// allowed name contains a slash, so any path with a directory part fails the final lookup.
    /// </summary>
    internal static bool IsMaliciousPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return true;
        if (path.Contains('\0')) return true;
        string normalized = path.Replace('\\', '/');
        if (normalized.StartsWith('/') || normalized.StartsWith("//", StringComparison.Ordinal)) return true;
        if (Regex.IsMatch(normalized, @"^[A-Za-z]:")) return true;
        if (normalized.Split('/').Any(part => part is ".." or "." or ""))
            return true;
        return !AllowedPathSet.Contains(normalized);
    }

    /// <summary>
    /// Depth-first search that returns the first problem found, or null when the tree is clean.
    /// String values are tested for secrets before host paths, so a value matching both is reported
    /// as secret_in_export. Properties named in ValueCopyKeys are rejected by name when they hold a
    /// string: {"token": "abc"} fails even though "abc" looks harmless, while {"token": 5} is
    /// scanned as a number and passes.
    /// </summary>
    internal static WorkflowVNextClientBoundary? ScanLeak(JsonElement value, string path = "/")
    {
        switch (value.ValueKind)
        {
            // Null and absent (default) elements carry no text and so cannot leak anything.
            case JsonValueKind.Undefined or JsonValueKind.Null:
                return null;
            case JsonValueKind.String:
                string? text = value.GetString();
                if (LooksLikeSecret(text))
                    return new WorkflowVNextClientBoundary("secret_in_export", "Secret material cannot appear in portable artifacts.", path);
                if (LooksLikeHostPath(text))
                    return new WorkflowVNextClientBoundary("host_path_in_export", "Host paths cannot appear in portable artifacts.", path);
                return null;
            case JsonValueKind.Array:
                int index = 0;
                foreach (JsonElement item in value.EnumerateArray())
                {
                    WorkflowVNextClientBoundary? leak = ScanLeak(item, path + index);
                    if (leak is not null) return leak;
                    index++;
                }
                return null;
            case JsonValueKind.Object:
                foreach (JsonProperty property in value.EnumerateObject())
                {
                    // The name check comes before recursion, so a string under a value-copy key is
                    // reported by its field name rather than by its content.
                    if (ValueCopyKeys.Contains(property.Name) && property.Value.ValueKind == JsonValueKind.String)
                        return new WorkflowVNextClientBoundary(
                            "secret_in_export",
                            $"Field '{property.Name}' cannot copy secret values into portable artifacts.",
                            path + property.Name);
                    WorkflowVNextClientBoundary? leak = ScanLeak(property.Value, path + property.Name + "/");
                    if (leak is not null) return leak;
                }
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Runs its own leak scan, then checks definition, modules, tests and repository independently,
    /// so one call can add errors for several sections. Only definition is required; the other
    /// three are checked only when present. Item paths carry the array index, e.g. path/modules/2
    /// for the third module.
    /// </summary>
    internal static void ValidatePayload(JsonElement payload, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_portable_document", "Portable payload must be an object.", path));
            return;
        }
        WorkflowVNextClientBoundary? leak = ScanLeak(payload, "/");
        if (leak is not null) diagnostics.Add(Error(leak.Code, leak.Message, leak.Path ?? path));
        if (!payload.TryGetProperty("definition", out JsonElement definition) || definition.ValueKind != JsonValueKind.Object)
            diagnostics.Add(Error("invalid_portable_document", "definition is required.", path + "/definition"));
        else
        {
            // Whitespace-only or non-string ids count as missing.
            if (string.IsNullOrWhiteSpace(StringProp(definition, "id")))
                diagnostics.Add(Error("missing_definition_id", "Definition id is required.", path + "/definition/id"));
            // A graph that is absent or not an object is skipped here without an error.
            if (definition.TryGetProperty("graph", out JsonElement graph) && graph.ValueKind == JsonValueKind.Object)
            {
                WorkflowVNextAttenuation.ValidateGraph(graph, path + "/definition/graph", diagnostics);
            }
        }
        if (payload.TryGetProperty("modules", out JsonElement modules))
        {
            if (modules.ValueKind != JsonValueKind.Array)
                diagnostics.Add(Error("invalid_portable_document", "modules must be an array.", path + "/modules"));
            else
            {
                int index = 0;
                foreach (JsonElement module in modules.EnumerateArray())
                {
                    WorkflowVNextModules.ValidateImportEnvelope(module, $"{path}/modules/{index}", diagnostics);
                    index++;
                }
            }
        }
        if (payload.TryGetProperty("tests", out JsonElement tests))
        {
            if (tests.ValueKind != JsonValueKind.Array)
                diagnostics.Add(Error("invalid_portable_document", "tests must be an array.", path + "/tests"));
            else
            {
                int index = 0;
                foreach (JsonElement test in tests.EnumerateArray())
                {
                    WorkflowVNextTests.ValidateTestSpec(test, $"{path}/tests/{index}", diagnostics);
                    index++;
                }
            }
        }
        // An explicit null repository counts as absent. The object NormalizeRepository returns is
        // discarded; only its diagnostics are kept.
        if (payload.TryGetProperty("repository", out JsonElement repository)
            && repository.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
        {
            NormalizeRepository(repository, diagnostics, path + "/repository");
        }
    }

    /// <summary>
    /// Returns null for an absent or null repository and for any repository that produced
    /// diagnostics. Otherwise it returns a new object with kind fixed to "git" and remote, path and
    /// ref copied, each null when not a string. kind may be omitted, but if present it must be
    /// "git".
    /// </summary>
    internal static JsonObject? NormalizeRepository(JsonElement repository, List<WorkflowDiagnostic> diagnostics, string path)
    {
        if (repository.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;
        if (repository.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_repository", "repository must be an object.", path));
            return null;
        }
        string? kind = StringProp(repository, "kind");
        if (kind is not null && kind != "git")
            diagnostics.Add(Error("invalid_repository", "Only git repository linkage is supported.", path + "/kind"));
        string? remote = StringProp(repository, "remote");
        if (remote is not null)
        {
            if (!remote.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                diagnostics.Add(Error("invalid_repository", "repository.remote must be an https URL, never a host path.", path + "/remote"));
            if (LooksLikeHostPath(remote) || remote.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                diagnostics.Add(Error("host_path_in_export", "Repository remote cannot be a host path.", path + "/remote"));
        }
        // The path must stay relative. "flows/main" passes, while "../x", "/x", "C:x" and anything
        // LooksLikeHostPath flags are rejected.
        string? repoPath = StringProp(repository, "path");
        if (repoPath is not null && (repoPath.Contains("..", StringComparison.Ordinal) || LooksLikeHostPath(repoPath)
            || repoPath.StartsWith('/') || Regex.IsMatch(repoPath, @"^[A-Za-z]:")))
            diagnostics.Add(Error("host_path_in_export", "Repository path must be a relative workspace path.", path + "/path"));
        // The prefix test looks at every diagnostic in the list, including ones added before this
        // call. So an earlier error under the same path also makes the result null.
        if (diagnostics.Any(item => item.Path is not null && item.Path.StartsWith(path, StringComparison.Ordinal)))
            return null;
        return new JsonObject
        {
            ["kind"] = "git",
            ["remote"] = remote,
            ["path"] = repoPath,
            ["ref"] = StringProp(repository, "ref"),
        };
    }

    /// <summary>
    /// Recursively walks every array element and object member, so references nested anywhere are
    /// found. A secret-handle object becomes a secret keyed by its handle, or its id when there is
    /// no handle. provider-account, resource and config objects become resources keyed "kind:id",
    /// and a configRef string adds a config resource. Ids must match HandlePattern and not look
    /// like secrets. Repeats collapse to one entry and output is sorted ordinally, so the demo
    /// yields secret sec_mail, then config:smtp and provider-account:pa_mail.
    /// </summary>
    internal static JsonElement CollectPlaceholders(JsonElement document)
    {
        Dictionary<string, AttenuationScopedRef> secrets = new(StringComparer.Ordinal);
        Dictionary<string, (string Kind, string Id)> resources = new(StringComparer.Ordinal);
        void Walk(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement child in value.EnumerateArray()) Walk(child);
                return;
            }
            if (value.ValueKind != JsonValueKind.Object) return;
            string? kind = StringProp(value, "kind");
            string? id = StringProp(value, "handle") ?? StringProp(value, "id");
            if (kind == "secret-handle" && id is not null && HandlePattern.IsMatch(id) && !LooksLikeSecret(id))
            {
                secrets[id] = WorkflowVNextAttenuation.ScopedRef(kind, id);
            }
            else if ((kind == "provider-account" || kind == "resource" || kind == "config")
                     && id is not null && HandlePattern.IsMatch(id) && !LooksLikeSecret(id))
            {
                resources[kind + ":" + id] = (kind, id);
            }
            string? configRef = StringProp(value, "configRef");
            // configRef entries share the key space of config-kind objects, so
            // {"configRef":"smtp"} and {"kind":"config","id":"smtp"} produce a single config:smtp
            // entry.
            if (configRef is not null && HandlePattern.IsMatch(configRef))
            {
                resources["config:" + configRef] = ("config", configRef);
            }
            // Recursion into members happens whether or not this object matched, so a reference
            // nested inside another reference object is collected too.
            foreach (JsonProperty property in value.EnumerateObject()) Walk(property.Value);
        }
        Walk(document);
        return Snapshot(writer =>
        {
            writer.WriteStartObject();
            writer.WritePropertyName("secrets");
            writer.WriteStartArray();
            foreach (AttenuationScopedRef secret in secrets.Values.OrderBy(item => item.Handle, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("kind", secret.Kind);
                writer.WriteString("handle", secret.Handle);
                writer.WriteBoolean("configured", secret.Configured);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WritePropertyName("resources");
            writer.WriteStartArray();
            foreach ((string Kind, string Id) resource in resources.Values.OrderBy(item => item.Kind + ":" + item.Id, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("kind", resource.Kind);
                writer.WriteString("id", resource.Id);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Produces one deterministic text per value: object members sorted by ordinal name, no
    /// whitespace, arrays in original order. Strings are re-encoded through JsonSerializer, so
    /// escaping follows its default encoder rather than the input text. Numbers keep their raw
    /// text, so 1, 1.0 and 1e0 canonicalize, and therefore hash, differently. Example:
    /// {"b":1,"a":[true,null]} becomes {"a":[true,null],"b":1}.
    /// </summary>
    internal static string Canonicalize(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                JsonProperty[] sorted = value.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal).ToArray();
                return "{" + string.Join(",", sorted.Select(item =>
                    JsonSerializer.Serialize(item.Name) + ":" + Canonicalize(item.Value))) + "}";
            case JsonValueKind.Array:
                return "[" + string.Join(",", value.EnumerateArray().Select(Canonicalize)) + "]";
            case JsonValueKind.String:
                return JsonSerializer.Serialize(value.GetString());
            case JsonValueKind.Number:
                return value.GetRawText();
            case JsonValueKind.True:
                return "true";
            case JsonValueKind.False:
                return "false";
            // Null and Undefined both render as null.
            default:
                return "null";
        }
    }

    /// <summary>
    /// Undefined marks a side where the member or index does not exist, and canonically equal
    /// values end the walk with no entry. A value missing on one side gives added or removed. A
    /// type change, or differing scalars, gives one changed entry for the whole value; objects and
    /// arrays of matching type recurse. Example: left {"a":1,"b":[1]} against right
    /// {"a":2,"b":[1,3]} gives "/a" changed from 1 to 2 and "/b/1" added with value 3.
    /// </summary>
    private static void WalkDiff(JsonElement left, JsonElement right, string path, List<PortableDiff> diffs)
    {
        if (left.ValueKind == JsonValueKind.Undefined && right.ValueKind == JsonValueKind.Undefined) return;
        if (left.ValueKind != JsonValueKind.Undefined && right.ValueKind != JsonValueKind.Undefined
            && Canonicalize(left) == Canonicalize(right)) return;
        string leftType = JsonType(left);
        string rightType = JsonType(right);
        bool isArray = leftType == "array" || rightType == "array";
        bool isObject = leftType == "object" || rightType == "object";
        // An explicit null on one side against a missing member on the other is still reported as
        // added or removed, with the null kept as that side's value.
        if (left.ValueKind == JsonValueKind.Undefined || right.ValueKind == JsonValueKind.Undefined || leftType != rightType || !(isObject || isArray))
        {
            string kind = left.ValueKind == JsonValueKind.Undefined ? "added" :
                right.ValueKind == JsonValueKind.Undefined ? "removed" : "changed";
            diffs.Add(new PortableDiff(
                string.IsNullOrEmpty(path) ? "/" : path,
                kind,
                left.ValueKind == JsonValueKind.Undefined ? null : left.Clone(),
                right.ValueKind == JsonValueKind.Undefined ? null : right.Clone()));
            return;
        }
        // Arrays are compared by position only. Comparing [1,2] with [0,1,2] reports /0 and /1 as
        // changed and /2 as added, rather than one insertion.
        if (leftType == "array")
        {
            int length = Math.Max(left.GetArrayLength(), right.GetArrayLength());
            for (int index = 0; index < length; index++)
            {
                JsonElement leftChild = index < left.GetArrayLength() ? left[index] : default;
                JsonElement rightChild = index < right.GetArrayLength() ? right[index] : default;
                WalkDiff(leftChild, rightChild, $"{path}/{index}", diffs);
            }
            return;
        }
        // The union of keys from both sides, deduplicated and sorted ordinally, keeps the diff
        // order stable whatever the member order in either input.
        foreach (string key in left.EnumerateObject().Select(item => item.Name)
            .Concat(right.EnumerateObject().Select(item => item.Name))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(item => item, StringComparer.Ordinal))
        {
            bool leftHas = left.TryGetProperty(key, out JsonElement leftChild);
            bool rightHas = right.TryGetProperty(key, out JsonElement rightChild);
            WalkDiff(leftHas ? leftChild : default, rightHas ? rightChild : default, path + "/" + key, diffs);
        }
    }

    /// <summary>
    /// Absent and null share the name "null"; other scalars use the lowercased ValueKind name:
    /// string, number, true or false.
    /// </summary>
    private static string JsonType(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => "object",
        JsonValueKind.Array => "array",
        JsonValueKind.Undefined => "null",
        JsonValueKind.Null => "null",
        _ => value.ValueKind.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// String content counts its decoded UTF-8 bytes without quotes or escapes, e.g. "héllo" is 6
    /// bytes. Other values count their canonical text, so source whitespace adds nothing. Null or
    /// absent content is 0.
    /// </summary>
    private static int SizeOf(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return 0;
        if (value.ValueKind == JsonValueKind.String) return Encoding.UTF8.GetByteCount(value.GetString() ?? "");
        return Encoding.UTF8.GetByteCount(Canonicalize(value));
    }

    /// <summary>
    /// Returns null when the element is not an object, the member is missing, or the member is not
    /// a string; callers cannot tell these cases apart.
    /// </summary>
    private static string? StringProp(JsonElement document, string name) =>
        document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    private static JsonElement ObjectOrEmpty(JsonElement document, string name) =>
        document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Object
            ? value : EmptyObject();

    /// <summary>
    /// Unlike ObjectOrEmpty, returns the member whatever its kind; only a missing member or a
    /// non-object document yields JSON null.
    /// </summary>
    private static JsonElement ObjectOrNull(JsonElement document, string name) =>
        document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out JsonElement value) ? value : EmptyNull();

    private static JsonElement ArrayOrEmpty(JsonElement document, string name) =>
        document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Array
            ? value : EmptyArray();

    /// <summary>
    /// Each call parses a fresh document and clones its root, so the returned element outlives the
    /// disposed JsonDocument.
    /// </summary>
    private static JsonElement EmptyObject()
    {
        using JsonDocument document = JsonDocument.Parse("{}");
        return document.RootElement.Clone();
    }

    private static JsonElement EmptyArray()
    {
        using JsonDocument document = JsonDocument.Parse("[]");
        return document.RootElement.Clone();
    }

    private static JsonElement EmptyNull()
    {
        using JsonDocument document = JsonDocument.Parse("null");
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Builds the element by passing the writer callback to WorkflowVNextAgents.SnapshotObject.
    /// </summary>
    private static JsonElement Snapshot(Action<Utf8JsonWriter> write) =>
        WorkflowVNextAgents.SnapshotObject(write);

    /// <summary>
    /// Writes one archive entry as a path/content object, copying content verbatim.
    /// </summary>
    private static void WriteFile(Utf8JsonWriter writer, string path, JsonElement content)
    {
        writer.WriteStartObject();
        writer.WriteString("path", path);
        writer.WritePropertyName("content");
        content.WriteTo(writer);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The manifest repeats the archive header plus mediaType. contentHash, keyId and algorithm are
    /// copied from the envelope only when each is a string there; otherwise they are left out
    /// rather than written as null.
    /// </summary>
    private static void WriteManifest(Utf8JsonWriter writer, JsonElement envelope)
    {
        writer.WriteStartObject();
        writer.WriteString("path", "manifest.json");
        writer.WritePropertyName("content");
        writer.WriteStartObject();
        writer.WriteString("recordKind", ArchiveKind);
        writer.WriteString("contract", Contract);
        writer.WriteNumber("contractVersion", ContractVersion);
        writer.WriteString("mediaType", MediaType);
        string? contentHash = StringProp(envelope, "contentHash");
        if (contentHash is not null) writer.WriteString("contentHash", contentHash);
        string? keyId = StringProp(envelope, "keyId");
        if (keyId is not null) writer.WriteString("keyId", keyId);
        string? algorithm = StringProp(envelope, "algorithm");
        if (algorithm is not null) writer.WriteString("algorithm", algorithm);
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Sample portable document with a two-node graph, one module reference and one test spec. The
    /// test's graph repeats the definition's graph, and its workflowVersionId matches the
    /// definition's versionId. The mail node refers to its secret and provider account only through
    /// handle and id objects plus a configRef.
    /// </summary>
    private const string DemoDocumentJson = """
    {
      "recordKind": "workflow-portable-document",
      "definition": {
        "id": "wdef_amazing",
        "slug": "my-amazing-wf",
        "name": "My Amazing Workflow",
        "versionId": "wver_amazing1",
        "executionProfile": "job",
        "trigger": { "kind": "manual" },
        "graph": {
          "executionProfile": "job",
          "trigger": { "kind": "manual" },
          "nodes": [
            { "id": "start", "kind": "log", "message": "ready", "level": "information", "simulate": true },
            { "id": "mail", "kind": "http-request", "method": "POST", "url": "https://mail.example/v1/send",
              "configRef": "smtp", "resource": { "kind": "provider-account", "id": "pa_mail" },
              "parameters": { "mail": { "kind": "secret-handle", "handle": "sec_mail" } },
              "simulate": { "supported": true, "source": "recorded" },
              "requires": [{ "name": "http.request", "scope": "mail" }] }
          ],
          "edges": [{ "from": "start", "to": "mail" }]
        }
      },
      "modules": [{
        "packageId": "pkg_mail", "moduleId": "mod_notify", "versionId": "wmodver_notify1",
        "digest": "sha256:aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"
      }],
      "tests": [{
        "recordKind": "workflow-test-spec", "id": "wtest_amazing_mail", "workflowVersionId": "wver_amazing1",
        "kind": "unit", "required": true, "production": false, "clock": { "fake": true, "now": 2513000 },
        "environment": { "isolated": true },
        "mockedCapabilities": { "mail": { "source": "recorded", "response": { "status": 200, "body": { "ok": true } } } },
        "fixtures": { "inputs": { "to": "ada@example.com" }, "events": [] },
        "expect": { "outputs": { "mail": { "status": 200, "body": { "ok": true } } } },
        "graph": {
          "executionProfile": "job",
          "trigger": { "kind": "manual" },
          "nodes": [
            { "id": "start", "kind": "log", "message": "ready", "level": "information", "simulate": true },
            { "id": "mail", "kind": "http-request", "method": "POST", "url": "https://mail.example/v1/send",
              "configRef": "smtp", "resource": { "kind": "provider-account", "id": "pa_mail" },
              "parameters": { "mail": { "kind": "secret-handle", "handle": "sec_mail" } },
              "simulate": { "supported": true, "source": "recorded" },
              "requires": [{ "name": "http.request", "scope": "mail" }] }
          ],
          "edges": [{ "from": "start", "to": "mail" }]
        },
        "grants": [{ "name": "http.request", "scope": "mail" }],
        "config": { "smtp": { "configured": true } },
        "resources": [{ "kind": "provider-account", "id": "pa_mail" }]
      }]
    }
    """;
}
