/*
 * Keeps workflow definitions that can be moved between installations, signed with HMAC keys held
 * in memory, and handles export, import, diff and validation of the signed envelopes. Each public
 * operation takes the single lock, replaces a non-object request with an empty object, and goes
 * through Dispatch, which checks the profile, action and client boundary before running the
 * operation. Export builds a clean payload, signs its canonical JSON, wraps it in an envelope and
 * packs it into an archive. Import checks an envelope or archive in a fixed order: structure,
 * version, hash, signature, leaks, payload. It then stores the payload by definition id with an
 * ETag and raises the persist generation.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

public sealed class WorkflowVNextPortableStore
{
    private readonly string _accountId;
    private readonly string _applicationId;
    private readonly string _profile;
    private int _persistGeneration;
    /// <summary>
    /// The single lock for every public member; it guards the keys, the records and the generation
    /// counter, so private helpers assume it is already held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Maps a key id to lowercase hex key material; RegisterKey can overwrite an entry, including
    /// the generated demo key.
    /// </summary>
    private readonly Dictionary<string, string> _keys = new(StringComparer.Ordinal);
    /// <summary>
    /// Imported payloads keyed by definition id; an entry is written only by a successful import or
    /// replace.
    /// </summary>
    private readonly Dictionary<string, PortableRecord> _records = new(StringComparer.Ordinal);

    public WorkflowVNextPortableStore(string accountId, string applicationId, string profile, bool seed, long now)
    {
        _accountId = accountId;
        _applicationId = applicationId;
        _profile = profile;
        // Every instance gets a fresh random 32-byte demo key, written as 64 lowercase hex
        // characters. Exports signed under it can only be verified by an instance that registers
        // the same hex under that id.
        _keys["wk_portable_demo"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    }

    /// <summary>
    /// Goes up by one for each import that stores a record, and for no other outcome, so callers
    /// can compare values to see whether anything was persisted.
    /// </summary>
    public int PersistGeneration { get { lock (_gate) return _persistGeneration; } }
    public string? KeyHex(string keyId) { lock (_gate) return _keys.TryGetValue(keyId, out var hex) ? hex : null; }
    public PortableDecision RegisterKey(string keyId, string hex)
    {
        lock (_gate)
        {
            // Checks only the "wk_" prefix and a length of 64, which is the hex length of a
            // 32-byte key. For example, "wk_a" with a 64-character value passes, while "key_a" or
            // a 62-character value is denied.
            if (!keyId.StartsWith("wk_", StringComparison.Ordinal) || hex.Length != 64) return Deny("invalid_signing_key");
            _keys[keyId] = hex.ToLowerInvariant();
            return new PortableDecision(true, "allowed", "registered", "success");
        }
    }
    /// <summary>
    /// Returns null for an unknown id; a stored payload is a clone made at import time, so it stays
    /// valid after the request document is gone.
    /// </summary>
    public JsonElement? Get(string definitionId) { lock (_gate) return _records.TryGetValue(definitionId, out var record) ? record.Payload : null; }
    public string? Etag(string definitionId) { lock (_gate) return _records.TryGetValue(definitionId, out var record) ? record.Etag : null; }

    public PortableDecision Export(JsonElement request = default) { lock (_gate) return Dispatch("export", Normalize(request)); }
    public PortableDecision Import(JsonElement request) { lock (_gate) return Dispatch("import", Normalize(request)); }
    public PortableDecision Diff(JsonElement request) { lock (_gate) return Dispatch("diff", Normalize(request)); }
    /// <summary>
    /// Validate does the same object-or-empty replacement as Normalize, written inline.
    /// </summary>
    public PortableDecision Validate(JsonElement request) { lock (_gate) return Dispatch("validate", request.ValueKind == JsonValueKind.Object ? request : Empty()); }

    private PortableDecision Dispatch(string operation, JsonElement request)
    {
        // Permission checks below use the store's own profile and applicationId.
        var profile = _profile;
        var application = _applicationId;
        // Only diff and validate count as reads. Export and import need "manage", so a profile
        // that allows only "read" can compare and validate but cannot export or import.
        var action = operation is "diff" or "validate" ? "read" : "manage";
        var denial = WorkflowVNextClient.ProfileDenial(profile, application);
        if (denial is not null) return Problem(denial);
        // A profile missing from ProfileActions is denied just like one whose action set lacks the
        // required action.
        if (!WorkflowVNextClient.ProfileActions.TryGetValue(profile, out var actions) || !actions.Contains(action)) return Problem(WorkflowVNextPortable.Error("unauthorized_application_profile", $"Profile '{profile}' cannot {action} portable artifacts.", "/profile"));
        // The boundary check sees the normalized request before the operation does, so an
        // operation runs only after all three checks pass.
        var client = WorkflowVNextClient.InspectClientBoundary(request);
        if (client is not null) return Problem(WorkflowVNextPortable.Error(client.Code, client.Message, client.Path));
        return operation switch
        {
            "export" => DoExport(request),
            "import" => DoImport(request),
            "diff" => DoDiff(request),
            "validate" => DoValidate(request),
            _ => Problem(WorkflowVNextPortable.Error("unknown_operation", "Unknown portable operation '" + operation + "'.", "/operation"))
        };
    }

    private PortableDecision DoExport(JsonElement request)
    {
        // If no "document" object is given, the export falls back to the demo document.
        var document = request.TryGetProperty("document", out var d) && d.ValueKind == JsonValueKind.Object ? d : WorkflowVNextPortable.CreateDemoDocument();
        var payloadBuilt = BuildPayload(document, request.TryGetProperty("repository", out var repo) ? repo : default);
        if (!payloadBuilt.Ok) return payloadBuilt;
        // If no keyId is given, the demo key id is used, which this constructor always registers.
        var keyId = StringProp(request, "keyId") ?? "wk_portable_demo";
        if (!_keys.TryGetValue(keyId, out var hex)) return Problem(WorkflowVNextPortable.Error("invalid_signing_key", "Export requires a registered signing key.", "/keyId"));
        var payload = payloadBuilt.Envelope!.Value.GetProperty("payload");
        // The signature covers the canonical JSON of the payload and not its raw text. Import
        // recomputes the same canonical form, so key order and whitespace do not affect
        // verification.
        var canonical = WorkflowVNextPortable.CanonicalJson(payload);
        var contentHash = WorkflowVNextPortable.ContentHashOf(payload);
        var signature = WorkflowVNextPortable.SignCanonical(canonical, hex);
        var envelope = SnapshotEnvelope(keyId, contentHash, signature, payload);
        var diagnostics = new List<WorkflowDiagnostic>();
        // The finished envelope is checked against the same envelope rules that import applies.
        WorkflowVNextPortable.ValidatePortableEnvelope(envelope, "/envelope", diagnostics);
        if (diagnostics.Count > 0) return Problem(diagnostics[0]);
        // The raw text is searched for one fixed literal, and ScanLeak is also run. Either hit is
        // reported as secret_in_export.
        if (envelope.GetRawText().Contains("sk_live_dramenex2513canaryNEVER", StringComparison.Ordinal) || WorkflowVNextPortable.ScanLeak(envelope, "/") is not null) return Problem(WorkflowVNextPortable.Error("secret_in_export", "Export cannot contain secrets or host paths.", "/payload"));
        var archive = WorkflowVNextPortable.PackArchive(envelope);
        var packDiagnostics = new List<WorkflowDiagnostic>();
        WorkflowVNextPortable.ValidatePortableArchive(archive, "/archive", packDiagnostics);
        if (packDiagnostics.Count > 0) return Problem(packDiagnostics[0]);
        // Placeholders are cloned from the payload so the decision carries its own copy of them.
        // No record is stored, so the generation is only reported.
        return new PortableDecision(true, "exported", "exported", "success", contentHash, signature, envelope, archive, null, payload.TryGetProperty("placeholders", out var p) ? p.Clone() : null, PersistGeneration: _persistGeneration);
    }

    private PortableDecision DoImport(JsonElement request)
    {
        JsonElement envelope;
        // An archive has priority over an "envelope" property. A "document" is accepted only when
        // its recordKind marks it as an envelope.
        if (request.TryGetProperty("archive", out var archive) && archive.ValueKind == JsonValueKind.Object)
        {
            var unpacked = Unpack(archive);
            if (!unpacked.Ok) return unpacked;
            envelope = unpacked.Envelope!.Value;
        }
        else if (request.TryGetProperty("envelope", out var env) && env.ValueKind == JsonValueKind.Object) envelope = env;
        else if (request.TryGetProperty("document", out var doc) && StringProp(doc, "recordKind") == "workflow-portable-envelope") envelope = doc;
        else return Problem(WorkflowVNextPortable.Error("invalid_portable_envelope", "Import requires a signed envelope or archive.", "/envelope"));

        var diagnostics = new List<WorkflowDiagnostic>();
        WorkflowVNextPortable.ValidatePortableEnvelope(envelope, "/envelope", diagnostics);
        // Structural envelope errors return a plain denial with just the code, while later steps
        // return diagnostics.
        if (diagnostics.Count > 0) return Deny(diagnostics[0].Code);
        // Only an integer contractVersion other than 1 is rejected at this step.
        if (envelope.TryGetProperty("contractVersion", out var version) && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var n) && n != 1) return Problem(WorkflowVNextPortable.Error("unknown_contract_version", "Unknown portable contract version.", "/contractVersion"));
        if (!envelope.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object) return Problem(WorkflowVNextPortable.Error("invalid_portable_document", "Portable payload must be an object.", "/payload"));
        var contentHash = WorkflowVNextPortable.ContentHashOf(payload);
        // The hash is recomputed from the payload and compared with the stated one before any key
        // is looked up, so a changed payload is reported as a hash mismatch and not as a signature
        // failure.
        if (StringProp(envelope, "contentHash") != contentHash) return Problem(WorkflowVNextPortable.Error("content_hash_mismatch", "Envelope contentHash does not match the canonical payload.", "/contentHash"));
        if (string.IsNullOrEmpty(StringProp(envelope, "signature"))) return Problem(WorkflowVNextPortable.Error("missing_signature", "Signed export envelope requires a signature.", "/signature"));
        // A missing keyId becomes an empty string, which never matches a registered id because ids
        // must start with "wk_".
        if (!_keys.TryGetValue(StringProp(envelope, "keyId") ?? "", out var hex)) return Problem(WorkflowVNextPortable.Error("invalid_signing_key", "Unknown signing key id.", "/keyId"));
        if (!WorkflowVNextPortable.VerifySignature(WorkflowVNextPortable.CanonicalJson(payload), StringProp(envelope, "signature")!, hex)) return Problem(WorkflowVNextPortable.Error("invalid_signature", "Portable signature verification failed.", "/signature"));
        // The leak scan runs only after the signature is verified, so even a correctly signed
        // payload is refused if it contains a leak.
        if (WorkflowVNextPortable.ScanLeak(payload, "/") is { } leak) return Problem(WorkflowVNextPortable.Error(leak.Code, leak.Message, leak.Path));
        var payloadDiagnostics = new List<WorkflowDiagnostic>();
        WorkflowVNextPortable.ValidatePayload(payload, "/payload", payloadDiagnostics);
        if (payloadDiagnostics.Count > 0) return Deny(payloadDiagnostics[0].Code);
        // ValidatePayload has passed by now, and the code treats "definition" as present, since
        // GetProperty would throw if it were missing.
        var definitionId = StringProp(payload.GetProperty("definition"), "id") ?? "";
        if (_records.TryGetValue(definitionId, out var existing))
        {
            // Importing the same content again is idempotent. It returns already_imported and
            // leaves the generation and the ETag unchanged.
            if (existing.ContentHash == contentHash) return new PortableDecision(true, "already_imported", "already_imported", "success", contentHash, null, envelope.Clone(), PersistGeneration: _persistGeneration);
            var diffs = WorkflowVNextPortable.SemanticDiff(existing.Payload, payload);
            // When the content differs, the import is refused unless resolve is "incoming". The
            // refusal carries the semantic diff so the caller can see what would change.
            if (StringProp(request, "resolve") != "incoming") return new PortableDecision(false, "denied", "import_conflict", "denied", contentHash, null, null, null, SnapshotDiffs(diffs), null, WorkflowVNextPortable.TypedError("import_conflict"), PersistGeneration: _persistGeneration);
            var etag = StringProp(request, "etag");
            // A supplied ETag must equal the stored one exactly. An absent or empty ETag is then
            // refused by the next check, so a replace needs both resolve "incoming" and a matching
            // ETag.
            if (etag is not null && existing.Etag != etag) return Problem(WorkflowVNextPortable.Error("etag_mismatch", "If-Match does not match the current portable ETag.", "/etag"));
            if (string.IsNullOrEmpty(StringProp(request, "etag"))) return Problem(WorkflowVNextPortable.Error("missing_etag", "Replacing an existing portable workflow requires If-Match.", "/etag"));
        }
        _persistGeneration++;
        // The weak ETag is built from the id and the last 12 characters of the hash. For example,
        // id "flow-a" with a hash ending in "abcdef012345" gives W/"portable:flow-a:abcdef012345".
        var nextEtag = $@"W/""portable:{definitionId}:{contentHash[^12..]}""";
        _records[definitionId] = new PortableRecord(definitionId, StringProp(payload.GetProperty("definition"), "slug") ?? "", contentHash, nextEtag, payload.Clone());
        // The state tells a first import ("imported") apart from an overwrite ("replaced"). In
        // both cases the decision carries the new ETag and generation.
        return new PortableDecision(true, "imported", existing is null ? "imported" : "replaced", "success", contentHash, null, envelope.Clone(), Persisted: true, PersistGeneration: _persistGeneration, Etag: nextEtag);
    }

    private PortableDecision DoDiff(JsonElement request)
    {
        // Both sides must be present. Each side may be a bare payload or an object that wraps one
        // under "payload".
        if (!request.TryGetProperty("left", out var left) || !request.TryGetProperty("right", out var right)) return Problem(WorkflowVNextPortable.Error("invalid_portable_document", "Diff requires two portable payloads.", "/diff"));
        if (left.ValueKind == JsonValueKind.Object && left.TryGetProperty("payload", out var leftPayload)) left = leftPayload;
        if (right.ValueKind == JsonValueKind.Object && right.TryGetProperty("payload", out var rightPayload)) right = rightPayload;
        // The left side is scanned first, so when both sides leak, the left one's problem is
        // reported.
        if ((WorkflowVNextPortable.ScanLeak(left, "/") ?? WorkflowVNextPortable.ScanLeak(right, "/")) is { } leak) return Problem(WorkflowVNextPortable.Error(leak.Code, leak.Message, leak.Path));
        var diffs = WorkflowVNextPortable.SemanticDiff(left, right);
        // The hash in the result is always that of the right side, which is treated as the
        // incoming version.
        return new PortableDecision(true, "diffed", diffs.Count == 0 ? "identical" : "changed", "success", WorkflowVNextPortable.ContentHashOf(right), null, null, null, SnapshotDiffs(diffs), PersistGeneration: _persistGeneration);
    }

    private PortableDecision DoValidate(JsonElement request)
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        // An archive object is checked with the archive rules. Otherwise the "envelope" property,
        // or the whole request if there is none, is checked as an envelope.
        if (request.TryGetProperty("archive", out var archive) && archive.ValueKind == JsonValueKind.Object) WorkflowVNextPortable.ValidatePortableArchive(archive, "/archive", diagnostics);
        else WorkflowVNextPortable.ValidatePortableEnvelope(request.TryGetProperty("envelope", out var env) ? env : request, "/envelope", diagnostics);
        // Nothing is stored. The first diagnostic code becomes both the state and the typed error.
        return new PortableDecision(diagnostics.Count == 0, diagnostics.Count == 0 ? "allowed" : "denied", diagnostics.Count == 0 ? "valid" : diagnostics[0].Code, diagnostics.Count == 0 ? "success" : "denied", PersistGeneration: _persistGeneration, Error: diagnostics.Count > 0 ? WorkflowVNextPortable.TypedError(diagnostics[0].Code) : null);
    }

    private PortableDecision BuildPayload(JsonElement document, JsonElement repository)
    {
        if (document.ValueKind != JsonValueKind.Object) return Problem(WorkflowVNextPortable.Error("invalid_portable_document", "Portable document must be an object.", "/document"));
        // A document may wrap its content under "payload". If it does not, the document itself is
        // treated as the raw payload.
        var raw = document.TryGetProperty("payload", out var maybe) && maybe.ValueKind == JsonValueKind.Object ? maybe : document;
        if (WorkflowVNextPortable.ScanLeak(raw, "/") is { } boundary) return Problem(WorkflowVNextPortable.Error(boundary.Code, boundary.Message, boundary.Path));
        if (!raw.TryGetProperty("definition", out var definition) || definition.ValueKind != JsonValueKind.Object) return Problem(WorkflowVNextPortable.Error("invalid_portable_document", "Portable export requires a definition.", "/definition"));
        if (string.IsNullOrWhiteSpace(StringProp(definition, "id"))) return Problem(WorkflowVNextPortable.Error("missing_definition_id", "Definition id is required.", "/definition/id"));
        var slug = StringProp(definition, "slug");
        // The slug must start with a letter or digit and be 1 to 80 characters long. "my-flow.v2"
        // passes, while "-flow" and an 81-character slug fail.
        if (string.IsNullOrEmpty(slug) || !Regex.IsMatch(slug, "^[A-Za-z0-9][A-Za-z0-9_.-]{0,79}$")) return Problem(WorkflowVNextPortable.Error("invalid_slug", "Definition slug is required.", "/definition/slug"));
        // The raw JSON is copied into a mutable node tree, so the rewrite never touches the
        // caller's element.
        var node = JsonNode.Parse(raw.GetRawText())!.AsObject();
        RewritePlaceholders(node);
        var rewritten = ToElement(node);
        // Placeholders are collected after the rewrite, so they reflect the configured flags that
        // RewritePlaceholders adds.
        var placeholders = WorkflowVNextPortable.CollectPlaceholders(rewritten);
        var diagnostics = new List<WorkflowDiagnostic>();
        // An explicit repository argument wins over a "repository" property inside the document.
        // If neither is given, default is passed to NormalizeRepository.
        var repo = WorkflowVNextPortable.NormalizeRepository(repository.ValueKind == JsonValueKind.Object ? repository : rewritten.TryGetProperty("repository", out var rep) ? rep : default, diagnostics, "/repository");
        if (diagnostics.Count > 0) return Problem(diagnostics[0]);
        // Writes only the fixed keys definition, modules, tests, placeholders and repository, so
        // any other top-level properties are dropped from the export.
        var payload = Snapshot(writer =>
        {
            writer.WriteStartObject();
            writer.WritePropertyName("definition"); rewritten.GetProperty("definition").WriteTo(writer);
            // If modules are missing, an empty array is written in their place; tests on the next
            // line follow the same pattern.
            writer.WritePropertyName("modules"); if (rewritten.TryGetProperty("modules", out var modules)) modules.WriteTo(writer); else writer.WriteStartArray(); if (!rewritten.TryGetProperty("modules", out _)) writer.WriteEndArray();
            writer.WritePropertyName("tests"); if (rewritten.TryGetProperty("tests", out var tests)) tests.WriteTo(writer); else writer.WriteStartArray(); if (!rewritten.TryGetProperty("tests", out _)) writer.WriteEndArray();
            writer.WritePropertyName("placeholders"); placeholders.WriteTo(writer);
            writer.WritePropertyName("repository"); if (repo is null) writer.WriteNullValue(); else repo.WriteTo(writer);
            writer.WriteEndObject();
        });
        // The payload is validated and scanned again after it is rebuilt. This covers content
        // added by the rewrite and by repository normalization.
        WorkflowVNextPortable.ValidatePayload(payload, "/payload", diagnostics);
        if (diagnostics.Count > 0) return Problem(diagnostics[0]);
        if (WorkflowVNextPortable.ScanLeak(payload, "/") is { } leak) return Problem(WorkflowVNextPortable.Error(leak.Code, leak.Message, leak.Path));
        // The payload is returned inside a small wrapper object, and DoExport reads it back with
        // GetProperty("payload").
        return new PortableDecision(true, "allowed", "built", "success", Envelope: Snapshot(writer => { writer.WriteStartObject(); writer.WritePropertyName("payload"); payload.WriteTo(writer); writer.WriteEndObject(); }));
    }

    private PortableDecision Unpack(JsonElement archive)
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        WorkflowVNextPortable.ValidatePortableArchive(archive, "/archive", diagnostics);
        if (diagnostics.Count > 0) return Deny(diagnostics[0].Code);
        // Any archive without a "files" array is treated as malicious, even if it passed the
        // archive validation.
        if (!archive.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array) return Deny("malicious_archive");
        JsonElement? envelopeFile = null;
        JsonElement? definitionFile = null;
        foreach (var file in files.EnumerateArray())
        {
            // Backslashes are turned into forward slashes before matching. If a path appears more
            // than once, the last matching entry wins.
            var path = (StringProp(file, "path") ?? "").Replace('\\', '/');
            if (path == "envelope.json" && file.TryGetProperty("content", out var content)) envelopeFile = content.Clone();
            if (path == "definition.json" && file.TryGetProperty("content", out var def)) definitionFile = def.Clone();
        }
        if (envelopeFile is not { ValueKind: JsonValueKind.Object }) return Deny("malicious_archive");
        // A definition.json is optional, but when it exists it must match the envelope's
        // definition in canonical form. This stops an archive from showing one definition and
        // signing another.
        if (definitionFile is { ValueKind: JsonValueKind.Object } && envelopeFile.Value.TryGetProperty("payload", out var payload) && payload.TryGetProperty("definition", out var definition) && WorkflowVNextPortable.CanonicalJson(definitionFile.Value) != WorkflowVNextPortable.CanonicalJson(definition)) return Deny("malicious_archive");
        return new PortableDecision(true, "unpacked", "unpacked", "success", Envelope: envelopeFile);
    }

    private static void RewritePlaceholders(JsonNode node)
    {
        if (node is JsonArray array) { foreach (var item in array) RewritePlaceholders(item!); return; }
        if (node is not JsonObject obj) return;
        // Any object at any depth with kind "secret-handle" and a scalar handle is marked
        // configured, and the handle itself is kept.
        if ((string?)obj["kind"] == "secret-handle" && obj["handle"] is JsonValue) obj["configured"] = true;
        // Loops over an array copy of the properties, so the object itself is not enumerated while
        // its children are rewritten.
        foreach (var property in obj.ToArray()) RewritePlaceholders(property.Value!);
    }

    /// <summary>
    /// Writes the fixed envelope header fields in front of the signed payload. Only keyId,
    /// contentHash and signature change from one export to another.
    /// </summary>
    private JsonElement SnapshotEnvelope(string keyId, string contentHash, string signature, JsonElement payload) => Snapshot(writer =>
    {
        writer.WriteStartObject();
        writer.WriteString("recordKind", "workflow-portable-envelope");
        writer.WriteString("contract", "dramenex.workflow.vnext.portable");
        writer.WriteNumber("contractVersion", 1);
        writer.WriteString("mediaType", "application/vnd.dramenex.workflow.portable+json");
        writer.WriteString("algorithm", "hmac-sha256");
        writer.WriteString("keyId", keyId);
        writer.WriteString("contentHash", contentHash);
        writer.WriteString("signature", signature);
        writer.WritePropertyName("payload"); payload.WriteTo(writer);
        writer.WriteEndObject();
    });

    private static JsonElement SnapshotDiffs(IReadOnlyList<PortableDiff> diffs) => WorkflowVNextAgents.SnapshotObject(writer =>
    {
        writer.WriteStartArray();
        foreach (var diff in diffs)
        {
            writer.WriteStartObject();
            writer.WriteString("path", diff.Path); writer.WriteString("kind", diff.Kind);
            // A missing expected or actual value is written as JSON null, so every diff entry has
            // all four keys.
            writer.WritePropertyName("expected"); if (diff.Expected is { } e) e.WriteTo(writer); else writer.WriteNullValue();
            writer.WritePropertyName("actual"); if (diff.Actual is { } a) a.WriteTo(writer); else writer.WriteNullValue();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    });

    /// <summary>
    /// Turns a diagnostic into a denial that carries its code as both the state and the typed
    /// error, along with the current generation.
    /// </summary>
    private PortableDecision Problem(WorkflowDiagnostic diagnostic) => new(false, "denied", diagnostic.Code, "denied", Error: WorkflowVNextPortable.TypedError(diagnostic.Code), PersistGeneration: _persistGeneration);
    /// <summary>
    /// Nothing in this file passes persist as true, so denials always report that nothing was
    /// persisted.
    /// </summary>
    private PortableDecision Deny(string reason, bool persist = false) => new(false, "denied", reason, "denied", Error: WorkflowVNextPortable.TypedError(reason), Persisted: persist, PersistGeneration: _persistGeneration);
    private static JsonElement Normalize(JsonElement request) => request.ValueKind == JsonValueKind.Object ? request : Empty();
    /// <summary>
    /// The root is cloned because the parsed document is disposed when the method returns.
    /// ToElement below does the same.
    /// </summary>
    private static JsonElement Empty() { using var document = JsonDocument.Parse("{}"); return document.RootElement.Clone(); }
    private static JsonElement ToElement(JsonNode node) { using var document = JsonDocument.Parse(node.ToJsonString()); return document.RootElement.Clone(); }
    private static JsonElement Snapshot(Action<Utf8JsonWriter> write) => WorkflowVNextAgents.SnapshotObject(write);
    /// <summary>
    /// Returns null when the element is not an object, when the property is missing, or when its
    /// value is not a string.
    /// </summary>
    private static string? StringProp(JsonElement document, string name) => document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    private sealed record PortableRecord(string DefinitionId, string Slug, string ContentHash, string Etag, JsonElement Payload);
}
