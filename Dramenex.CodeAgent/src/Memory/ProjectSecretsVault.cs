/*
 * Keeps named secrets for one project scope in a JSON vault file under the home directory, and
 * each value is encrypted before it is written. Writes read the file, change the in-memory name
 * map and swap the whole file in through a temporary copy. Reads decrypt entries on demand and
 * treat any entry that cannot be decrypted as missing. Windows uses DPAPI for the current user and
 * other platforms use AES-GCM with a key file under the home directory; the scheme tag stored with
 * each entry picks the decrypt path. A separate meta file lists only the names, so ReadMetaNames
 * can report which secrets exist without opening the vault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Dramenex.CodeAgent.Memory;

/// <summary>
/// Encrypted project-bound secrets vault. Unlike <see cref="WorkspaceEnvironmentStore"/>,
/// values are encrypted on disk (Windows DPAPI or Linux AES-GCM) and never exported to
/// prompts, transcripts, or plaintext files.
/// </summary>
public sealed class ProjectSecretsVault
{
    public const string MetaFileName = "secrets.meta.json";

    /// <summary>
    /// Bound into every AES-GCM seal as associated data; decrypting a bundle with different
    /// associated data fails the tag check.
    /// </summary>
    private static readonly byte[] AssociatedData = Encoding.UTF8.GetBytes("dramenex-project-secrets-vault-v1");
    /// <summary>
    /// Matches each run of characters other than letters, digits, dot, underscore and hyphen;
    /// SanitizeScopeId replaces each run with a single hyphen.
    /// </summary>
    private static readonly Regex ScopeSanitize = new(@"[^A-Za-z0-9._-]+", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // Windows DPAPI scheme tag (current user).
    private const string ProtectedDpapiScheme = "dpapi-current-user-v1";
    // Local encryption used on non-Windows platforms.
    private const string ProtectedLocalAesGcmScheme = "local-aes-gcm-v1";
    private const int LocalAesGcmKeyBytes = 32;
    /// <summary>
    /// Encrypt and Decrypt lay a bundle out as nonce (12 bytes), then ciphertext (same length as
    /// the plaintext), then tag (16 bytes), so the smallest valid bundle is 28 bytes.
    /// </summary>
    private const int LocalAesGcmNonceBytes = 12;
    private const int LocalAesGcmTagBytes = 16;

    private readonly string _dramenexHomeDir;
    private readonly string _scopeId;
    /// <summary>
    /// Serializes each read-modify-write sequence on this instance; it does not coordinate with
    /// other instances or processes that use the same file.
    /// </summary>
    private readonly object _gate = new();

    public ProjectSecretsVault(string dramenexHomeDir, string scopeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dramenexHomeDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeId);
        // Made absolute so that VaultFilePath and the key path do not shift when the current
        // directory changes.
        _dramenexHomeDir = Path.GetFullPath(dramenexHomeDir);
        _scopeId = SanitizeScopeId(scopeId);
    }

    /// <summary>
    /// The scope id is sanitized in the constructor, so the file name holds no path separators; a
    /// scope of "my app/web" gives project-secrets/my-app-web.vault.json.
    /// </summary>
    public string VaultFilePath =>
        Path.Combine(_dramenexHomeDir, "project-secrets", $"{_scopeId}.vault.json");

    /// <summary>
    /// Returns null instead of throwing when no scope can be formed. A non-blank workspace id is
    /// used trimmed; otherwise the scope is a hash of the working directory, and a blank directory
    /// yields no vault.
    /// </summary>
    public static ProjectSecretsVault TryCreate(string dramenexHomeDir, string workspaceId, string workingDirectory)
    {
        var home = ResolveHomeDir(dramenexHomeDir);
        if (string.IsNullOrWhiteSpace(home))
            return null;

        var scope = !string.IsNullOrWhiteSpace(workspaceId)
            ? workspaceId.Trim()
            : ScopeFromWorkingDirectory(workingDirectory);
        if (string.IsNullOrWhiteSpace(scope))
            return null;

        return new ProjectSecretsVault(home, scope);
    }

    public IReadOnlyList<string> ListNames()
    {
        lock (_gate)
        {
            var store = ReadStoreUnlocked();
            // Names are sorted case-insensitively and nothing is decrypted, so entries that would
            // fail to decrypt are still listed.
            return store.Secrets.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    /// <summary>
    /// The lookup trims the name and ignores case. False covers a blank name, an absent entry and
    /// an entry that fails to decrypt, such as a DPAPI entry read on a non-Windows host.
    /// </summary>
    public bool TryGetValue(string name, out string value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(name))
            return false;

        lock (_gate)
        {
            var store = ReadStoreUnlocked();
            if (!store.Secrets.TryGetValue(name.Trim(), out var payload) || payload == null)
                return false;

            value = UnprotectUtf8(payload);
            return value != null;
        }
    }

    public IReadOnlyDictionary<string, string> LoadAllValues()
    {
        lock (_gate)
        {
            var store = ReadStoreUnlocked();
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Entries that cannot be decrypted are skipped silently, so the result can hold fewer
            // names than ListNames returns.
            foreach (var (key, payload) in store.Secrets)
            {
                if (payload == null)
                    continue;
                var plain = UnprotectUtf8(payload);
                if (plain != null)
                    result[key] = plain;
            }
            return result;
        }
    }

    public void Set(string name, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(value);

        // Trimming and the case-insensitive map mean that " Api_Key " replaces the value of an
        // existing "API_KEY" entry rather than adding a second one.
        var key = name.Trim();
        if (key.Length == 0)
            throw new ArgumentException("Secret name is required.", nameof(name));

        lock (_gate)
        {
            // Reads through ReadStoreForWriteUnlocked, so an I/O failure raises here instead of
            // the file being rewritten with only this entry.
            var store = ReadStoreForWriteUnlocked();
            store.Secrets[key] = ProtectUtf8(value);
            WriteStoreUnlocked(store);
        }
    }

    public bool Delete(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        lock (_gate)
        {
            var store = ReadStoreForWriteUnlocked();
            // Removal ignores case, and the file is rewritten only when an entry was actually
            // removed.
            if (!store.Secrets.Remove(name.Trim()))
                return false;
            WriteStoreUnlocked(store);
            return true;
        }
    }

    /// <summary>
    /// One-time migration from plaintext <c>.dramenex/secrets.json</c> into the encrypted vault.
    /// </summary>
    public bool TryMigratePlaintextSecretsJson(string workingDirectory, string environmentDir = null)
    {
        try
        {
            // Resolves "~" and relative paths the same way as the scope hash, so the legacy file
            // is looked for under the same directory.
            var wd = ExpandWorkingDirectory(workingDirectory);
            if (string.IsNullOrEmpty(wd))
                return false;

            var legacyPath = Path.Combine(wd, ".dramenex", "secrets.json");
            if (!File.Exists(legacyPath))
                return false;

            Dictionary<string, string> legacy;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(legacyPath));
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    return false;
                legacy = new(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (string.IsNullOrEmpty(prop.Name))
                        continue;
                    // Values that are not strings are kept as their raw JSON text, so 8080 becomes
                    // "8080" and true becomes "true".
                    var val = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString()
                        : prop.Value.ToString();
                    if (val != null)
                        legacy[prop.Name] = val;
                }
            }
            catch
            {
                return false;
            }

            lock (_gate)
            {
                var store = ReadStoreForWriteUnlocked();
                var changed = false;
                foreach (var (key, value) in legacy)
                {
                    // A name already in the vault keeps its vault value; only names the vault
                    // lacks are added.
                    if (store.Secrets.ContainsKey(key))
                        continue;
                    store.Secrets[key] = ProtectUtf8(value);
                    changed = true;
                }
                // Also rewrites when nothing was added but the vault already holds entries, which
                // re-serializes the existing contents.
                if (changed || store.Secrets.Count > 0)
                    WriteStoreUnlocked(store);
            }

            // ListNames takes the lock again and rereads the file written just above, so the meta
            // file reflects what was stored.
            WriteMetaFile(environmentDir, ListNames());
            try
            {
                // The plaintext file is removed only after the vault write; if the delete fails,
                // the migration still reports success.
                File.Delete(legacyPath);
            }
            catch
            {
                // best effort
            }

            // True means the legacy file existed and parsed, even when every name in it was
            // already in the vault.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Set and Delete leave the meta file unchanged, so this refreshes it from the vault's current
    /// names.
    /// </summary>
    public void SyncMetaFile(string environmentDir)
    {
        WriteMetaFile(environmentDir, ListNames());
    }

    public static IReadOnlyList<string> ReadMetaNames(string environmentDir)
    {
        if (string.IsNullOrWhiteSpace(environmentDir))
            return Array.Empty<string>();

        var path = Path.Combine(environmentDir, MetaFileName);
        if (!File.Exists(path))
            return Array.Empty<string>();

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return Array.Empty<string>();
            // Expects {"keys": [...]}; a missing property or a value that is not an array gives an
            // empty list.
            if (!doc.RootElement.TryGetProperty("keys", out var keysEl) || keysEl.ValueKind != JsonValueKind.Array)
                return Array.Empty<string>();

            // Null and blank elements are dropped. An element that is neither a string nor null
            // makes GetString throw, and the catch below then returns an empty list.
            return keysEl.EnumerateArray()
                .Select(e => e.GetString())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Cast<string>()
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static void WriteMetaFile(string environmentDir, IReadOnlyList<string> names)
    {
        if (string.IsNullOrWhiteSpace(environmentDir))
            return;

        try
        {
            Directory.CreateDirectory(environmentDir);
            var path = Path.Combine(environmentDir, MetaFileName);
            // Writes only names, never values or payloads, in the shape that ReadMetaNames parses.
            var payload = new { keys = names };
            File.WriteAllText(path, JsonSerializer.Serialize(payload, JsonOptions) + Environment.NewLine);
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// A missing or unparsable vault reads as empty. The next write then replaces it with only the
    /// entries present at that point. Writes read through <see cref="ReadStoreForWriteUnlocked"/>,
    /// which throws when the file cannot be read instead of treating it as empty.
    /// </summary>
    private VaultStore ReadStoreUnlocked()
    {
        if (!File.Exists(VaultFilePath))
            return new VaultStore();

        try
        {
            var json = File.ReadAllText(VaultFilePath);
            var store = JsonSerializer.Deserialize<VaultStore>(json, JsonOptions) ?? new VaultStore();
            // Keeps name lookups case-insensitive, and covers a file that has "secrets": null.
            store.Secrets = WithIgnoreCase(store.Secrets);
            return store;
        }
        catch
        {
            // For read-only callers, any read or parse failure yields an empty store.
            return new VaultStore();
        }
    }

    private VaultStore ReadStoreForWriteUnlocked()
    {
        if (!File.Exists(VaultFilePath))
            return new VaultStore();
        // Read outside the try so that I/O errors reach the caller; only malformed JSON falls back
        // to an empty store.
        var json = File.ReadAllText(VaultFilePath);
        try
        {
            var store = JsonSerializer.Deserialize<VaultStore>(json, JsonOptions) ?? new VaultStore();
            store.Secrets = WithIgnoreCase(store.Secrets);
            return store;
        }
        catch (JsonException)
        {
            return new VaultStore();
        }
    }

    /// <summary>
    /// Copies into an OrdinalIgnoreCase map. If the file holds two names that differ only in case,
    /// just one of them survives.
    /// </summary>
    private static Dictionary<string, ProtectedPayload> WithIgnoreCase(Dictionary<string, ProtectedPayload> source)
    {
        var result = new Dictionary<string, ProtectedPayload>(StringComparer.OrdinalIgnoreCase);
        if (source != null)
        {
            foreach (var (k, v) in source)
                result[k] = v;
        }
        return result;
    }

    private void WriteStoreUnlocked(VaultStore store)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(VaultFilePath)!);
        // The finished JSON is written to a sibling temp file first, so an interrupted write
        // leaves the previous vault intact; Replace or Move then swaps the whole file in.
        var temp = VaultFilePath + ".tmp";
        var json = JsonSerializer.Serialize(store, JsonOptions);
        File.WriteAllText(temp, json + Environment.NewLine);
        // Narrows permissions on the temp file, so the file is already owner-only when it takes
        // the vault's name.
        TryRestrictSecretFile(temp);
        if (File.Exists(VaultFilePath))
            File.Replace(temp, VaultFilePath, null);
        else
            File.Move(temp, VaultFilePath);
    }

    /// <summary>
    /// Encrypts a secret for the project vault. Windows uses DPAPI; Linux/macOS use
    /// <see cref="ProtectedLocalAesGcmScheme"/> with a per-node key under
    /// <c>$DRAMENEX_HOME_DIR/secrets/project-secrets-protection.key</c>. Both sides treat plaintext as
    /// UTF-8 bytes.
    /// </summary>
    private ProtectedPayload ProtectUtf8(string value)
    {
        var plain = Encoding.UTF8.GetBytes(value);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // No extra entropy is used and the scope is the current user, so the blob is tied to
            // the current Windows user account.
            var cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            return new ProtectedPayload
            {
                Scheme = ProtectedDpapiScheme,
                Blob = Convert.ToBase64String(cipher)
            };
        }

        // The key file is read, or created if absent, on every call.
        var key = ReadOrCreateProtectionKey();
        var bundle = Encrypt(plain, key);
        return new ProtectedPayload
        {
            Scheme = ProtectedLocalAesGcmScheme,
            Blob = Convert.ToBase64String(bundle)
        };
    }

    /// <summary>Decrypts a payload produced by <see cref="ProtectUtf8"/> (any supported scheme).</summary>
    private string UnprotectUtf8(ProtectedPayload payload)
    {
        // Entries whose scheme or blob is empty, such as the "" defaults left by a partial JSON
        // object, read as missing.
        if (string.IsNullOrWhiteSpace(payload.Scheme) || string.IsNullOrWhiteSpace(payload.Blob))
            return null;

        try
        {
            var cipher = Convert.FromBase64String(payload.Blob);
            byte[] plain;
            if (string.Equals(payload.Scheme, ProtectedDpapiScheme, StringComparison.Ordinal))
            {
                // DPAPI blobs cannot be opened off Windows, so on other platforms they read as
                // absent.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return null;
                plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
            }
            else if (string.Equals(payload.Scheme, ProtectedLocalAesGcmScheme, StringComparison.Ordinal))
            {
                var key = ReadOrCreateProtectionKey();
                plain = Decrypt(cipher, key);
            }
            else
            {
                // An unknown scheme tag reads as absent instead of failing the whole load.
                return null;
            }

            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // Bad base64, a wrong key or a failed tag check all end here as null.
            return null;
        }
    }

    /// <summary>Node-local AES-256-GCM key for non-DPAPI platforms.</summary>
    private byte[] ReadOrCreateProtectionKey()
    {
        // The key sits under the home directory and not beside a per-scope vault file, so every
        // scope under this home shares one key.
        var path = Path.Combine(_dramenexHomeDir, "secrets", "project-secrets-protection.key");
        if (File.Exists(path))
        {
            try
            {
                var b64 = File.ReadAllText(path).Trim();
                var key = Convert.FromBase64String(b64);
                // A key of the wrong length, or text that is not base64, falls through to a new
                // key. Local-aes-gcm entries sealed with the old key then fail to decrypt and read
                // as absent.
                if (key.Length == LocalAesGcmKeyBytes)
                    return key;
            }
            catch (FormatException)
            {
                // overwrite below
            }
        }

        // UnprotectUtf8 also calls this method, so a read can create the key file too.
        var fresh = RandomNumberGenerator.GetBytes(LocalAesGcmKeyBytes);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, Convert.ToBase64String(fresh));
        TryRestrictSecretFile(path);
        return fresh;
    }

    private static byte[] Encrypt(byte[] plaintext, byte[] key)
    {
        // A new random 12-byte nonce per call avoids reusing a nonce under the shared key.
        var nonce = RandomNumberGenerator.GetBytes(LocalAesGcmNonceBytes);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[LocalAesGcmTagBytes];
        using var aes = new AesGcm(key, LocalAesGcmTagBytes);
        aes.Encrypt(nonce, plaintext, ciphertext, tag, AssociatedData);
        // Example: a 5-byte plaintext gives a bundle of 12 + 5 + 16 = 33 bytes.
        return [.. nonce, .. ciphertext, .. tag];
    }

    private static byte[] Decrypt(byte[] bundle, byte[] key)
    {
        // A bundle shorter than 28 bytes cannot hold both the nonce and the tag.
        if (bundle.Length < LocalAesGcmNonceBytes + LocalAesGcmTagBytes)
            throw new CryptographicException("Protected project-secret payload is too short.");

        var nonce = bundle.AsSpan(0, LocalAesGcmNonceBytes);
        // Example: a 33-byte bundle gives nonce bytes 0–11, ciphertext bytes 12–16 (5 bytes) and
        // tag bytes 17–32.
        var cipherLen = bundle.Length - LocalAesGcmNonceBytes - LocalAesGcmTagBytes;
        var ciphertext = bundle.AsSpan(LocalAesGcmNonceBytes, cipherLen);
        var tag = bundle.AsSpan(bundle.Length - LocalAesGcmTagBytes, LocalAesGcmTagBytes);
        var plaintext = new byte[cipherLen];
        using var aes = new AesGcm(key, LocalAesGcmTagBytes);
        // Throws CryptographicException on a tag mismatch, and UnprotectUtf8 turns that into null.
        aes.Decrypt(nonce, ciphertext, tag, plaintext, AssociatedData);
        return plaintext;
    }

    private static void TryRestrictSecretFile(string path)
    {
        try
        {
            // Windows files are left as they are; elsewhere the mode becomes owner read/write only
            // (0600), and any failure is ignored.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch
        {
            // best effort
        }
    }

    internal static string SanitizeScopeId(string scopeId)
    {
        // Example: "  ..my app!  " trims to "..my app!", becomes "..my-app-" after replacement,
        // then "my-app" once leading and trailing '-', '.', '_' are stripped.
        var sanitized = ScopeSanitize.Replace(scopeId.Trim(), "-").Trim(['-', '.', '_']);
        // An id made only of stripped or disallowed characters, such as "###", falls back to
        // "workspace".
        if (sanitized.Length == 0)
            sanitized = "workspace";
        // Capped at 120 characters, so two long ids that share their first 120 characters map to
        // the same vault file.
        if (sanitized.Length > 120)
            sanitized = sanitized[..120];
        return sanitized;
    }

    private static string ScopeFromWorkingDirectory(string workingDirectory)
    {
        var expanded = ExpandWorkingDirectory(workingDirectory);
        if (string.IsNullOrEmpty(expanded))
            return null;
        // Lowercasing first makes paths that differ only in letter case share one scope. The first
        // 12 hash bytes give 24 hex digits, so the id is "cwd-" followed by 24 lowercase hex
        // characters.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(expanded.ToLowerInvariant()));
        return "cwd-" + Convert.ToHexString(hash.AsSpan(0, 12)).ToLowerInvariant();
    }

    internal static string ExpandWorkingDirectory(string workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(workingDirectory))
            return string.Empty;
        var path = workingDirectory.Trim();
        // Only a bare "~" or a leading "~/" or "~\" expands, and "~name" is left alone. Example:
        // "~/src/app" becomes Path.Combine(home, "src/app").
        if (path == "~" || path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            path = path.Length <= 1 ? home : Path.Combine(home, path[2..]);
        }
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            // If GetFullPath rejects the path, the trimmed and expanded text is returned as it is.
            return path;
        }
    }

    /// <summary>
    /// Precedence is the explicit argument, then DRAMENEX_HOME_DIR, then .dramenex under the user
    /// profile.
    /// </summary>
    private static string ResolveHomeDir(string dramenexHomeDir)
    {
        if (!string.IsNullOrWhiteSpace(dramenexHomeDir))
            return Path.GetFullPath(dramenexHomeDir);
        var env = Environment.GetEnvironmentVariable("DRAMENEX_HOME_DIR");
        if (!string.IsNullOrWhiteSpace(env))
            return Path.GetFullPath(env);
        // Fallback when neither argument nor DRAMENEX_HOME_DIR is set. The constructor makes it
        // absolute.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dramenex");
    }

    /// <summary>
    /// On-disk root holding a version number and a map from each secret name to its encrypted
    /// payload.
    /// </summary>
    private sealed class VaultStore
    {
        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("secrets")]
        public Dictionary<string, ProtectedPayload> Secrets { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One encrypted value: the scheme tag that picks the decrypt path and the base64 ciphertext.
    /// </summary>
    private sealed class ProtectedPayload
    {
        [JsonPropertyName("scheme")]
        public string Scheme { get; set; } = "";

        [JsonPropertyName("blob")]
        public string Blob { get; set; } = "";
    }
}
