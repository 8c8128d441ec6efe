/*
 * Runs JSON commands against per-extension key/value and blob namespaces held in an in-memory
 * ExtensionDurableDataStore. Each command returns an ExtensionDurableDataResult that is either a
 * success or a Blocked result with a code, JSON pointer and message. Apply checks shape, handles
 * crash and recover, then reads the principal and catalog and authorizes the principal's digest.
 * After that, Open creates or reuses a namespace, or WithNamespace resolves one and Dispatch
 * routes to an operation. Each namespace carries records, optional transaction staging, a journal
 * and migration snapshot for crash recovery, digest fields for package updates, and a revision
 * bumped by mutations. Guest-facing output is checked for database paths and secret-shaped text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions
{
    // Extension durable data — typed-contract ownership for the
    // extension-durable-data capability. Owns the keys it serializes.
    //
    // Namespaced per package + instance inside a brokered database. Guests
    // receive HANDLES ONLY — never a database path, and no access to any
    // sibling database implementation. Records are versioned, so
    // migration, rollback, backup/export, uninstall, and update are owned
    // here. Transactions are bounded; quotas and catalog state are enforced.
    //
    // Commands (each a JSON object; "command" selects one):
    //   open/create, put, get, delete, list, put-blob, get-blob, delete-blob,
    //   begin, commit, abort, migrate, rollback, backup, export, uninstall,
    //   update-digest, rollback-digest, reauthorize, crash, recover.

    public static class ExtensionDurableData
    {
        /// <summary>
        /// SecretInString searches for this exact text with an ordinal substring match, in addition
        /// to SecretShape. Any key, value or blob containing it is refused, and exports redact it.
        /// </summary>
        public const string SecretCanary = "sk_live_dramenex2018canaryNEVER";
        /// <summary>
        /// Namespace handles are this prefix followed by 32 lowercase hex characters produced by
        /// NamespaceHandle.
        /// </summary>
        public const string HandlePrefix = "extdns_";
        /// <summary>
        /// Transaction ids are this prefix followed by the value returned by the store's NextTx,
        /// which all namespaces in the store share.
        /// </summary>
        public const string TxPrefix = "extdtx_";
        /// <summary>
        /// Reported as the storage kind in guest views and exports; it names no path.
        /// </summary>
        public const string Storage = "brokered-memory";
        /// <summary>
        /// Key-count limit for a namespace opened without a quota. NamespaceHandle also uses it as
        /// the number of hex characters it keeps.
        /// </summary>
        public const int DefaultMaxKeys = 32;
        /// <summary>
        /// Default limit on the sum of record Bytes across every record, kv and blob alike.
        /// </summary>
        public const int DefaultMaxBytes = 8192;
        /// <summary>
        /// Default limit used twice: for any single blob and for the sum of all blob Bytes.
        /// </summary>
        public const int DefaultMaxBlobBytes = 4096;

        /// <summary>
        /// Lowercase, first character a letter or digit, 2 to 128 characters in total; contribution
        /// ids are validated with this pattern too.
        /// </summary>
        private static readonly Regex PackageIdPattern = new(
            "^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
        /// <summary>
        /// Same as the package pattern but also allows underscore; account ids and instance ids use
        /// it.
        /// </summary>
        private static readonly Regex AccountIdPattern = new(
            "^[a-z0-9][a-z0-9._-]{1,127}$", RegexOptions.Compiled);
        /// <summary>
        /// Keys are 1 to 128 characters starting with a letter or digit. A missing key becomes the
        /// empty string and fails here.
        /// </summary>
        private static readonly Regex KeyPattern = new(
            "^[a-zA-Z0-9][a-zA-Z0-9._:/-]{0,127}$", RegexOptions.Compiled);
        /// <summary>
        /// Only lowercase hex is accepted after the sha256: prefix, so an uppercase digest is
        /// rejected as invalid_digest.
        /// </summary>
        private static readonly Regex DigestPattern = new(
            "^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);
        // High-confidence secret shape — narrow on purpose.
        private static readonly Regex SecretShape = new(
            "sk_live_[A-Za-z0-9]+|ghp_[A-Za-z0-9]+|github_pat_[A-Za-z0-9_]+|" +
            "gho_[A-Za-z0-9]+|xox[baprs]-|-----BEGIN [A-Z ]+PRIVATE KEY-----|" +
            "bearer\\s+[A-Za-z0-9._\\-]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // Host/database/config path leakage in guest-visible JSON text.
        private static readonly Regex PathLeak = new(
            "Data Source=|\\.sqlite\\b|celldb|Cell\\.Db|" +
            "[A-Za-z]:\\\\[^\"]*|/var/lib/|/tmp/dramenex|\\.dramenex[\\\\/]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Closed set of command names. Apply rejects any other name as unknown_command before
        /// reading the principal.
        /// </summary>
        private static readonly HashSet<string> Commands = new(StringComparer.Ordinal)
        {
            "open", "put", "get", "delete", "list", "put-blob", "get-blob",
            "delete-blob", "begin", "commit", "abort", "migrate", "rollback",
            "backup", "export", "uninstall", "update-digest", "rollback-digest",
            "reauthorize", "crash", "recover"
        };
        /// <summary>
        /// Allowed top-level request fields. Any other field blocks the whole request as
        /// unknown_field, and the first one enumerated is the one reported.
        /// </summary>
        private static readonly HashSet<string> RequestKeys = new(StringComparer.Ordinal)
        {
            "command", "principal", "catalog", "key", "value", "blob", "contentType",
            "quota", "mapping", "fromVersion", "toVersion", "disposition", "nextDigest",
            "transactionId", "injectCrash", "expectedRevision", "namespaceHandle",
            "kind", "expected"
        };
        /// <summary>
        /// TryReadPrincipal requires all five fields and refuses any extra one.
        /// </summary>
        private static readonly HashSet<string> PrincipalKeys = new(StringComparer.Ordinal)
        {
            "accountId", "packageId", "contributionId", "instanceId", "digest"
        };
        /// <summary>
        /// Per catalog entry, only packageId and digest are required; status defaults to available,
        /// and version is accepted but not read by this code.
        /// </summary>
        private static readonly HashSet<string> CatalogKeys = new(StringComparer.Ordinal)
        {
            "packageId", "digest", "status", "version"
        };
        /// <summary>
        /// Each quota field is optional. TryReadQuota falls back to the matching default when a
        /// field is absent or is not an Int32.
        /// </summary>
        private static readonly HashSet<string> QuotaKeys = new(StringComparer.Ordinal)
        {
            "maxKeys", "maxBytes", "maxBlobBytes"
        };
        /// <summary>
        /// Mapping parts read by TryReadMapping. TryApplyMapping applies them in the order drop,
        /// then rename, then add.
        /// </summary>
        private static readonly HashSet<string> MappingKeys = new(StringComparer.Ordinal)
        {
            "rename", "drop", "add"
        };
        /// <summary>
        /// Field names treated as database path disclosure. They are refused at the request top
        /// level and inside principal, and HasPathKey searches for them at any depth in guest
        /// output.
        /// </summary>
        private static readonly HashSet<string> PathFields = new(StringComparer.Ordinal)
        {
            "databasePath", "dbPath", "sqlitePath", "connectionString", "filePath",
            "dataDirectory", "database", "sqliteFile", "storagePath", "cellDbPath", "path"
        };
        /// <summary>
        /// Case-insensitive credential names. They are rejected as keys and as property names
        /// inside put values and added mapping values, and replaced by [redacted] in exported kv
        /// entries.
        /// </summary>
        private static readonly HashSet<string> SecretKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "authorization", "bearer", "token", "accesstoken", "refreshtoken", "password",
            "secret", "apikey", "cookie", "privatekey", "credential"
        };
        /// <summary>
        /// The only dispositions Uninstall accepts. delete drops the namespace; retain keeps its
        /// data but clears its digests.
        /// </summary>
        private static readonly HashSet<string> Dispositions = new(StringComparer.Ordinal)
        {
            "delete", "retain"
        };
        /// <summary>
        /// injectCrash values that simulate a crash. Any other value is ignored, and the command
        /// runs normally.
        /// </summary>
        private static readonly HashSet<string> CrashPoints = new(StringComparer.Ordinal)
        {
            "before-commit", "after-snapshot"
        };
        /// <summary>
        /// Catalog status values. revoked and yanked both deny access, in TryAuthorizeCatalog and
        /// in RollbackDigest.
        /// </summary>
        private static readonly HashSet<string> PackageStatuses = new(StringComparer.Ordinal)
        {
            "available", "revoked", "yanked"
        };

        /// <summary>
        /// Carries the code, pointer and message found by SecretIn, so callers can turn a hit into
        /// a Blocked result.
        /// </summary>
        private readonly record struct SecretHit(string Code, string Pointer, string Message);

        /// <summary>
        /// Parsed migration mapping. Rename maps an old key to a new key, Drop lists keys to
        /// remove, and Add maps a new key to raw JSON text.
        /// </summary>
        private sealed class MappingState
        {
            public Dictionary<string, string> Rename { get; } = new(StringComparer.Ordinal);
            public List<string> Drop { get; } = new();
            public Dictionary<string, string> Add { get; } = new(StringComparer.Ordinal);
        }

        // Deterministic per (account, package, contribution, instance). Opaque
        // seam only — carries no host, database, or secret material.
        public static string NamespaceHandle(string accountId, string packageId,
            string contributionId, string instanceId)
        {
            // Hashes the versioned, pipe-joined identity, so the same four ids always give the
            // same handle. The digest is not part of the input, so a package update keeps the
            // handle.
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(
                $"v1|{accountId}|{packageId}|{contributionId}|{instanceId}"));
            // Keeps the first 32 hex characters (the value of DefaultMaxKeys), which is 16 of the
            // 32 hash bytes, lowercased and placed after the prefix.
            return HandlePrefix + Convert.ToHexString(bytes)[..DefaultMaxKeys].ToLowerInvariant();
        }

        /// <summary>
        /// Creates a new empty store on every call, so no state carries over between calls. Once
        /// validation passes, any command that needs an existing namespace ends in
        /// missing_namespace.
        /// </summary>
        public static ExtensionDurableDataResult Apply(JsonElement document)
            => Apply(new ExtensionDurableDataStore(), document);

        // Entry point. Validates principal + catalog FIRST so an unauthorized
        // command can never mutate state.
        public static ExtensionDurableDataResult Apply(
            ExtensionDurableDataStore store, JsonElement document)
        {
            // Checks run in a fixed order: shape, path fields, unknown fields, command, crash
            // state, principal, handle, catalog, authorization. Each failure returns at once
            // without touching the store.
            if (document.ValueKind != JsonValueKind.Object)
                return Blocked("not_object", "/", "Durable data command must be an object.");
            // Only top-level names are checked here. Names inside principal are checked by
            // TryReadPrincipal.
            var leakPath = FindPathField(document);
            if (leakPath != null)
                return Blocked("guest_database_path", "/" + leakPath, "Guests never receive database paths.");
            var unknown = UnknownField(document, RequestKeys);
            if (unknown != null)
                return Blocked("unknown_field", "/" + unknown, $"Unknown field {unknown}.");

            var command = Str(document, "command");
            if (command is null || !Commands.Contains(command))
                return Blocked("unknown_command", "/command", $"Unknown durable data command {command}.".Trim());

            // crash needs no principal or catalog. It sets the flag even if the store has already
            // crashed.
            if (command == "crash")
            {
                store.Crashed = true;
                return Ok(guest: Obj(("storage", Storage), ("crashed", true)));
            }
            // While the store is crashed, every command except recover is refused, so nothing runs
            // on a namespace whose journal is still pending.
            if (store.Crashed && command != "recover")
                return Blocked("crash_pending", "/", "Store crashed; recover before further commands.");
            // recover also needs no principal; it repairs every namespace in the store in one
            // pass.
            if (command == "recover")
                return Recover(store);

            if (!TryReadPrincipal(document, out var principal, out var principalError))
                return principalError!.Value;
            // A supplied handle must equal the one derived from the principal, so a request cannot
            // address a sibling namespace by handle.
            var suppliedHandle = Str(document, "namespaceHandle");
            if (suppliedHandle != null && suppliedHandle != NamespaceHandle(principal))
                return Blocked("isolation_violation", "/namespaceHandle", "Durable data is scoped to account, package, contribution, and instance.");

            // The catalog arrives with each request, and authorization uses only the entries this
            // request carries.
            if (!TryReadCatalog(document, out var byDigest, out var catalogError))
                return catalogError!.Value;
            // The principal's digest must be listed, must belong to the same package, and must not
            // be revoked or yanked. This runs for open as well.
            if (!TryAuthorizeCatalog(principal, byDigest, out var entry, out var denied))
                return denied!.Value;

            // open is handled before WithNamespace because it may create the namespace that
            // WithNamespace requires to exist.
            if (command == "open")
                return Open(store, document, principal);

            // WithNamespace resolves the namespace and checks it against namespace state. The
            // lambda then runs Dispatch with the resolved namespace.
            return WithNamespace(store, command, document, principal, ns =>
                Dispatch(store, command, document, principal, ns));
        }

        // --- crash recovery ---------------------------------------------

        private static ExtensionDurableDataResult Recover(ExtensionDurableDataStore store)
        {
            // A migrating journal with a snapshot is rolled back to that snapshot, restoring
            // records and schema version. A committing journal is just cleared, because those
            // paths stop before changing Records. Any open transaction is dropped along with its
            // staged writes.
            foreach (var rec in store.Namespaces.Values)
            {
                if (rec.Journal?.Phase == "migrating" && rec.Journal.Snapshot is { } snapshot)
                    RestoreSnapshot(rec, snapshot);
                rec.Tx = null;
                rec.Journal = null;
            }
            // The flag is cleared only after every namespace is repaired; the next command is then
            // allowed through.
            store.Crashed = false;
            return Ok(guest: Obj(("storage", Storage), ("crashed", false), ("recovered", true)));
        }

        // --- open --------------------------------------------------------

        private static ExtensionDurableDataResult Open(
            ExtensionDurableDataStore store, JsonElement document, PrincipalState principal)
        {
            // A supplied quota is validated on every open, but it is only used when the namespace
            // is created. Reopening keeps the existing quota.
            QuotaState? requestedQuota = null;
            // A quota given as JSON null is treated the same as an absent one.
            if (document.TryGetProperty("quota", out var quotaRaw) &&
                quotaRaw.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
                && !TryReadQuota(quotaRaw, out requestedQuota, out var quotaError))
                return quotaError!.Value;

            // Lookup is by identity, not handle. ByIdentity maps identity to handle and Namespaces
            // maps handle to state; the namespace counts as open only when both lookups succeed.
            var identityKey = IdentityKey(principal);
            if (store.ByIdentity.TryGetValue(identityKey, out var handle)
                && store.Namespaces.TryGetValue(handle, out var existing))
            {
                // Reopening after update-digest or a retain uninstall is refused until
                // reauthorization, the same as for other commands.
                if (!TryBindAuthorized(existing, principal, "open", out var bindDenied))
                    return bindDenied!.Value;
                // An expectedRevision given as an Int32 must equal the current revision. For
                // example, expecting 3 when the revision is 4 returns concurrent_update.
                if (MismatchedRevision(document, existing))
                    return Concurrent(existing);
                return Success(existing, Obj(("opened", true)));
            }

            var quota = requestedQuota ?? new QuotaState
            {
                MaxKeys = DefaultMaxKeys,
                MaxBytes = DefaultMaxBytes,
                MaxBlobBytes = DefaultMaxBlobBytes
            };
            var newHandle = NamespaceHandle(principal);
            // The new namespace starts with the principal's digest authorized. Schema version,
            // revision and disposition are not set here.
            var ns = new NamespaceState
            {
                AccountId = principal.AccountId,
                PackageId = principal.PackageId,
                ContributionId = principal.ContributionId,
                InstanceId = principal.InstanceId,
                Handle = newHandle,
                AuthorizedDigest = principal.Digest,
                Quota = quota
            };
            // Both maps are written so that later identity lookups resolve to this handle.
            // Uninstall with delete removes the entry from both.
            store.Namespaces[newHandle] = ns;
            store.ByIdentity[identityKey] = newHandle;
            return Success(ns, Obj(("opened", true)));
        }

        // --- resolve + authorize -----------------------------------------

        private static ExtensionDurableDataResult WithNamespace(
            ExtensionDurableDataStore store, string command, JsonElement document,
            PrincipalState principal, Func<NamespaceState, ExtensionDurableDataResult> then)
        {
            // Absence from either map means the namespace was never opened in this store or was
            // deleted by uninstall.
            if (!store.ByIdentity.TryGetValue(IdentityKey(principal), out var handle) ||
                !store.Namespaces.TryGetValue(handle, out var ns))
                return Blocked("missing_namespace", "/principal", "Namespace is not open.");

            var suppliedHandle = Str(document, "namespaceHandle");
            if (suppliedHandle != null && suppliedHandle != ns.Handle)
                return Blocked("isolation_violation", "/namespaceHandle", "Durable data is scoped to account, package, contribution, and instance.");
            // Compares the stored identity with the principal field by field, as a second
            // isolation guard beside the handle comparison.
            if (ns.AccountId != principal.AccountId || ns.PackageId != principal.PackageId ||
                ns.ContributionId != principal.ContributionId || ns.InstanceId != principal.InstanceId)
                return Blocked("isolation_violation", "/principal", "Durable data is scoped to account, package, contribution, and instance.");

            // Digest binding is checked per command. reauthorize and rollback-digest bypass it so
            // that a namespace whose digest changed can regain access.
            if (!TryBindAuthorized(ns, principal, command, out var denied))
                return denied!.Value;
            // The revision check runs after authorization, so a stale digest is reported before a
            // revision mismatch.
            if (MismatchedRevision(document, ns))
                return Concurrent(ns);

            return then(ns);
        }

        private static ExtensionDurableDataResult Dispatch(
            ExtensionDurableDataStore store, string command, JsonElement document,
            PrincipalState principal, NamespaceState ns)
        {
            // backup and export share one handler. open, crash and recover are handled earlier in
            // Apply; the default arm covers any other name not listed here.
            return command switch
            {
                "put" => PutKv(store, document, ns),
                "get" => GetKv(document, ns),
                "delete" => DeleteKey(store, document, ns, kind: "kv"),
                "list" => ListKeys(ns),
                "put-blob" => PutBlob(store, document, ns),
                "get-blob" => GetBlob(document, ns),
                "delete-blob" => DeleteKey(store, document, ns, kind: "blob"),
                "begin" => Begin(store, ns),
                "commit" => Commit(store, document, ns),
                "abort" => Abort(document, ns),
                "migrate" => Migrate(store, document, ns),
                "rollback" => RollbackSchema(store, document, ns),
                "backup" or "export" => ExportNs(ns),
                "uninstall" => Uninstall(store, document, ns),
                "update-digest" => UpdateDigest(document, ns),
                "rollback-digest" => RollbackDigest(document, ns),
                "reauthorize" => Reauthorize(principal, ns),
                _ => Blocked("unknown_command", "/command", $"Unknown durable data command {command}.")
            };
        }

        // --- kv / blob operations ----------------------------------------

        private static ExtensionDurableDataResult PutKv(
            ExtensionDurableDataStore store, JsonElement document, NamespaceState ns)
        {
            if (!TryReadKey(document, out var key, out var keyError)) return keyError!.Value;
            // An explicit JSON null is accepted as a value; only an absent field is refused.
            if (!document.TryGetProperty("value", out var value) || value.ValueKind == JsonValueKind.Undefined)
                return Blocked("missing_value", "/value", "Put requires a JSON value.");
            // The put is blocked if any string in the value tree has a secret shape or any
            // property at any depth has a credential name.
            if (SecretIn(value, keysAreSecret: true) is { } valueHit)
                return Blocked(valueHit.Code, valueHit.Pointer, valueHit.Message);
            // The value is stored as raw JSON text, and Bytes counts its UTF-8 length. So {"x":1}
            // costs 7 bytes, and the string "hi" costs 4 because the quotes count.
            return WriteRecord(store, document, ns, key,
                MakeRecord("kv", value.GetRawText(), null));
        }

        private static ExtensionDurableDataResult PutBlob(
            ExtensionDurableDataStore store, JsonElement document, NamespaceState ns)
        {
            if (!TryReadKey(document, out var key, out var keyError)) return keyError!.Value;
            // The blob must be a JSON string; a number or any other kind reads as missing.
            var blob = Str(document, "blob");
            if (blob is null)
                return Blocked("missing_value", "/blob", "Blob put requires a string blob.");
            if (SecretInString(blob))
                return Blocked("secret_in_value", "/blob", "Durable values cannot contain secrets.");
            var contentType = Str(document, "contentType") ?? "application/octet-stream";
            // The blob is stored as a serialized JSON string so GetBlob and ExportNs can parse it
            // back. Bytes counts only the raw text, so blob text hi costs 2 bytes, while the same
            // text put as a kv value costs 4.
            var json = JsonSerializer.Serialize(blob);
            return WriteRecord(store, document, ns, key, new RecordState
            {
                Kind = "blob",
                Json = json,
                ContentType = contentType,
                Bytes = Encoding.UTF8.GetByteCount(blob)
            });
        }

        // Stages inside an open transaction; otherwise writes are atomic and
        // serialized. Quotas are enforced either way.
        private static ExtensionDurableDataResult WriteRecord(
            ExtensionDurableDataStore store, JsonElement document, NamespaceState ns,
            string key, RecordState record)
        {
            // A transactionId given when no transaction is open, or one naming a different
            // transaction, is stale. Omitting the id while a transaction is open still stages the
            // write.
            if (!TryTxMatch(document, ns, out var txError)) return txError!.Value;
            var tx = ns.Tx;
            if (tx != null)
            {
                // Quota is checked against what the namespace would hold if the transaction
                // committed with this write included. Staging therefore stops at the same limits
                // Commit enforces.
                var projected = Overlay(Visible(ns), tx.Staging);
                projected[key] = record;
                if (!TryQuota(ns.Quota, projected, out var quotaError)) return quotaError!.Value;
                // Staged writes are visible to get, list and export through Visible. Records and
                // Revision stay unchanged until commit.
                tx.Staging[key] = record;
                return Success(ns, Obj(
                    ("key", key), ("written", true), ("committed", false),
                    ("transactionId", tx.Id)));
            }

            // Crash injection only applies outside a transaction. The committing journal marks the
            // stop while Records stay untouched, so recover simply clears it.
            if (CrashPoint(document))
            {
                ns.Journal = new JournalState { Phase = "committing" };
                store.Crashed = true;
                return Blocked("crash_injected", "/", "Command stopped before commit to simulate a crash.");
            }
            // Writes into a copy and swaps it in only after the quota check passes, so a failed
            // put leaves Records unchanged.
            var next = new Dictionary<string, RecordState>(ns.Records, StringComparer.Ordinal);
            next[key] = record;
            if (!TryQuota(ns.Quota, next, out var quotaError2)) return quotaError2!.Value;
            ns.Records = next;
            ns.Revision += 1;
            return Success(ns, Obj(("key", key), ("written", true), ("committed", true)));
        }

        private static ExtensionDurableDataResult GetKv(JsonElement document, NamespaceState ns)
        {
            if (!TryReadKey(document, out var key, out var keyError)) return keyError!.Value;
            // A key holding a blob reads as absent here, just as a kv key reads as absent in
            // GetBlob.
            if (!Visible(ns).TryGetValue(key, out var record) || record.Kind != "kv")
                return Success(ns, Obj(("key", key), ("exists", false), ("value", null)));
            // The root element is cloned because the parsed document is disposed when this method
            // returns.
            using var doc = JsonDocument.Parse(record.Json);
            return Success(ns, Obj(("key", key), ("exists", true), ("kind", "kv")), value: doc.RootElement.Clone());
        }

        private static ExtensionDurableDataResult GetBlob(JsonElement document, NamespaceState ns)
        {
            if (!TryReadKey(document, out var key, out var keyError)) return keyError!.Value;
            if (!Visible(ns).TryGetValue(key, out var record) || record.Kind != "blob")
                return Success(ns, Obj(("key", key), ("exists", false), ("blob", null)));
            using var doc = JsonDocument.Parse(record.Json);
            var blob = doc.RootElement.GetString()!;
            // The blob text is placed in the guest view. Success therefore refuses the read if the
            // text contains a path-like pattern such as /var/lib/.
            return Success(ns, Obj(("key", key), ("exists", true), ("blob", blob),
                ("contentType", record.ContentType), ("kind", "blob")), blob: doc.RootElement.Clone());
        }

        private static ExtensionDurableDataResult DeleteKey(
            ExtensionDurableDataStore store, JsonElement document, NamespaceState ns, string kind)
        {
            if (!TryReadKey(document, out var key, out var keyError)) return keyError!.Value;
            if (!TryTxMatch(document, ns, out var txError)) return txError!.Value;
            // Deleting a key that holds the other kind is not an error. The call returns deleted
            // false and leaves the record in place.
            if (Visible(ns).TryGetValue(key, out var existing) && existing.Kind != kind)
                return Success(ns, Obj(("key", key), ("deleted", false), ("exists", true)));

            var tx = ns.Tx;
            if (tx != null)
            {
                // Staged as a tombstone, so Overlay removes the key from both the visible view and
                // the committed result.
                tx.Staging[key] = new RecordState { Kind = kind, Json = "null", Bytes = 0, Tombstone = true };
                return Success(ns, Obj(("key", key), ("deleted", true), ("committed", false), ("transactionId", tx.Id)));
            }
            if (CrashPoint(document))
            {
                ns.Journal = new JournalState { Phase = "committing" };
                store.Crashed = true;
                return Blocked("crash_injected", "/", "Command stopped before commit to simulate a crash.");
            }
            // Outside a transaction, a missing key still returns deleted true and increments the
            // revision.
            ns.Records.Remove(key);
            ns.Revision += 1;
            return Success(ns, Obj(("key", key), ("deleted", true), ("committed", true)));
        }

        private static ExtensionDurableDataResult ListKeys(NamespaceState ns)
        {
            var arr = new JsonArray();
            // kv and blob keys are listed together, including staged transaction changes, in
            // ordinal order so the output is stable.
            foreach (var key in Visible(ns).Keys.OrderBy(k => k, StringComparer.Ordinal))
                arr.Add(key);
            return Success(ns, new JsonObject { ["keys"] = arr });
        }

        private static ExtensionDurableDataResult Begin(ExtensionDurableDataStore store, NamespaceState ns)
        {
            // Only one transaction can be open per namespace; a second begin is refused rather
            // than nested.
            if (ns.Tx != null)
                return Blocked("transaction_open", "/command", "A transaction is already open.");
            ns.Tx = new TxState { Id = TxPrefix + store.NextTx() };
            return Success(ns, Obj(("transactionId", ns.Tx.Id), ("begun", true)));
        }

        private static ExtensionDurableDataResult Commit(
            ExtensionDurableDataStore store, JsonElement document, NamespaceState ns)
        {
            if (ns.Tx is null)
                return Blocked("transaction_missing", "/command", "No open transaction.");
            // The id is optional on commit, but if it is given it must match the open transaction.
            var claimed = Str(document, "transactionId");
            if (claimed != null && claimed != ns.Tx.Id)
                return Blocked("stale_transaction", "/transactionId", "Transaction id does not match the open transaction.");

            // Staged entries are replayed onto the committed records, and the quota is checked on
            // the merged result before anything is changed.
            var merged = Overlay(ns.Records, ns.Tx.Staging);
            if (!TryQuota(ns.Quota, merged, out var quotaError)) return quotaError!.Value;
            // A crash at this point keeps the transaction and Records as they are. recover then
            // drops the staged writes.
            if (CrashPoint(document))
            {
                ns.Journal = new JournalState { Phase = "committing" };
                store.Crashed = true;
                return Blocked("crash_injected", "/", "Command stopped before commit to simulate a crash.");
            }
            // A commit counts as one revision, however many writes were staged.
            ns.Records = merged;
            ns.Tx = null;
            ns.Revision += 1;
            ns.Journal = null;
            return Success(ns, Obj(("committed", true)));
        }

        private static ExtensionDurableDataResult Abort(JsonElement document, NamespaceState ns)
        {
            if (ns.Tx is null)
                return Blocked("transaction_missing", "/command", "No open transaction.");
            var claimed = Str(document, "transactionId");
            if (claimed != null && claimed != ns.Tx.Id)
                return Blocked("stale_transaction", "/transactionId", "Transaction id does not match the open transaction.");
            // Discards the staging area without touching Records or Revision.
            ns.Tx = null;
            return Success(ns, Obj(("aborted", true)));
        }

        // --- migration / rollback ----------------------------------------

        private static ExtensionDurableDataResult Migrate(
            ExtensionDurableDataStore store, JsonElement document, NamespaceState ns)
        {
            // Migration is refused while a transaction is open, because it replaces Records as a
            // whole.
            if (ns.Tx != null)
                return Blocked("transaction_open", "/command", "A transaction is already open.");
            // Only single steps are allowed: fromVersion 2 with toVersion 3 passes, while 2 to 4
            // fails. Both values must be Int32 numbers.
            if (!TryInt(document, "fromVersion", out var from) || !TryInt(document, "toVersion", out var to) || to != from + 1)
                return Blocked("incompatible_schema", "/toVersion", "Migration toVersion must be fromVersion + 1.");
            if (from != ns.SchemaVersion)
                return Blocked("incompatible_schema", "/fromVersion", "Migration fromVersion must match the namespace schema version.");
            // A missing or null mapping is an empty mapping, which gives a version bump that
            // leaves the records as they are.
            if (!TryReadMapping(document, out var mapping, out var mappingError))
                return mappingError!.Value;

            // The snapshot deep-copies the records together with the current schema version,
            // before anything changes.
            var snapshot = CloneRecords(ns.Records, ns.SchemaVersion);
            // Because the journal holds the snapshot from here on, recover undoes a crash that
            // happens anywhere after this point.
            ns.Journal = new JournalState { Phase = "migrating", Snapshot = snapshot };
            if (CrashPoint(document))
            {
                store.Crashed = true;
                return Blocked("crash_injected", "/", "Command stopped before commit to simulate a crash.");
            }
            // The mapping is applied to a copy, so on failure Records are unchanged and the
            // journal is simply dropped.
            if (!TryApplyMapping(ns.Records, mapping, out var next, out var mapError))
            {
                ns.Journal = null;
                return mapError!.Value;
            }
            if (!TryQuota(ns.Quota, next, out var quotaError))
            {
                RestoreSnapshot(ns, snapshot);
                ns.Journal = null;
                return quotaError!.Value;
            }
            ns.Records = next;
            ns.SchemaVersion = to;
            // The pre-migration snapshot is kept for RollbackSchema. It holds only one step back,
            // and the next migrate replaces it.
            ns.MigrateSnapshot = snapshot;
            ns.Journal = null;
            ns.Revision += 1;
            return Success(ns, Obj(("migrated", true), ("schemaVersion", ns.SchemaVersion)));
        }

        private static ExtensionDurableDataResult RollbackSchema(
            ExtensionDurableDataStore store, JsonElement document, NamespaceState ns)
        {
            // Schema rollback is also refused while a transaction is open, since it too replaces
            // Records as a whole.
            if (ns.Tx != null)
                return Blocked("transaction_open", "/command", "A transaction is already open.");
            if (ns.MigrateSnapshot is null)
                return Blocked("nothing_to_rollback", "/command", "No migration snapshot to roll back.");
            // A crash here is journaled with the migration snapshot, so recover restores that
            // snapshot and completes the rollback.
            if (CrashPoint(document))
            {
                ns.Journal = new JournalState { Phase = "migrating", Snapshot = ns.MigrateSnapshot };
                store.Crashed = true;
                return Blocked("crash_injected", "/", "Command stopped before commit to simulate a crash.");
            }
            // Restores both records and schema version. Clearing MigrateSnapshot makes a second
            // rollback fail with nothing_to_rollback.
            RestoreSnapshot(ns, ns.MigrateSnapshot);
            ns.MigrateSnapshot = null;
            ns.Journal = null;
            ns.Revision += 1;
            return Success(ns, Obj(("rolledBack", true), ("schemaVersion", ns.SchemaVersion)));
        }

        // --- backup / export ---------------------------------------------

        private static ExtensionDurableDataResult ExportNs(NamespaceState ns)
        {
            var entries = new JsonObject();
            var blobs = new JsonObject();
            // The export reads the visible view, so staged but uncommitted changes from an open
            // transaction are included.
            foreach (var (key, record) in Visible(ns).OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                using var doc = JsonDocument.Parse(record.Json);
                // Blobs and kv entries go into separate objects. Blob text is redacted whole if it
                // matches a secret shape, while kv values are redacted string by string and under
                // credential-named properties.
                if (record.Kind == "blob")
                    blobs[key] = new JsonObject
                    {
                        ["contentType"] = record.ContentType,
                        ["blob"] = RedactIfSecret(doc.RootElement),
                        ["bytes"] = record.Bytes
                    };
                else
                    entries[key] = JsonNode.Parse(JsonSerializer.Serialize(RedactNode(doc.RootElement)));
            }
            var export = El(new JsonObject
            {
                ["storage"] = Storage,
                ["handle"] = ns.Handle,
                ["accountId"] = ns.AccountId,
                ["packageId"] = ns.PackageId,
                ["contributionId"] = ns.ContributionId,
                ["instanceId"] = ns.InstanceId,
                ["schemaVersion"] = ns.SchemaVersion,
                ["disposition"] = ns.Disposition,
                ["authorizedDigest"] = ns.AuthorizedDigest,
                ["entries"] = entries,
                ["blobs"] = blobs
            });
            // The whole export is checked for path field names and path-like text and refused if
            // any is found. For example, a stored value containing Data Source= blocks it.
            if (GuestViewExposesDatabasePath(export))
                return Blocked("guest_database_path", "/export", "Guests never receive database paths.");
            // The export travels in its own result slot; the guest view carries only exported true
            // plus handle, version and usage.
            return Ok(handle: ns.Handle, guest: GuestView(ns, Obj(("exported", true))), export: export);
        }

        // --- uninstall / disposition ---------------------------------------

        private static ExtensionDurableDataResult Uninstall(
            ExtensionDurableDataStore store, JsonElement document, NamespaceState ns)
        {
            var disposition = Str(document, "disposition");
            if (disposition is null || !Dispositions.Contains(disposition))
                return Blocked("unknown_field", "/disposition", "Uninstall disposition must be retain or delete.");
            // delete removes the namespace from both maps. A later open with the same identity
            // creates a fresh empty namespace under the same handle.
            if (disposition == "delete")
            {
                store.Namespaces.Remove(ns.Handle);
                store.ByIdentity.Remove(IdentityKey(ns));
                return Ok(handle: ns.Handle, guest: Obj(
                    ("storage", Storage), ("handle", ns.Handle), ("disposition", "delete"), ("deleted", true)));
            }
            // retain keeps the records but clears every digest, so TryBindAuthorized blocks every
            // command except reauthorize and rollback-digest. With StaleDigest gone,
            // rollback-digest fails too, leaving only reauthorize.
            ns.StaleDigest = null;
            ns.AuthorizedDigest = null;
            ns.PendingDigest = null;
            ns.Disposition = "retain";
            // Any open transaction is discarded along with its staged writes.
            ns.Tx = null;
            ns.Revision += 1;
            return Success(ns, Obj(("retained", true), ("disposition", "retain")));
        }

        // --- package update / digest -------------------------------------

        private static ExtensionDurableDataResult UpdateDigest(JsonElement document, NamespaceState ns)
        {
            var next = Str(document, "nextDigest");
            if (next is null || !DigestPattern.IsMatch(next))
                return Blocked("invalid_digest", "/nextDigest", "Digest must be sha256:<64 hex>.");
            // The current digest becomes stale and the new one pending, and nothing is authorized
            // until reauthorize. For example, with A authorized, updating to B leaves Stale A,
            // Pending B, Authorized null.
            ns.StaleDigest = ns.AuthorizedDigest;
            ns.PendingDigest = next;
            ns.AuthorizedDigest = null;
            ns.Revision += 1;
            return Success(ns, Obj(("digestUpdated", true), ("pendingDigest", next)));
        }

        private static ExtensionDurableDataResult RollbackDigest(JsonElement document, NamespaceState ns)
        {
            if (ns.StaleDigest is null)
                return Blocked("nothing_to_rollback", "/command", "No previous digest to roll back.");
            // Checks the stale digest against this request's catalog, because Apply only checked
            // the principal's digest.
            if (!TryReadCatalog(document, out var byDigest, out var catalogError))
                return catalogError!.Value;
            if (!byDigest.TryGetValue(ns.StaleDigest, out var entry) || entry.PackageId != ns.PackageId)
                return Blocked("unknown_digest", "/catalog", $"Digest is not in the closed catalog.");
            if (entry.Status is "revoked" or "yanked")
                return Blocked("package_revoked", "/catalog", $"Digest {ns.StaleDigest} is revoked and cannot read retained data.");
            // Continuing the example, Stale A, Pending B, Authorized null becomes Authorized A,
            // Pending null, Stale null, with the disposition active.
            ns.PendingDigest = ns.AuthorizedDigest;
            ns.AuthorizedDigest = ns.StaleDigest;
            ns.StaleDigest = null;
            ns.Disposition = "active";
            ns.Revision += 1;
            return Success(ns, Obj(("digestRolledBack", true), ("authorizedDigest", ns.AuthorizedDigest)));
        }

        // --- reauthorization ---------------------------------------------

        private static ExtensionDurableDataResult Reauthorize(PrincipalState principal, NamespaceState ns)
        {
            // Nothing changes when the principal's digest is already authorized and the
            // disposition is active.
            if (ns.AuthorizedDigest == principal.Digest && ns.Disposition == "active")
                return Success(ns, Obj(("reauthorized", true)));
            // When a digest is pending, only that digest may take over. When none is pending, as
            // after a retain uninstall, any digest that passed the catalog check in Apply is
            // accepted.
            if (ns.PendingDigest != null && principal.Digest != ns.PendingDigest)
                return Blocked("stale_digest", "/principal/digest", $"Digest {principal.Digest} is stale and cannot read retained data without reauthorization.");
            ns.AuthorizedDigest = principal.Digest;
            ns.PendingDigest = null;
            ns.Disposition = "active";
            ns.Revision += 1;
            return Success(ns, Obj(("reauthorized", true)));
        }

        private static bool TryBindAuthorized(
            NamespaceState ns, PrincipalState principal, string command, out ExtensionDurableDataResult? error)
        {
            error = null;
            if (command is "reauthorize" or "rollback-digest")
                return true;
            // An authorized digest that differs from the principal's means the principal's digest
            // is stale.
            if (ns.AuthorizedDigest != null && ns.AuthorizedDigest != principal.Digest)
            {
                error = Stale(principal);
                return false;
            }
            // With nothing authorized, presenting the old stale digest gives stale_digest. Any
            // other digest, including the pending one, is told to reauthorize first.
            if (ns.AuthorizedDigest is null)
            {
                error = principal.Digest == ns.StaleDigest
                    ? Stale(principal)
                    : Blocked("reauthorization_required", "/principal/digest", "Retained durable data requires reauthorization of an available digest.");
                return false;
            }
            return true;
        }

        private static ExtensionDurableDataResult Stale(PrincipalState principal)
            => Blocked("stale_digest", "/principal/digest", $"Digest {principal.Digest} is stale and cannot read retained data without reauthorization.");

        // --- catalog / principal authorization ---------------------------

        private static bool TryAuthorizeCatalog(
            PrincipalState principal, Dictionary<string, CatalogRecord> byDigest,
            out CatalogRecord record, out ExtensionDurableDataResult? error)
        {
            error = null;
            if (!byDigest.TryGetValue(principal.Digest, out record))
            {
                error = Blocked("unknown_digest", "/principal/digest", "Digest is not in the closed catalog.");
                return false;
            }
            // A digest listed under another package counts as an isolation violation, so one
            // package cannot present another package's digest.
            if (record.PackageId != principal.PackageId)
            {
                error = Blocked("isolation_violation", "/principal/digest", "Durable data is scoped to account, package, contribution, and instance.");
                return false;
            }
            if (record.Status is "revoked" or "yanked")
            {
                error = Blocked("package_revoked", "/principal/digest", $"Digest {principal.Digest} is revoked and cannot read retained data.");
                return false;
            }
            return true;
        }

        private static bool TryReadPrincipal(
            JsonElement document, out PrincipalState principal, out ExtensionDurableDataResult? error)
        {
            principal = default;
            error = null;
            if (!document.TryGetProperty("principal", out var p) || p.ValueKind != JsonValueKind.Object)
            {
                error = Blocked("missing_principal", "/principal", "Principal account, package, contribution, instance, and digest are required.");
                return false;
            }
            // Path names are checked before unknown fields, so they are reported as
            // guest_database_path rather than unknown_field.
            var leak = FindPathField(p);
            if (leak != null)
            {
                error = Blocked("guest_database_path", "/principal/" + leak, "Guests never receive database paths.");
                return false;
            }
            var unknown = UnknownField(p, PrincipalKeys);
            if (unknown != null)
            {
                error = Blocked("unknown_field", "/principal/" + unknown, $"Unknown field {unknown}.");
                return false;
            }
            var accountId = Str(p, "accountId");
            var packageId = Str(p, "packageId");
            var contributionId = Str(p, "contributionId");
            var instanceId = Str(p, "instanceId");
            var digest = Str(p, "digest");
            // Fields are validated in a fixed order, and only the first failure is reported.
            if (accountId is null || !AccountIdPattern.IsMatch(accountId))
            {
                error = Blocked("invalid_account_id", "/principal/accountId", "Account id is invalid.");
                return false;
            }
            if (packageId is null || !PackageIdPattern.IsMatch(packageId))
            {
                error = Blocked("invalid_package_id", "/principal/packageId", "Package id is invalid.");
                return false;
            }
            if (contributionId is null || !PackageIdPattern.IsMatch(contributionId))
            {
                error = Blocked("invalid_contribution_id", "/principal/contributionId", "Contribution id is invalid.");
                return false;
            }
            if (instanceId is null || !AccountIdPattern.IsMatch(instanceId))
            {
                error = Blocked("invalid_instance_id", "/principal/instanceId", "Instance id is invalid.");
                return false;
            }
            if (digest is null || !DigestPattern.IsMatch(digest))
            {
                error = Blocked("invalid_digest", "/principal/digest", "Digest must be sha256:<64 hex>.");
                return false;
            }
            principal = new PrincipalState(accountId, packageId, contributionId, instanceId, digest);
            return true;
        }

        private static bool TryReadCatalog(
            JsonElement document, out Dictionary<string, CatalogRecord> byDigest,
            out ExtensionDurableDataResult? error)
        {
            byDigest = new Dictionary<string, CatalogRecord>(StringComparer.Ordinal);
            error = null;
            if (!document.TryGetProperty("catalog", out var catalog) || catalog.ValueKind != JsonValueKind.Array)
            {
                error = Blocked("missing_catalog", "/catalog", "Catalog is required to authorize durable data access.");
                return false;
            }
            // index counts catalog entries for error pointers such as /catalog/2/digest.
            var index = 0;
            foreach (var entry in catalog.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object)
                {
                    error = Blocked("not_object", $"/catalog/{index}", "Catalog entries must be objects.");
                    return false;
                }
                var unknown = UnknownField(entry, CatalogKeys);
                if (unknown != null)
                {
                    error = Blocked("unknown_field", $"/catalog/{index}/{unknown}", $"Unknown field {unknown}.");
                    return false;
                }
                var packageId = Str(entry, "packageId");
                var digest = Str(entry, "digest");
                var status = Str(entry, "status") ?? "available";
                if (packageId is null || !PackageIdPattern.IsMatch(packageId))
                {
                    error = Blocked("invalid_package_id", $"/catalog/{index}/packageId", "Package id is invalid.");
                    return false;
                }
                if (digest is null || !DigestPattern.IsMatch(digest))
                {
                    error = Blocked("invalid_digest", $"/catalog/{index}/digest", "Digest must be sha256:<64 hex>.");
                    return false;
                }
                if (!PackageStatuses.Contains(status))
                {
                    error = Blocked("unknown_field", $"/catalog/{index}/status", $"Unknown field {status}.");
                    return false;
                }
                // If a digest is listed twice, the later entry wins, so a trailing revoked entry
                // overrides an earlier available one.
                byDigest[digest] = new CatalogRecord(packageId, digest, status);
                index += 1;
            }
            // An empty catalog passes this check, but then TryAuthorizeCatalog fails every
            // principal with unknown_digest.
            return true;
        }

        // --- quota -------------------------------------------------------

        private static bool TryReadQuota(JsonElement raw, out QuotaState? quota, out ExtensionDurableDataResult? error)
        {
            quota = null;
            error = null;
            if (raw.ValueKind != JsonValueKind.Object)
            {
                error = Blocked("invalid_quota", "/quota", "Quota must be an object.");
                return false;
            }
            var unknown = UnknownField(raw, QuotaKeys);
            if (unknown != null)
            {
                error = Blocked("unknown_field", "/quota/" + unknown, $"Unknown field {unknown}.");
                return false;
            }
            // Missing or non-integer values fall back to the defaults; for example, maxKeys 1.5
            // becomes 32.
            var maxKeys = IntOr(raw, "maxKeys", DefaultMaxKeys);
            var maxBytes = IntOr(raw, "maxBytes", DefaultMaxBytes);
            var maxBlob = IntOr(raw, "maxBlobBytes", DefaultMaxBlobBytes);
            // Zero is accepted as a limit; with maxKeys 0, every put fails the quota check.
            if (maxKeys < 0 || maxBytes < 0 || maxBlob < 0)
            {
                error = Blocked("invalid_quota", "/quota", "Quota must be an object.");
                return false;
            }
            quota = new QuotaState { MaxKeys = maxKeys, MaxBytes = maxBytes, MaxBlobBytes = maxBlob };
            return true;
        }

        // --- key hygiene -------------------------------------------------

        private static bool TryReadKey(JsonElement document, out string key, out ExtensionDurableDataResult? error)
        {
            // A missing or non-string key becomes the empty string, which KeyPattern rejects.
            key = Str(document, "key") ?? "";
            error = null;
            if (!KeyPattern.IsMatch(key))
            {
                error = Blocked("invalid_key", "/key", "Durable keys must be bounded identifiers.");
                return false;
            }
            // Rejects a key that equals a credential name in any letter case, such as Password,
            // and any key containing secret-shaped text.
            if (SecretKeys.Contains(key) || SecretInString(key))
            {
                error = Blocked("secret_in_key", "/key", "Durable keys cannot contain secrets.");
                return false;
            }
            return true;
        }

        // --- migration mapping -------------------------------------------

        private static bool TryReadMapping(JsonElement document, out MappingState mapping, out ExtensionDurableDataResult? error)
        {
            mapping = new MappingState();
            error = null;
            if (!document.TryGetProperty("mapping", out var raw) ||
                raw.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                return true;
            if (raw.ValueKind != JsonValueKind.Object)
            {
                error = Blocked("incompatible_schema", "/mapping", "Migration mapping must be an object.");
                return false;
            }
            var unknown = UnknownField(raw, MappingKeys);
            if (unknown != null)
            {
                error = Blocked("unknown_field", "/mapping/" + unknown, $"Unknown field {unknown}.");
                return false;
            }
            // Entries of the wrong JSON kind are skipped: non-string rename targets and drop items
            // are ignored, and a rename that is not an object, or a drop that is not an array,
            // counts as empty.
            if (raw.TryGetProperty("rename", out var rename) && rename.ValueKind == JsonValueKind.Object)
                foreach (var pair in rename.EnumerateObject())
                    if (pair.Value.ValueKind == JsonValueKind.String)
                        mapping.Rename[pair.Name] = pair.Value.GetString()!;
            if (raw.TryGetProperty("drop", out var drop) && drop.ValueKind == JsonValueKind.Array)
                foreach (var key in drop.EnumerateArray())
                    if (key.ValueKind == JsonValueKind.String)
                        mapping.Drop.Add(key.GetString()!);
            // Add values are kept as raw JSON text; secret checks run only when TryApplyMapping
            // parses them.
            if (raw.TryGetProperty("add", out var add) && add.ValueKind == JsonValueKind.Object)
                foreach (var pair in add.EnumerateObject())
                    mapping.Add[pair.Name] = pair.Value.GetRawText();
            return true;
        }

        // Renames may not target an existing key and apply only when the
        // source key is present; drops happen first, then renames, then adds.
        private static bool TryApplyMapping(
            Dictionary<string, RecordState> records, MappingState mapping,
            out Dictionary<string, RecordState> next, out ExtensionDurableDataResult? error)
        {
            error = null;
            // Example: records a and b with drop [b], rename {a: c} and add {d: 1, c: 2}. The
            // result holds c, carrying a's record, and d with value 1; the add for c is skipped
            // because c already exists.
            next = new Dictionary<string, RecordState>(records, StringComparer.Ordinal);
            foreach (var key in mapping.Drop)
                next.Remove(key);
            foreach (var (from, to) in mapping.Rename)
            {
                // A rename whose source is absent, for instance because it was dropped first, is
                // ignored.
                if (next.TryGetValue(from, out var value))
                {
                    // Any rename onto an existing key fails the whole migration, and no partial
                    // result is kept.
                    if (next.ContainsKey(to))
                    {
                        error = Blocked("incompatible_schema", "/mapping/rename/" + from, $"Rename target {to} already exists.");
                        return false;
                    }
                    next.Remove(from);
                    next[to] = value;
                }
            }
            foreach (var (key, raw) in mapping.Add)
            {
                // Adds never overwrite an existing key, whether it was already there or came from
                // a rename.
                if (!next.ContainsKey(key))
                {
                    using var doc = JsonDocument.Parse(raw);
                    if (SecretIn(doc.RootElement, keysAreSecret: true) is { } hit)
                    {
                        error = Blocked(hit.Code, "/mapping/add/" + key, hit.Message);
                        return false;
                    }
                    // Added values always become kv records, sized by their raw text.
                    next[key] = MakeRecord("kv", raw, null);
                }
            }
            return true;
        }

        /// <summary>
        /// Bytes is the UTF-8 length of the stored JSON text, which for kv values includes quotes
        /// and punctuation.
        /// </summary>
        private static RecordState MakeRecord(string kind, string json, string? contentType)
            => new()
            {
                Kind = kind,
                Json = json,
                ContentType = contentType,
                Bytes = Encoding.UTF8.GetByteCount(json)
            };

        /// <summary>
        /// Copies each record so that later changes to live records do not alter the snapshot.
        /// </summary>
        private static SnapshotState CloneRecords(Dictionary<string, RecordState> records, int schemaVersion)
        {
            var clone = new Dictionary<string, RecordState>(StringComparer.Ordinal);
            foreach (var (key, rec) in records)
                clone[key] = new RecordState { Kind = rec.Kind, Json = rec.Json, ContentType = rec.ContentType, Bytes = rec.Bytes, Tombstone = rec.Tombstone };
            return new SnapshotState { SchemaVersion = schemaVersion, Records = clone };
        }

        /// <summary>
        /// Builds fresh record copies, so live Records never share objects with the snapshot.
        /// </summary>
        private static void RestoreSnapshot(NamespaceState ns, SnapshotState snapshot)
        {
            ns.SchemaVersion = snapshot.SchemaVersion;
            ns.Records = new Dictionary<string, RecordState>(StringComparer.Ordinal);
            foreach (var (key, rec) in snapshot.Records)
                ns.Records[key] = new RecordState { Kind = rec.Kind, Json = rec.Json, ContentType = rec.ContentType, Bytes = rec.Bytes };
        }

        // --- views -------------------------------------------------------

        private static Dictionary<string, RecordState> Visible(NamespaceState ns)
            => ns.Tx != null ? Overlay(ns.Records, ns.Tx.Staging) : ns.Records;

        /// <summary>
        /// Returns a new dictionary and leaves the baseline unmodified. A tombstone removes its
        /// key, and any other staged record replaces the baseline one.
        /// </summary>
        private static Dictionary<string, RecordState> Overlay(
            Dictionary<string, RecordState> baseline, Dictionary<string, RecordState> staging)
        {
            var merged = new Dictionary<string, RecordState>(baseline, StringComparer.Ordinal);
            foreach (var (key, rec) in staging)
            {
                if (rec.Tombstone)
                    merged.Remove(key);
                else
                    merged[key] = rec;
            }
            return merged;
        }

        // --- quota helpers -----------------------------------------------

        private static bool TryQuota(
            QuotaState quota, Dictionary<string, RecordState> records, out ExtensionDurableDataResult? error)
        {
            // Example with the defaults: 31 kv records of 200 bytes plus a 3000-byte blob give 32
            // keys and 9200 bytes. That passes the key limit but fails the byte limit (9200/8192).
            error = null;
            var keys = 0;
            var bytes = 0;
            var blobBytes = 0;
            foreach (var rec in records.Values)
            {
                keys += 1;
                bytes += rec.Bytes;
                if (rec.Kind == "blob")
                {
                    blobBytes += rec.Bytes;
                    // A single oversized blob is reported before any of the totals are compared.
                    if (rec.Bytes > quota.MaxBlobBytes)
                    {
                        error = Blocked("quota_exceeded", "/blob", $"Namespace quota exceeded ({rec.Bytes}/{quota.MaxBlobBytes} blob-bytes).");
                        return false;
                    }
                }
            }
            if (keys > quota.MaxKeys)
            {
                error = Blocked("quota_exceeded", "/key", $"Namespace quota exceeded ({keys}/{quota.MaxKeys} keys).");
                return false;
            }
            if (bytes > quota.MaxBytes)
            {
                error = Blocked("quota_exceeded", "/value", $"Namespace quota exceeded ({bytes}/{quota.MaxBytes} bytes).");
                return false;
            }
            if (blobBytes > quota.MaxBlobBytes)
            {
                error = Blocked("quota_exceeded", "/blob", $"Namespace quota exceeded ({blobBytes}/{quota.MaxBlobBytes} blob-bytes).");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Counts over the visible view, so the guest sees staged writes reflected in usedKeys and
        /// usedBytes.
        /// </summary>
        private static (int Keys, int Bytes) UsedOf(NamespaceState ns)
        {
            var keys = 0;
            var bytes = 0;
            foreach (var rec in Visible(ns).Values)
            {
                keys += 1;
                bytes += rec.Bytes;
            }
            return (keys, bytes);
        }

        // --- transactions ------------------------------------------------

        private static bool TryTxMatch(JsonElement document, NamespaceState ns, out ExtensionDurableDataResult? error)
        {
            error = null;
            var claimed = Str(document, "transactionId");
            // With no transaction open, any claimed id is stale; with one open, the id may be
            // omitted.
            if (ns.Tx is null)
            {
                if (claimed != null)
                {
                    error = Blocked("stale_transaction", "/transactionId", "Transaction id does not match the open transaction.");
                    return false;
                }
                return true;
            }
            if (claimed != null && claimed != ns.Tx.Id)
            {
                error = Blocked("stale_transaction", "/transactionId", "Transaction id does not match the open transaction.");
                return false;
            }
            return true;
        }

        // --- result builders ---------------------------------------------

        private static JsonObject GuestView(NamespaceState ns, JsonObject? extra)
        {
            var (usedKeys, usedBytes) = UsedOf(ns);
            var view = new JsonObject
            {
                ["handle"] = ns.Handle,
                ["storage"] = Storage,
                ["schemaVersion"] = ns.SchemaVersion,
                ["disposition"] = ns.Disposition,
                ["revision"] = ns.Revision,
                ["quota"] = new JsonObject
                {
                    ["maxKeys"] = ns.Quota.MaxKeys,
                    ["maxBytes"] = ns.Quota.MaxBytes,
                    ["maxBlobBytes"] = ns.Quota.MaxBlobBytes,
                    ["usedKeys"] = usedKeys,
                    ["usedBytes"] = usedBytes
                }
            };
            // Extra fields are deep-cloned because a JsonNode can have only one parent and these
            // already belong to extra. They can override base fields with the same name.
            if (extra != null)
                foreach (var (key, value) in extra)
                    view[key] = value?.DeepClone();
            // The open transaction id is added last, so it always reflects the namespace's current
            // transaction.
            if (ns.Tx != null)
                view["transactionId"] = ns.Tx.Id;
            return view;
        }

        private static ExtensionDurableDataResult Success(
            NamespaceState ns, JsonObject extra, JsonElement? value = null, JsonElement? blob = null,
            string? transactionId = null)
        {
            // Every successful namespace response passes this path check. A key or value whose
            // text looks like a host path therefore turns success into guest_database_path.
            var guest = El(GuestView(ns, extra));
            if (GuestViewExposesDatabasePath(guest))
                return Blocked("guest_database_path", "/guest", "Guests never receive database paths.");
            // The value slot takes the explicit value if one is given; otherwise it takes a
            // non-null value field from extra. A null value field leaves the slot null.
            JsonElement? resolved = value;
            if (resolved is null && extra.TryGetPropertyValue("value", out var node) && node is null)
                resolved = null;
            else if (resolved is null && extra.ContainsKey("value") && extra["value"] != null)
                resolved = El(extra["value"]!);
            // transactionId falls back to the one in extra, so staged writes report the id from
            // their own response.
            return new ExtensionDurableDataResult(
                true, null, null, null, guest, resolved, null,
                ns.Handle,
                transactionId ?? (extra.TryGetPropertyValue("transactionId", out var t) ? t?.GetValue<string>() : null),
                blob);
        }

        /// <summary>
        /// Used for crash, recover, delete uninstall and export. No path check runs here; ExportNs
        /// performs its own check.
        /// </summary>
        private static ExtensionDurableDataResult Ok(string? handle = null, JsonObject? guest = null, JsonElement? export = null)
            => new(true, null, null, null, guest is null ? null : El(guest), null, export, handle, null, null);

        private static ExtensionDurableDataResult Blocked(string code, string pointer, string message)
            => new(false, code, pointer, message, null, null, null, null, null, null);

        /// <summary>
        /// The message includes the current revision, so a caller can retry with the correct
        /// expectedRevision.
        /// </summary>
        private static ExtensionDurableDataResult Concurrent(NamespaceState ns)
            => Blocked("concurrent_update", "/expectedRevision", $"Revision {ns.Revision} does not match expected revision.");

        // --- identity helpers --------------------------------------------

        private static string NamespaceHandle(PrincipalState principal)
            => NamespaceHandle(principal.AccountId, principal.PackageId, principal.ContributionId, principal.InstanceId);

        /// <summary>
        /// The parts are joined with NUL, which none of the id patterns allow, so two distinct
        /// identities cannot produce the same key.
        /// </summary>
        private static string IdentityKey(PrincipalState principal)
            => $"{principal.AccountId}\0{principal.PackageId}\0{principal.ContributionId}\0{principal.InstanceId}";

        /// <summary>
        /// Must build exactly the same format as the principal overload, so that Uninstall removes
        /// the entry Open added.
        /// </summary>
        private static string IdentityKey(NamespaceState ns)
            => $"{ns.AccountId}\0{ns.PackageId}\0{ns.ContributionId}\0{ns.InstanceId}";

        /// <summary>
        /// An absent or non-Int32 expectedRevision means no revision check is made.
        /// </summary>
        private static bool MismatchedRevision(JsonElement document, NamespaceState ns)
            => TryInt(document, "expectedRevision", out var expected) && expected != ns.Revision;

        private static bool CrashPoint(JsonElement document)
        {
            var c = Str(document, "injectCrash");
            // Only the two named crash points trigger; any other string is treated as no crash.
            return c != null && CrashPoints.Contains(c);
        }

        // --- shape helpers -----------------------------------------------

        private static string? UnknownField(JsonElement obj, HashSet<string> allowed)
        {
            // Returns the first disallowed name in document order, or null if every name is
            // allowed.
            foreach (var prop in obj.EnumerateObject())
                if (!allowed.Contains(prop.Name))
                    return prop.Name;
            return null;
        }

        private static string? FindPathField(JsonElement obj)
        {
            // Checks top-level names only; HasPathKey is the recursive version used on output.
            foreach (var prop in obj.EnumerateObject())
                if (PathFields.Contains(prop.Name))
                    return prop.Name;
            return null;
        }

        private static bool HasPathKey(JsonElement value)
        {
            // Recurses through objects and arrays checking property names; string contents are
            // left to PathLeak.
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var prop in value.EnumerateObject())
                    {
                        if (PathFields.Contains(prop.Name) || HasPathKey(prop.Value))
                            return true;
                    }
                    return false;
                case JsonValueKind.Array:
                    foreach (var item in value.EnumerateArray())
                        if (HasPathKey(item))
                            return true;
                    return false;
                default:
                    return false;
            }
        }

        // True when a guest view carries any database/config path.
        public static bool GuestViewExposesDatabasePath(JsonElement? guest)
        {
            if (guest is null) return false;
            // Combines a structural check on field names with PathLeak over the serialized text,
            // which also catches a drive letter followed by a backslash inside any string.
            return HasPathKey(guest.Value) || PathLeak.IsMatch(guest.Value.GetRawText());
        }

        // Locates a secret value anywhere inside a value tree. In bodies,
        // credential-shaped keys count as secrets even when the value is a
        // placeholder; in exports only the value shape is flagged.
        private static SecretHit? SecretIn(JsonElement value, bool keysAreSecret)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    // Every string hit reports /value, whatever its depth. Property-name hits
                    // report one level, such as /value/token.
                    return SecretInString(value.GetString())
                        ? new SecretHit("secret_in_value", "/value", "Durable values cannot contain secrets.")
                        : null;
                case JsonValueKind.Array:
                    foreach (var item in value.EnumerateArray())
                    {
                        if (SecretIn(item, keysAreSecret) is { } hit)
                            return hit;
                    }
                    return null;
                case JsonValueKind.Object:
                    foreach (var prop in value.EnumerateObject())
                    {
                        // With keysAreSecret, a credential-named property blocks the value even
                        // when its value is harmless.
                        if (keysAreSecret && SecretKeys.Contains(prop.Name))
                            return new SecretHit("secret_in_value", "/value/" + prop.Name, "Durable values cannot contain secrets.");
                        if (SecretIn(prop.Value, keysAreSecret) is { } hit)
                            return hit;
                    }
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Null and empty strings are never treated as secrets.
        /// </summary>
        private static bool SecretInString(string? value)
            => !string.IsNullOrEmpty(value) &&
               (value.Contains(SecretCanary, StringComparison.Ordinal) || SecretShape.IsMatch(value));

        /// <summary>
        /// Strings are redacted whole or returned unchanged. Other kinds go through RedactNode and
        /// a serialize/parse round trip that produces a detached node.
        /// </summary>
        private static JsonNode RedactIfSecret(JsonElement value)
            => value.ValueKind == JsonValueKind.String && SecretInString(value.GetString())
                ? "[redacted]"
                : value.ValueKind == JsonValueKind.String
                    ? value.GetString()!
                    : JsonNode.Parse(JsonSerializer.Serialize(RedactNode(value)));

        /// <summary>
        /// Rebuilds the tree, replacing secret-shaped strings and every value under a
        /// credential-named property with [redacted]. Numbers, booleans and null are copied from
        /// their raw text.
        /// </summary>
        private static JsonNode RedactNode(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return SecretInString(value.GetString()) ? "[redacted]" : value.GetString()!;
                case JsonValueKind.Array:
                    var arr = new JsonArray();
                    foreach (var item in value.EnumerateArray())
                        arr.Add(RedactNode(item));
                    return arr;
                case JsonValueKind.Object:
                    var obj = new JsonObject();
                    foreach (var prop in value.EnumerateObject())
                        obj[prop.Name] = SecretKeys.Contains(prop.Name) ? "[redacted]" : RedactNode(prop.Value);
                    return obj;
                default:
                    return JsonNode.Parse(value.GetRawText())!;
            }
        }

        private static JsonElement El(JsonNode node)
        {
            // Round-trips through text and clones the root, so the returned element does not
            // depend on the disposed document.
            using var doc = JsonDocument.Parse(node.ToJsonString());
            return doc.RootElement.Clone();
        }

        private static JsonObject Obj(params (string, object?)[] pairs)
        {
            var obj = new JsonObject();
            // bool, int and string convert implicitly, other types such as long go through
            // JsonValue.Create, and JsonNode values are attached as they are.
            foreach (var (key, value) in pairs)
                obj[key] = value switch
                {
                    null => null,
                    JsonNode node => node,
                    bool b => (JsonNode)b,
                    int i => (JsonNode)i,
                    string s => (JsonNode)s,
                    _ => JsonValue.Create(value)
                };
            return obj;
        }

        /// <summary>
        /// Returns null for absent or non-string fields, so a numeric command or key reads as
        /// missing.
        /// </summary>
        private static string? Str(JsonElement obj, string name)
            => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        private static bool TryInt(JsonElement obj, string name, out int value)
        {
            value = 0;
            // Fails for non-numbers, fractional numbers and values outside the Int32 range,
            // leaving value at 0.
            return obj.TryGetProperty(name, out var raw) && raw.ValueKind == JsonValueKind.Number && raw.TryGetInt32(out value);
        }

        private static int IntOr(JsonElement obj, string name, int fallback)
            => TryInt(obj, name, out var value) ? value : fallback;
    }
}
