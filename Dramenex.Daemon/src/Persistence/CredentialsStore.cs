/*
 * Saves the daemon's data-key credentials as a JSON file in which each secret is wrapped
 * separately: with Windows DPAPI for the current user, or elsewhere with AES-GCM under a 32-byte
 * key kept in a secrets file. WriteDataKeyAsync protects each supplied value and passes the result
 * to WriteAsync, which writes a temp file and swaps it in, so ReadAsync sees either the old file
 * or the new one. ReadAsync retries briefly on transient IO errors. ReadOnceAsync undoes the
 * wrapping field by field and returns a record only when the public and machine keys are both
 * recovered. An unreadable, undecryptable or incomplete file is reported as null rather than
 * thrown.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Crypto;
using Dramenex.Daemon.Configuration;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Persistence;

public sealed class CredentialsStore
{
    /// <summary>
    /// Six attempts with 25 ms pauses cap the wait at five delays, about 125 ms, before a busy file
    /// is treated as unreadable.
    /// </summary>
    private static readonly TimeSpan TransientReadRetryDelay = TimeSpan.FromMilliseconds(25);
    private const int TransientReadAttempts = 6;
    /// <summary>
    /// Scheme tags are written into each payload and matched ordinally on read; renaming either
    /// leaves existing payloads unrecognised, so they read as absent.
    /// </summary>
    private const string ProtectedCredentialsDpapiScheme = "dpapi-current-user-v1";
    private const string ProtectedCredentialsLocalAesGcmScheme = "local-aes-gcm-v1";
    /// <summary>
    /// These are an AES-256 key, a 12-byte GCM nonce and a 16-byte tag; Encrypt and Decrypt both
    /// depend on these sizes for the bundle layout.
    /// </summary>
    private const int LocalAesGcmKeyBytes = 32;
    private const int LocalAesGcmNonceBytes = 12;
    private const int LocalAesGcmTagBytes = 16;
    /// <summary>
    /// Bound into every AES-GCM tag as associated data, so changing these bytes makes every
    /// existing local-aes-gcm payload fail to decrypt.
    /// </summary>
    private static readonly byte[] ProtectedCredentialsAssociatedData =
        Encoding.UTF8.GetBytes("dramenex-daemon-access-key-material-v1");

    private readonly DramenexPaths _paths;
    private readonly ILogger<CredentialsStore> _logger;

    public CredentialsStore(DramenexPaths paths, ILogger<CredentialsStore> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// Returns null for a missing file or directory, or for a JSON, format, crypto or access
    /// failure; cancellation and other exception types escape.
    /// </summary>
    public async Task<Credentials?> ReadAsync(CancellationToken ct = default)
    {
        for (var attempt = 1; attempt <= TransientReadAttempts; attempt++)
        {
            if (!File.Exists(_paths.CredentialsFile))
                return null;

            try
            {
                return await ReadOnceAsync(ct).ConfigureAwait(false);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (IOException ex) when (attempt < TransientReadAttempts)
            {
                // Another process may be replacing the credentials file. Retry the transient open
                // before treating it as a failed read.
                _logger.LogDebug(ex, "Credentials file {Path} is temporarily unavailable; retrying read ({Attempt}/{Attempts}).",
                    _paths.CredentialsFile, attempt, TransientReadAttempts);
                await Task.Delay(TransientReadRetryDelay, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is JsonException or IOException or FormatException or CryptographicException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Credentials file {Path} is unreadable.", _paths.CredentialsFile);
                return null;
            }
        }

        return null;
    }

    private async Task<Credentials?> ReadOnceAsync(CancellationToken ct)
    {
        // FileShare.Delete lets a concurrent writer's replace or delete go ahead while this handle
        // is open.
        await using var stream = new FileStream(
            _paths.CredentialsFile,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete,
            4096,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var stored = await JsonSerializer.DeserializeAsync<StoredCredentials>(
            stream,
            PersistenceJson.Default,
            ct).ConfigureAwait(false);

        // A file whose JSON is the literal null deserializes to null.
        if (stored == null)
            return null;

        byte[]? machineSigningSeed = null;
        byte[]? machineDpopSigningSeed = null;
        string? refreshToken = stored.ProtectedRefreshToken == null
            ? null
            : UnprotectUtf8(stored.ProtectedRefreshToken);
        byte[]? machineExchangePrivateKey = null;
        byte[]? accountContentKey = null;
        // Each optional secret is unwrapped, then base64-decoded; a payload that unwraps to null
        // or whitespace, such as one with an unrecognised scheme or a DPAPI payload read off
        // Windows, leaves the field null.
        if (stored.ProtectedMachineSigningSeed is { } protectedMachineSigningSeed)
        {
            var value = UnprotectUtf8(protectedMachineSigningSeed);
            if (!string.IsNullOrWhiteSpace(value))
                machineSigningSeed = Convert.FromBase64String(value);
        }
        if (stored.ProtectedMachineDpopSigningSeed is { } protectedMachineDpopSigningSeed)
        {
            var value = UnprotectUtf8(protectedMachineDpopSigningSeed);
            if (!string.IsNullOrWhiteSpace(value))
                machineDpopSigningSeed = Convert.FromBase64String(value);
        }
        if (stored.ProtectedMachineExchangePrivateKey is { } protectedMachineExchangePrivateKey)
        {
            var value = UnprotectUtf8(protectedMachineExchangePrivateKey);
            if (!string.IsNullOrWhiteSpace(value))
                machineExchangePrivateKey = Convert.FromBase64String(value);
        }
        if (stored.ProtectedAccountContentKey is { } protectedAccountContentKey)
        {
            var value = UnprotectUtf8(protectedAccountContentKey);
            if (!string.IsNullOrWhiteSpace(value))
                accountContentKey = Convert.FromBase64String(value);
        }

        // Only the protected key pair decides success: without both non-empty keys, any refresh
        // token or seeds already unwrapped are discarded and the file is ignored.
        if (stored.ProtectedEncryption != null)
        {
            var encryption = UnprotectUtf8(stored.ProtectedEncryption);
            if (!string.IsNullOrWhiteSpace(encryption))
            {
                var deserialized = JsonSerializer.Deserialize<StoredEncryption>(encryption, PersistenceJson.Default);
                if (deserialized is { PublicKey.Length: > 0, MachineKey.Length: > 0 })
                {
                    // Token stays empty because the bearer token is not saved, so a loaded record
                    // carries only key material and IsDataKey is true.
                    return new Credentials
                    {
                        Token = string.Empty,
                        RefreshToken = refreshToken,
                        PublicKey = Convert.FromBase64String(deserialized.PublicKey),
                        MachineKey = Convert.FromBase64String(deserialized.MachineKey),
                        MachineSigningSeed = machineSigningSeed,
                        MachineDpopSigningSeed = machineDpopSigningSeed,
                        MachineExchangePrivateKey = machineExchangePrivateKey,
                        AccountContentKey = accountContentKey,
                    };
                }
            }
        }

        _logger.LogWarning(
            "Credentials file {Path} is missing protected Auth V3 key material; ignoring.",
            _paths.CredentialsFile);
        return null;
    }

    /// <summary>
    /// token is null-checked but not stored; optional secrets passed as null get no payload and
    /// read back as null.
    /// </summary>
    public async Task WriteDataKeyAsync(
        string token,
        byte[] publicKey,
        byte[] machineKey,
        CancellationToken ct = default,
        byte[]? machineSigningSeed = null,
        string? refreshToken = null,
        byte[]? machineExchangePrivateKey = null,
        byte[]? machineDpopSigningSeed = null,
        byte[]? accountContentKey = null)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(publicKey);
        ArgumentNullException.ThrowIfNull(machineKey);

        // Only the data key is persisted; the bearer token is never written to disk.
        var stored = new StoredCredentials
        {
            ProtectedEncryption = ProtectUtf8(JsonSerializer.Serialize(new StoredEncryption
            {
                PublicKey = Base64Codec.Encode(publicKey),
                MachineKey = Base64Codec.Encode(machineKey),
            }, PersistenceJson.Default)),
            ProtectedMachineSigningSeed = machineSigningSeed is null
                ? null
                : ProtectUtf8(Base64Codec.Encode(machineSigningSeed.AsSpan())),
            ProtectedMachineDpopSigningSeed = machineDpopSigningSeed is null
                ? null
                : ProtectUtf8(Base64Codec.Encode(machineDpopSigningSeed.AsSpan())),
            ProtectedRefreshToken = ProtectOptional(refreshToken),
            ProtectedMachineExchangePrivateKey = machineExchangePrivateKey is null
                ? null
                : ProtectUtf8(Base64Codec.Encode(machineExchangePrivateKey.AsSpan())),
            ProtectedAccountContentKey = accountContentKey is null
                ? null
                : ProtectUtf8(Base64Codec.Encode(accountContentKey.AsSpan())),
        };
        await WriteAsync(stored, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes only the credentials file; the protection key file stays, so later writes off
    /// Windows reuse it.
    /// </summary>
    public Task ClearAsync(CancellationToken ct = default)
    {
        if (File.Exists(_paths.CredentialsFile))
            File.Delete(_paths.CredentialsFile);
        return Task.CompletedTask;
    }

    private async Task WriteAsync(StoredCredentials stored, CancellationToken ct)
    {
        // The temp file is written and permission-restricted before it takes the real name;
        // File.Replace is used when a target exists because File.Move fails on an existing
        // destination.
        Directory.CreateDirectory(_paths.HomeDir);
        var tempFile = _paths.CredentialsFile + ".tmp";
        await using (var stream = File.Create(tempFile))
        {
            await JsonSerializer.SerializeAsync(stream, stored, PersistenceJson.Default, ct).ConfigureAwait(false);
        }
        TryRestrictSecretFile(tempFile);

        if (File.Exists(_paths.CredentialsFile))
            File.Replace(tempFile, _paths.CredentialsFile, destinationBackupFileName: null);
        else
            File.Move(tempFile, _paths.CredentialsFile);
    }

    /// <summary>
    /// The platform picks the scheme at write time: DPAPI ties the blob to the current Windows
    /// user, and elsewhere the blob is the AES-GCM bundle under the local key file. The scheme is
    /// stored with the blob so reads take the matching path.
    /// </summary>
    private StoredProtectedCredentialPayload ProtectUtf8(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var protectedBytes = ProtectedData.Protect(
                bytes,
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);
            return new StoredProtectedCredentialPayload
            {
                Scheme = ProtectedCredentialsDpapiScheme,
                Blob = Convert.ToBase64String(protectedBytes),
            };
        }

        return new StoredProtectedCredentialPayload
        {
            Scheme = ProtectedCredentialsLocalAesGcmScheme,
            Blob = Convert.ToBase64String(Encrypt(bytes, ReadOrCreateCredentialProtectionKey())),
        };
    }

    /// <summary>
    /// Trims before protecting, so " abc " is stored as "abc"; null, empty or whitespace-only input
    /// yields no payload.
    /// </summary>
    private StoredProtectedCredentialPayload? ProtectOptional(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : ProtectUtf8(value.Trim());
    }

    /// <summary>
    /// Returns null instead of throwing for blank fields, an unknown scheme, or a DPAPI payload
    /// read on a host that is not Windows; bad base64 or a failed decryption still throws, which
    /// ReadAsync turns into a null read.
    /// </summary>
    private string? UnprotectUtf8(StoredProtectedCredentialPayload payload)
    {
        if (string.IsNullOrWhiteSpace(payload.Scheme) || string.IsNullOrWhiteSpace(payload.Blob))
            return null;

        var bytes = Convert.FromBase64String(payload.Blob);
        byte[] unprotectedBytes;
        if (string.Equals(payload.Scheme, ProtectedCredentialsDpapiScheme, StringComparison.Ordinal))
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return null;

            unprotectedBytes = ProtectedData.Unprotect(
                bytes,
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);
        }
        else if (string.Equals(payload.Scheme, ProtectedCredentialsLocalAesGcmScheme, StringComparison.Ordinal))
        {
            // If the key file is missing, this creates a fresh key, which cannot open the existing
            // blob, so decryption fails instead of returning data.
            unprotectedBytes = Decrypt(bytes, ReadOrCreateCredentialProtectionKey());
        }
        else
        {
            return null;
        }

        return Encoding.UTF8.GetString(unprotectedBytes);
    }

    /// <summary>
    /// Reused only if the file decodes to exactly 32 bytes; a missing, malformed or wrong-length
    /// key is replaced with a new random one, which leaves every payload sealed under the old key
    /// undecryptable. Called on every protect and unprotect, so the file is reread each time.
    /// </summary>
    private byte[] ReadOrCreateCredentialProtectionKey()
    {
        var path = CredentialProtectionKeyPath();
        if (File.Exists(path))
        {
            try
            {
                var key = Convert.FromBase64String(File.ReadAllText(path).Trim());
                if (key.Length == LocalAesGcmKeyBytes)
                    return key;
            }
            catch (FormatException)
            {
            }
        }

        var generatedKey = RandomNumberGenerator.GetBytes(LocalAesGcmKeyBytes);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // On Windows the key is written with default file permissions, and TryRestrictSecretFile
        // changes nothing there.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            File.WriteAllText(path, Convert.ToBase64String(generatedKey));
        }
        else
        {
            // An existing file would keep its old mode, so it is removed and created owner-only.
            File.Delete(path);
            // CreateNew with UnixCreateMode sets owner read/write as the file is created, not
            // afterwards.
            using var keyStream = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            using var keyWriter = new StreamWriter(keyStream);
            keyWriter.Write(Convert.ToBase64String(generatedKey));
        }
        TryRestrictSecretFile(path);
        return generatedKey;
    }

    private string CredentialProtectionKeyPath()
    {
        return Path.Combine(_paths.HomeDir, "secrets", "access-key-protection.key");
    }

    /// <summary>
    /// Each call uses a fresh random nonce; the bundle is nonce, ciphertext, tag in that order, so
    /// a 44-byte plaintext becomes 12 + 44 + 16 = 72 bytes, or 96 base64 characters.
    /// </summary>
    private static byte[] Encrypt(byte[] plaintext, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(LocalAesGcmNonceBytes);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[LocalAesGcmTagBytes];
        using var cipher = new AesGcm(key, LocalAesGcmTagBytes);
        cipher.Encrypt(nonce, plaintext, ciphertext, tag, ProtectedCredentialsAssociatedData);

        var bundle = new byte[nonce.Length + ciphertext.Length + tag.Length];
        nonce.CopyTo(bundle.AsSpan(0, nonce.Length));
        ciphertext.CopyTo(bundle.AsSpan(nonce.Length, ciphertext.Length));
        tag.CopyTo(bundle.AsSpan(nonce.Length + ciphertext.Length, tag.Length));
        return bundle;
    }

    /// <summary>
    /// Splits the bundle by the same layout: the first 12 bytes are the nonce, the last 16 the tag,
    /// the rest ciphertext. A 28-byte bundle holds an empty plaintext, and anything shorter is
    /// rejected before AesGcm sees it.
    /// </summary>
    private static byte[] Decrypt(byte[] bundle, byte[] key)
    {
        if (bundle.Length < LocalAesGcmNonceBytes + LocalAesGcmTagBytes)
            throw new CryptographicException("Protected credentials payload is too short.");

        var nonce = bundle.AsSpan(0, LocalAesGcmNonceBytes);
        var ciphertext = bundle.AsSpan(LocalAesGcmNonceBytes, bundle.Length - LocalAesGcmNonceBytes - LocalAesGcmTagBytes);
        var tag = bundle.AsSpan(bundle.Length - LocalAesGcmTagBytes, LocalAesGcmTagBytes);
        var plaintext = new byte[ciphertext.Length];
        using var cipher = new AesGcm(key, LocalAesGcmTagBytes);
        // A wrong key, an altered byte or different associated data makes Decrypt throw a
        // CryptographicException instead of returning plaintext.
        cipher.Decrypt(nonce, ciphertext, tag, plaintext, ProtectedCredentialsAssociatedData);
        return plaintext;
    }

    /// <summary>
    /// Sets owner read/write only off Windows and swallows any failure, so a write still succeeds
    /// when the mode cannot be changed.
    /// </summary>
    private static void TryRestrictSecretFile(string path)
    {
        try
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
            // Best-effort hardening.
        }
    }
}
