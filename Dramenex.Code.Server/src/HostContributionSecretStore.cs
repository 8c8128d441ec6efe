/*
 * Keeps named secret strings in one JSON vault under the home directory's secrets folder. Each
 * secret is stored as an encrypted blob with a version number, a revoked flag, earlier blobs kept
 * as history and an optional copy-operation tag. Every public method first takes the instance
 * monitor, then a process-wide semaphore shared by all instances over the same vault path, then a
 * file lock on a sibling lock file. Only then does it read the whole vault, change it in memory
 * and, when something changed, write it back through a temporary file. Values are sealed with the
 * Windows current-user data protection API on Windows and with AES-GCM under a local key file
 * elsewhere, and the scheme name saved with each blob decides how it is opened. CopySlots followed
 * by FinalizeCopiedSlots or RollbackCopiedSlots forms a two-step copy, in which copied entries
 * stay tagged with the operation id until they are finalized or removed.
 */
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>Encrypted host-owned secret service used by the contribution lifecycle pipeline.</summary>
internal sealed class HostContributionSecretStore : IHostSecretService
{
    /// <summary>
    /// Scheme names are persisted with every blob and compared verbatim in Unprotect; renaming one
    /// makes existing entries under it read as null, since an unknown scheme yields null.
    /// </summary>
    private const string ProtectedDpapiScheme = "dpapi-current-user-v1";
    private const string ProtectedLocalAesGcmScheme = "local-aes-gcm-v1";
    /// <summary>
    /// These are a 256-bit key, a 96-bit nonce and a 128-bit tag; Encrypt and Decrypt lay out blobs
    /// by these sizes, so changing one breaks reading of blobs already stored.
    /// </summary>
    private const int AesKeyBytes = 32;
    private const int AesNonceBytes = 12;
    private const int AesTagBytes = 16;
    /// <summary>
    /// This value is bound into every AES-GCM seal as associated data but is not stored in the
    /// blob; decrypting with any other value fails the tag check and Unprotect returns null.
    /// </summary>
    private static readonly byte[] AssociatedData = System.Text.Encoding.UTF8.GetBytes(
        "dramenex-contribution-configuration-secrets-v1");

    private readonly string _vaultPath;
    private readonly string _keyPath;
    private readonly string _vaultLockPath;
    /// <summary>
    /// This semaphore comes from SharedFileGates, so separate instances over the same home
    /// directory exclude each other even though each has its own _gate.
    /// </summary>
    private readonly SemaphoreSlim _sharedFileGate;
    private readonly object _gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// Holds one semaphore per vault path, and entries are never removed; the comparer treats paths
    /// that differ only in letter case as the same vault.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> SharedFileGates =
        new(StringComparer.OrdinalIgnoreCase);

    public HostContributionSecretStore(string homeDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        // GetFullPath gives relative and absolute spellings of one directory the same vault path,
        // and therefore the same shared semaphore.
        var secretsDir = Path.Combine(Path.GetFullPath(homeDir), "secrets");
        Directory.CreateDirectory(secretsDir);
        _vaultPath = Path.Combine(secretsDir, "contribution-configuration.vault.json");
        _vaultLockPath = Path.Combine(secretsDir, "contribution-configuration.vault.lock");
        _keyPath = Path.Combine(secretsDir, "contribution-configuration-protection.key");
        _sharedFileGate = SharedFileGates.GetOrAdd(_vaultPath, static _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// The previous current blob, if it has a version above 0 and is not blank, is archived into
    /// history, and the new blob gets the previous version plus 1. A first Put yields version 1
    /// with empty history; a second yields version 2 with version 1 in history. Putting over a
    /// revoked entry stores an unrevoked one.
    /// </summary>
    public HostSecretSlot Put(string key, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        lock (_gate)
        {
            using var _ = AcquirePersistentLock();
            var store = ReadUnlocked();
            store.Secrets.TryGetValue(key, out var previous);
            // The previous entry's own history list is extended and moved onto the new entry, not
            // copied.
            var history = previous?.History ?? [];
            if (previous is not null && previous.Version > 0 && !string.IsNullOrWhiteSpace(previous.Blob))
            {
                history.Add(new ProtectedVersion
                {
                    Version = previous.Version,
                    Scheme = previous.Scheme,
                    Blob = previous.Blob,
                });
            }
            var version = (previous?.Version ?? 0) + 1;
            store.Secrets[key] = new ProtectedPayload
            {
                Scheme = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ProtectedDpapiScheme : ProtectedLocalAesGcmScheme,
                Blob = Protect(value),
                Version = version,
                Revoked = false,
                History = history,
            };
            WriteUnlocked(store);
            return new HostSecretSlot(true, version, false);
        }
    }

    /// <summary>
    /// Returns false for a missing or revoked key, and also when the blob cannot be opened; value
    /// is then null.
    /// </summary>
    public bool TryReveal(string key, out string value)
    {
        value = null;
        lock (_gate)
        {
            using var _ = AcquirePersistentLock();
            var store = ReadUnlocked();
            if (!store.Secrets.TryGetValue(key, out var payload) || payload.Revoked)
            {
                return false;
            }
            value = Unprotect(payload);
            return value is not null;
        }
    }

    public bool TryRevealVersion(string key, int version, out string value)
    {
        value = null;
        lock (_gate)
        {
            using var _ = AcquirePersistentLock();
            var store = ReadUnlocked();
            if (!store.Secrets.TryGetValue(key, out var payload))
            {
                return false;
            }
            // Revoked is checked only for the current version; archived versions can still be read
            // by number.
            if (payload.Version == version)
            {
                if (payload.Revoked)
                {
                    return false;
                }
                value = Unprotect(payload);
                return value is not null;
            }
            // History is searched by version number, so a version that was never archived, such as
            // 0 or one above the current, returns false.
            var historical = payload.History?.FirstOrDefault(item => item.Version == version);
            if (historical is null)
            {
                return false;
            }
            // The archived blob is wrapped in a temporary payload only so that Unprotect can
            // choose its scheme.
            value = Unprotect(new ProtectedPayload
            {
                Scheme = historical.Scheme,
                Blob = historical.Blob,
                Version = historical.Version,
            });
            return value is not null;
        }
    }

    /// <summary>
    /// Reads the stored version and revoked flag without decrypting anything; a missing key reports
    /// not present with version 0.
    /// </summary>
    public HostSecretSlot Metadata(string key)
    {
        lock (_gate)
        {
            using var _ = AcquirePersistentLock();
            var store = ReadUnlocked();
            return store.Secrets.TryGetValue(key, out var payload)
                ? new HostSecretSlot(true, payload.Version, payload.Revoked)
                : new HostSecretSlot(false, 0, false);
        }
    }

    /// <summary>
    /// The entry is removed together with its history, so no version stays readable; the vault is
    /// rewritten only when the key existed.
    /// </summary>
    public bool Delete(string key)
    {
        lock (_gate)
        {
            using var _ = AcquirePersistentLock();
            var store = ReadUnlocked();
            if (!store.Secrets.Remove(key))
            {
                return false;
            }
            WriteUnlocked(store);
            return true;
        }
    }

    /// <summary>
    /// Marks the current version revoked but keeps its blob and history; a later Put clears the
    /// mark by storing a new version.
    /// </summary>
    public bool Revoke(string key)
    {
        lock (_gate)
        {
            using var _ = AcquirePersistentLock();
            var store = ReadUnlocked();
            if (!store.Secrets.TryGetValue(key, out var payload) || payload.Version < 1)
            {
                return false;
            }
            payload.Revoked = true;
            WriteUnlocked(store);
            return true;
        }
    }

    /// <summary>
    /// Copies each source's current blob to a new target key, all or nothing. Every request is
    /// checked against the loaded vault before any entry is added, so a changed expected version, a
    /// revoked source or an existing target throws before anything is written.
    /// </summary>
    public IReadOnlyList<HostSecretSlot> CopySlots(string operationId, IReadOnlyList<HostSecretSlotCopyRequest> requests)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationId);
        ArgumentNullException.ThrowIfNull(requests);
        lock (_gate)
        {
            using var _ = AcquirePersistentLock();
            MemoryHostSecretService.ValidateCopyRequests(requests);
            var store = ReadUnlocked();
            foreach (var request in requests)
            {
                if (!store.Secrets.TryGetValue(request.SourceKey, out var source)
                    || source.Version != request.ExpectedVersion
                    || source.Revoked)
                {
                    throw new InvalidOperationException("secret_copy_source_changed");
                }
                if (store.Secrets.ContainsKey(request.TargetKey))
                {
                    throw new InvalidOperationException("secret_copy_target_exists");
                }
            }
            var copied = new List<HostSecretSlot>(requests.Count);
            foreach (var request in requests)
            {
                var source = store.Secrets[request.SourceKey];
                // The copy keeps the source's scheme, blob and version number but gets no history.
                // It carries operationId so that a later rollback or finalize can find it.
                store.Secrets.Add(request.TargetKey, new ProtectedPayload
                {
                    Scheme = source.Scheme,
                    Blob = source.Blob,
                    Version = source.Version,
                    Revoked = false,
                    History = [],
                    CopyOperationId = operationId,
                });
                copied.Add(new HostSecretSlot(true, source.Version, false));
            }
            // An empty request list returns an empty result without rewriting the vault.
            if (requests.Count > 0)
            {
                WriteUnlocked(store);
            }
            return copied;
        }
    }

    /// <summary>
    /// Removes every entry still tagged with operationId; the tag is persisted, so this also works
    /// after a restart. Entries already finalized no longer carry the tag and are kept.
    /// </summary>
    public void RollbackCopiedSlots(string operationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationId);
        lock (_gate)
        {
            using var _ = AcquirePersistentLock();
            var store = ReadUnlocked();
            var copiedKeys = store.Secrets
                .Where(item => string.Equals(item.Value.CopyOperationId, operationId, StringComparison.Ordinal))
                .Select(item => item.Key)
                .ToArray();
            if (copiedKeys.Length == 0)
            {
                return;
            }
            foreach (var key in copiedKeys)
            {
                store.Secrets.Remove(key);
            }
            WriteUnlocked(store);
        }
    }

    /// <summary>
    /// Clearing the tag turns the copies into ordinary entries that RollbackCopiedSlots no longer
    /// removes; when nothing matches, the vault is not rewritten.
    /// </summary>
    public void FinalizeCopiedSlots(string operationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationId);
        lock (_gate)
        {
            using var _ = AcquirePersistentLock();
            var store = ReadUnlocked();
            var copied = store.Secrets
                .Where(item => string.Equals(item.Value.CopyOperationId, operationId, StringComparison.Ordinal))
                .Select(item => item.Value)
                .ToArray();
            if (copied.Length == 0)
            {
                return;
            }
            foreach (var payload in copied)
            {
                payload.CopyOperationId = null;
            }
            WriteUnlocked(store);
        }
    }

    /// <summary>
    /// A missing vault reads as an empty store. An existing file that is not a JSON object with an
    /// object-valued secrets member throws InvalidDataException, so the calling operation stops
    /// before WriteUnlocked and never replaces the damaged file with an empty store.
    /// </summary>
    private VaultStore ReadUnlocked()
    {
        if (!File.Exists(_vaultPath))
        {
            return new VaultStore();
        }
        try
        {
            var json = File.ReadAllText(_vaultPath);
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("secrets", out var secrets)
                || secrets.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("The contribution secret vault does not contain an object-valued secrets member.");
            }
            var store = JsonSerializer.Deserialize<VaultStore>(document.RootElement.GetRawText(), JsonOptions)
                ?? throw new InvalidDataException("The contribution secret vault is empty or invalid.");
            if (store.Secrets is null)
            {
                throw new InvalidDataException("The contribution secret vault secrets member is invalid.");
            }
            return store;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The contribution secret vault is corrupt; refusing to replace it.", exception);
        }
    }

    /// <summary>
    /// If taking the file lock throws, the semaphore is released here, because no disposable exists
    /// yet to release it and every later caller would otherwise block forever.
    /// </summary>
    private IDisposable AcquirePersistentLock()
    {
        _sharedFileGate.Wait();
        try
        {
            var fileLock = InstalledPackageFileLock.Acquire(_vaultLockPath);
            return new PersistentVaultLock(fileLock, _sharedFileGate);
        }
        catch
        {
            _sharedFileGate.Release();
            throw;
        }
    }

    private sealed class PersistentVaultLock : IDisposable
    {
        private readonly InstalledPackageFileLock _fileLock;
        private readonly SemaphoreSlim _processGate;

        public PersistentVaultLock(InstalledPackageFileLock fileLock, SemaphoreSlim processGate)
        {
            _fileLock = fileLock;
            _processGate = processGate;
        }

        /// <summary>
        /// The file lock is released first; the semaphore is released in finally, so it is freed
        /// even if disposing the file lock throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _fileLock.Dispose();
            }
            finally
            {
                _processGate.Release();
            }
        }
    }

    /// <summary>
    /// The whole store goes to a .tmp sibling first and is then swapped in, so a failure while
    /// writing leaves the existing vault file untouched. File.Move is used only when no vault
    /// exists yet, because it cannot overwrite one.
    /// </summary>
    private void WriteUnlocked(VaultStore store)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_vaultPath)!);
        var temporaryPath = _vaultPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(store, JsonOptions) + Environment.NewLine);
        // On the first write the vault file does not exist yet; the resulting IOException is
        // ignored inside TryRestrict.
        TryRestrict(_vaultPath);
        TryRestrict(temporaryPath);
        if (File.Exists(_vaultPath))
        {
            File.Replace(temporaryPath, _vaultPath, destinationBackupFileName: null);
        }
        else
        {
            File.Move(temporaryPath, _vaultPath);
        }
    }

    /// <summary>
    /// The UTF-8 bytes are sealed by DPAPI for the current user on Windows, or by AES-GCM under the
    /// local key file elsewhere; either way the result is stored as Base64 text in Blob.
    /// </summary>
    private string Protect(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var protectedBytes = ProtectedData.Protect(bytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }
        var key = ReadOrCreateKey();
        var bundle = Encrypt(bytes, key);
        return Convert.ToBase64String(bundle);
    }

    /// <summary>
    /// Returns null instead of throwing for a blank blob, a DPAPI blob read on a non-Windows
    /// platform, an unknown scheme, invalid Base64 or a failed decryption.
    /// </summary>
    private string Unprotect(ProtectedPayload payload)
    {
        if (string.IsNullOrWhiteSpace(payload.Blob))
        {
            return null;
        }
        try
        {
            var bytes = Convert.FromBase64String(payload.Blob);
            if (payload.Scheme == ProtectedDpapiScheme)
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return null;
                }
                var plain = ProtectedData.Unprotect(bytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            if (payload.Scheme == ProtectedLocalAesGcmScheme)
            {
                var key = ReadOrCreateKey();
                var plain = Decrypt(bytes, key);
                return Encoding.UTF8.GetString(plain);
            }
            return null;
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reuses the key file when it holds Base64 for exactly 32 bytes. A missing file, invalid
    /// Base64 or any other length leads to a new random key being written in its place, after which
    /// blobs sealed under the earlier key read as null.
    /// </summary>
    private byte[] ReadOrCreateKey()
    {
        if (File.Exists(_keyPath))
        {
            try
            {
                var existing = Convert.FromBase64String(File.ReadAllText(_keyPath).Trim());
                if (existing.Length == AesKeyBytes)
                {
                    return existing;
                }
            }
            catch (FormatException)
            {
            }
        }
        var key = RandomNumberGenerator.GetBytes(AesKeyBytes);
        Directory.CreateDirectory(Path.GetDirectoryName(_keyPath)!);
        File.WriteAllText(_keyPath, Convert.ToBase64String(key));
        TryRestrict(_keyPath);
        return key;
    }

    /// <summary>
    /// Each call draws a fresh random nonce and returns nonce, ciphertext and tag joined in that
    /// order. For a 5-byte value the bundle is 12 + 5 + 16 = 33 bytes, which is 44 Base64
    /// characters.
    /// </summary>
    private static byte[] Encrypt(byte[] plaintext, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(AesNonceBytes);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[AesTagBytes];
        using var gcm = new AesGcm(key, AesTagBytes);
        gcm.Encrypt(nonce, plaintext, ciphertext, tag, AssociatedData);
        var bundle = new byte[nonce.Length + ciphertext.Length + tag.Length];
        var offset = 0;
        nonce.CopyTo(bundle, offset); offset += nonce.Length;
        ciphertext.CopyTo(bundle, offset); offset += ciphertext.Length;
        tag.CopyTo(bundle, offset);
        return bundle;
    }

    /// <summary>
    /// Splits the bundle by the sizes Encrypt used: for 33 bytes the nonce is bytes 0–11, the
    /// ciphertext bytes 12–16 and the tag bytes 17–32. A tag mismatch throws a
    /// CryptographicException, which Unprotect turns into null.
    /// </summary>
    private static byte[] Decrypt(byte[] bundle, byte[] key)
    {
        var nonce = bundle.AsSpan(0, AesNonceBytes);
        var ciphertext = bundle.AsSpan(AesNonceBytes, bundle.Length - AesNonceBytes - AesTagBytes);
        var tag = bundle.AsSpan(bundle.Length - AesTagBytes);
        var plaintext = new byte[ciphertext.Length];
        using var gcm = new AesGcm(key, AesTagBytes);
        gcm.Decrypt(nonce, ciphertext, tag, plaintext, AssociatedData);
        return plaintext;
    }

    /// <summary>
    /// Limits the file to owner read and write on non-Windows platforms and changes nothing on
    /// Windows; only IOException, such as a missing file, is ignored.
    /// </summary>
    private static void TryRestrict(string path)
    {
        try
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// This is serialized in camelCase as the vault root; its Version is written but never checked
    /// on read.
    /// </summary>
    private sealed class VaultStore
    {
        public int Version { get; set; } = 1;
        public Dictionary<string, ProtectedPayload> Secrets { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// CopyOperationId is omitted from the JSON while it is null, so only entries from an
    /// unfinished copy carry it.
    /// </summary>
    private sealed class ProtectedPayload
    {
        public string Scheme { get; set; } = "";
        public string Blob { get; set; } = "";
        public int Version { get; set; }
        public bool Revoked { get; set; }
        public List<ProtectedVersion> History { get; set; } = [];
        public string CopyOperationId { get; set; }
    }

    private sealed class ProtectedVersion
    {
        public int Version { get; set; }
        public string Scheme { get; set; } = "";
        public string Blob { get; set; } = "";
    }
}
