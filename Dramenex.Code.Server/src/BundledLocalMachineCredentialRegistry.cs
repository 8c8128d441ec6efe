/*
 * Keeps, under the home directory, one subdirectory per account, holding a membership.json file
 * and that account's credentials and settings stores. The subdirectory name is derived by hashing
 * the account id. ProvisionAndActivateAsync writes credentials, then settings, then metadata.
 * ActivateAsync, ListMembershipsAsync and the two sealing methods read the metadata back, check it
 * against the derived directory, and then open the credentials store, accepting only data-key
 * credentials with a 32-byte content key. A single semaphore serializes every metadata write, the
 * removal of a membership and the creation of the host instance id, and key material read from a
 * credentials store is zeroed in finally blocks.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dramenex.Crypto;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Resume;

namespace Dramenex.Code.Server;

/// <summary>
/// Local registry of per-account machine memberships for the bundled host. Each membership home
/// is derived from the account id rather than from a filesystem path supplied by a request.
/// </summary>
public sealed class BundledLocalMachineCredentialRegistry(DramenexPaths rootPaths, ILoggerFactory loggerFactory)
{
    /// <summary>
    /// Name of the subdirectory of HomeDir under which every per-account membership home is
    /// created.
    /// </summary>
    private const string MembershipDirectoryName = "machine-memberships";
    private const string MetadataFileName = "membership.json";
    /// <summary>
    /// One-at-a-time gate. SemaphoreSlim is not reentrant, so code holding it must not call
    /// GetOrCreateHostInstanceIdAsync, which takes it too.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; the same options
    /// are used both to read and to write metadata and the pairing payload.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Durable machine root for bundle-owned client/material stores.</summary>
    public string MembershipsRoot => Path.Combine(rootPaths.HomeDir, MembershipDirectoryName);

    /// <summary>
    /// Only ensures the memberships root exists; CreateDirectory does nothing if it already does.
    /// Most public methods call this first, so callers need no separate setup step.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(MembershipsRoot);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Holds the gate around HostInstanceIdentity.GetOrCreateAsync so that concurrent callers on
    /// this registry do not run it at the same time.
    /// </summary>
    public async Task<string> GetOrCreateHostInstanceIdAsync(CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await Dramenex.Auth.HostInstanceIdentity.GetOrCreateAsync(rootPaths.HomeDir, cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private string MembershipDirectory(string accountId)
    {
        // UTF-8 bytes of the account id are hashed with SHA-256 and written as 64 lowercase hex
        // characters, of which the first 24 are kept. Any account id, including one containing
        // "../", therefore maps to a fixed-length name directly under the root. No null check is
        // made here; public callers validate the id first.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(accountId))).ToLowerInvariant()[..24];
        return Path.Combine(MembershipsRoot, hash);
    }

    /// <summary>
    /// Same path as MembershipDirectory, but rejects a null, empty or whitespace account id first.
    /// </summary>
    internal string GetMembershipHomeDirectory(string accountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        return MembershipDirectory(accountId);
    }

    private string MembershipMetadataPath(string accountId) => Path.Combine(MembershipDirectory(accountId), MetadataFileName);

    /// <summary>
    /// Reports whether the account's membership home is usable on this host. Found is true only
    /// when the metadata matches, the repair marker is absent and the credentials hold a 32-byte
    /// data key. A pending repair returns RequiresReplacement instead. Mismatched metadata or a
    /// different host instance throws InvalidDataException.
    /// </summary>
    public async Task<BundledMachineActivation> ActivateAsync(string accountId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Rejects a symbolic link or junction at the root or at the account directory before any
        // file inside is read; a directory that does not exist passes.
        EnsureNotReparsePoint(MembershipsRoot);
        var expectedDirectory = MembershipDirectory(accountId);
        EnsureNotReparsePoint(expectedDirectory);
        // Fetched before the gate is taken below, because this call takes the gate itself.
        var hostInstanceId = await GetOrCreateHostInstanceIdAsync(cancellationToken).ConfigureAwait(false);

        var membership = await ReadMembershipAsync(accountId, cancellationToken).ConfigureAwait(false);
        // A missing, unreadable or incomplete metadata file is reported as not found, not as an
        // error.
        if (membership is null) return new(false, false, null, null, hostInstanceId);
        var expectedPath = Path.GetFullPath(expectedDirectory);
        // Metadata on disk could be edited or copied, so its account id must match exactly and its
        // home must resolve to the derived directory. Paths are compared case-insensitively only
        // on Windows.
        if (!string.Equals(membership.AccountId, accountId, StringComparison.Ordinal)
            || !string.Equals(Path.GetFullPath(membership.HomeDirectory), expectedPath,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("The bundled machine membership metadata does not match its account home.");
        // Metadata with no host instance id is claimed by this host and rewritten under the gate;
        // one naming another host is refused.
        if (string.IsNullOrWhiteSpace(membership.HostInstanceId))
        {
            membership = membership with { HostInstanceId = hostInstanceId };
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { await WriteMembershipAsync(membership, cancellationToken).ConfigureAwait(false); }
            finally { _gate.Release(); }
        }
        else if (!string.Equals(membership.HostInstanceId, hostInstanceId, StringComparison.Ordinal))
            throw new InvalidDataException("The bundled machine membership belongs to a different physical host instance.");

        // From here on the home recorded in metadata is used, which the check above has tied to
        // the derived directory.
        var paths = DramenexPaths.ForHomeDir(membership.HomeDirectory);
        // While repair is required, ReplacesMachineId falls back to the membership's own machine
        // id when no replacement is recorded.
        if (Dramenex.Daemon.Bootstrap.MachineMembershipRepairState.IsRequired(paths))
            return new(false, true, membership.MachineId, membership.ReplacesMachineId ?? membership.MachineId, hostInstanceId);
        // A store that yields no credentials is reported as not found.
        var credentials = await new CredentialsStore(paths, loggerFactory.CreateLogger<CredentialsStore>())
            .ReadAsync(cancellationToken).ConfigureAwait(false);
        if (credentials is null)
            return new(false, false, null, null, hostInstanceId);
        try
        {
            // Only data-key credentials with a 32-byte content key count as an active membership;
            // refresh-only credentials do not.
            if (!credentials.IsDataKey || credentials.AccountContentKey?.Length != 32)
                return new(false, false, null, null, hostInstanceId);
            // ReplacesMachineId is passed through as stored and may be null.
            return new(true, false, membership.MachineId, membership.ReplacesMachineId, hostInstanceId);
        }
        finally { ZeroSecrets(credentials); }
    }

    /// <summary>
    /// Order matters: credentials are provisioned, then settings are updated, then metadata is
    /// written, and only then is the repair marker cleared. A failure before the metadata write
    /// leaves no metadata file, so ActivateAsync keeps reporting the account as not found.
    /// </summary>
    public async Task ProvisionAndActivateAsync(
        string accountId,
        string machineId,
        string accessToken,
        string refreshToken,
        byte[] contentRoot,
        byte[] signingSeed,
        byte[] exchangePrivateKey,
        byte[] dpopSigningSeed,
        string? hostInstanceId = null,
        string? replacesMachineId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var durableHostInstanceId = await GetOrCreateHostInstanceIdAsync(cancellationToken).ConfigureAwait(false);
        // A caller-supplied host instance id is optional; null or whitespace skips this check,
        // while any other value must equal the durable id exactly.
        if (!string.IsNullOrWhiteSpace(hostInstanceId) && !string.Equals(hostInstanceId, durableHostInstanceId, StringComparison.Ordinal))
            throw new InvalidDataException("Refusing to activate credentials for another host instance.");
        // Credentials go into the account's derived home, never into a path supplied by the
        // request.
        var store = CreateCredentialsStore(accountId);
        // Arguments are passed positionally, so their order must match ProvisionAsync's parameter
        // list.
        await AgentAccessKeyProvisioner.ProvisionAsync(store, accessToken, contentRoot,
            cancellationToken, signingSeed, refreshToken, exchangePrivateKey, dpopSigningSeed).ConfigureAwait(false);
        var settings = CreateSettingsStore(accountId);
        // Records the machine id and marks it as confirmed by the server in the account's own
        // settings store.
        await settings.UpdateAsync(s =>
        {
            s.MachineId = machineId;
            s.MachineIdConfirmedByServer = true;
            return s;
        }, cancellationToken).ConfigureAwait(false);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A whitespace replacesMachineId is stored as null, so an empty string never counts as
            // a pending replacement.
            await WriteMembershipAsync(new(accountId, machineId, MembershipDirectory(accountId),
                string.IsNullOrWhiteSpace(replacesMachineId) ? null : replacesMachineId,
                durableHostInstanceId), cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        // A crash before this cleanup merely reports the configured replacement as required.
        await Dramenex.Daemon.Bootstrap.MachineMembershipRepairState
            .TryClearAsync(DramenexPaths.ForHomeDir(MembershipDirectory(accountId))).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the replacement marker once the given replacement machine holds the membership
    /// that replaced the given machine; otherwise leaves the metadata unchanged.
    /// </summary>
    public async Task CompleteReplacementAsync(string accountId, string replacedMachineId,
        string replacementMachineId, CancellationToken cancellationToken = default)
    {
        // Clears ReplacesMachineId only when the current metadata names exactly this replacement
        // and this replaced machine; any other state, or a missing file, returns without error.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(replacedMachineId);
        ArgumentException.ThrowIfNullOrWhiteSpace(replacementMachineId);
        // The read and the write happen under one hold of the gate, so no other metadata write can
        // land between the check and the rewrite.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var membership = await ReadMembershipAsync(accountId, cancellationToken).ConfigureAwait(false);
            if (membership is null || !string.Equals(membership.MachineId, replacementMachineId, StringComparison.Ordinal)
                || !string.Equals(membership.ReplacesMachineId, replacedMachineId, StringComparison.Ordinal))
            {
                return;
            }

            await WriteMembershipAsync(membership with { ReplacesMachineId = null }, cancellationToken)
                .ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the usable memberships, sorted by account id with ordinal comparison. Directories
    /// that are reparse points, have unreadable attributes, hold bad metadata or fail the
    /// credential checks are skipped silently rather than reported.
    /// </summary>
    public async Task<IReadOnlyList<BundledMachineMembership>> ListMembershipsAsync(CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        EnsureNotReparsePoint(MembershipsRoot);
        var result = new List<BundledMachineMembership>();
        foreach (var directory in Directory.EnumerateDirectories(MembershipsRoot))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked per entry because EnsureNotReparsePoint above covers only the root.
            try { if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            var metadataPath = Path.Combine(directory, MetadataFileName);
            var membership = await ReadMembershipFileAsync(metadataPath, cancellationToken).ConfigureAwait(false);
            // The directory and the recorded home must both equal the hash directory of the
            // recorded account id. A membership.json copied into another account's directory fails
            // the first comparison and is skipped.
            if (membership is null || !Path.GetFullPath(directory).Equals(
                    Path.GetFullPath(MembershipDirectory(membership.AccountId)),
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                || !Path.GetFullPath(membership.HomeDirectory).Equals(
                    Path.GetFullPath(MembershipDirectory(membership.AccountId)),
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                continue;
            // Memberships needing repair or lacking a usable content key are not listed.
            var paths = DramenexPaths.ForHomeDir(directory);
            if (Dramenex.Daemon.Bootstrap.MachineMembershipRepairState.IsRequired(paths)) continue;
            var credentials = await new CredentialsStore(paths,
                    loggerFactory.CreateLogger<CredentialsStore>()).ReadAsync(cancellationToken).ConfigureAwait(false);
            if (credentials is null) continue;
            try
            {
                if (!credentials.IsDataKey || credentials.AccountContentKey?.Length != 32) continue;
                // Each returned record carries the enumerated directory as its HomeDirectory.
                result.Add(membership with { HomeDirectory = directory });
            }
            finally { ZeroSecrets(credentials); }
        }
        // The ordinal sort makes the order independent of the order in which the file system
        // enumerates directories.
        return [.. result.OrderBy(item => item.AccountId, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Returns false when the metadata is missing or names another machine id; only a matching
    /// machine id causes the account's whole home, credentials included, to be deleted.
    /// </summary>
    public async Task<bool> RemoveAsync(string accountId, string machineId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var membership = await ReadMembershipAsync(accountId, cancellationToken).ConfigureAwait(false);
            if (membership is null || !string.Equals(membership.MachineId, machineId, StringComparison.Ordinal)) return false;
            // Trailing separators are trimmed and exactly one added, so with root
            // "/h/machine-memberships" the prefix is "/h/machine-memberships/" and a sibling such
            // as "/h/machine-memberships-old/x" does not match.
            var rootString = Path.GetFullPath(MembershipsRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var directory = Path.GetFullPath(MembershipDirectory(accountId));
            var root = rootString + Path.DirectorySeparatorChar;
            if (!directory.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                throw new InvalidOperationException("Refusing to delete a membership outside the registry root.");
            // Recursive delete removes metadata, credentials and settings together.
            Directory.Delete(directory, true);
            return true;
        }
        catch (DirectoryNotFoundException) { return false; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Seals this home's existing content key to a paired explicit X25519 public key. Neither the
    /// key nor the sealed blob is persisted; an unpaired or refresh-only home returns null.
    /// </summary>
    public async Task<string?> SealAccountContentKeyForPairingAsync(
        string accountId,
        string recipientPublicKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(recipientPublicKey);
        byte[] recipient;
        // Surrounding whitespace is trimmed; input that is not valid Base64 yields null rather
        // than an exception.
        try { recipient = Convert.FromBase64String(recipientPublicKey.Trim()); } catch (FormatException) { return null; }
        // Only a 32-byte public key is accepted; a buffer of any other length is zeroed before
        // returning null.
        if (recipient.Length != 32) { System.Security.Cryptography.CryptographicOperations.ZeroMemory(recipient); return null; }
        // The outer try ensures the decoded recipient key is zeroed on every later path, including
        // exceptions.
        try
        {
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            var membership = await ReadMembershipAsync(accountId, cancellationToken).ConfigureAwait(false);
            if (membership is null) return null;
            var paths = DramenexPaths.ForHomeDir(membership.HomeDirectory);
            if (Dramenex.Daemon.Bootstrap.MachineMembershipRepairState.IsRequired(paths)) return null;
            var credentials = await new CredentialsStore(paths, loggerFactory.CreateLogger<CredentialsStore>())
                .ReadAsync(cancellationToken).ConfigureAwait(false);
            if (credentials is null) return null;
            try
            {
                if (!credentials.IsDataKey || credentials.AccountContentKey?.Length != 32) return null;
                // The content key is encrypted to the recipient key; the encrypted bytes are
                // zeroed once their Base64 string has been produced.
                var sealedKey = Dramenex.Crypto.NaClCrypto.EncryptForPublicKey(credentials.AccountContentKey, recipient);
                try { return Convert.ToBase64String(sealedKey); }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(sealedKey); }
            }
            finally { ZeroSecrets(credentials); }
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(recipient); }
    }

    /// <summary>
    /// Like SealAccountContentKeyForPairingAsync, but also requires a 32-byte machine signing seed
    /// and exchange private key, and seals a JSON bundle. The bundle holds a purpose string, the
    /// content key, the machine id and the two derived public keys.
    /// </summary>
    public async Task<string?> SealDevicePairingBundleAsync(
        string accountId,
        string recipientPublicKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(recipientPublicKey);
        byte[] recipient;
        try { recipient = Convert.FromBase64String(recipientPublicKey.Trim()); } catch (FormatException) { return null; }
        if (recipient.Length != 32) { System.Security.Cryptography.CryptographicOperations.ZeroMemory(recipient); return null; }
        try
        {
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            var membership = await ReadMembershipAsync(accountId, cancellationToken).ConfigureAwait(false);
            if (membership is null) return null;
            var paths = DramenexPaths.ForHomeDir(membership.HomeDirectory);
            if (Dramenex.Daemon.Bootstrap.MachineMembershipRepairState.IsRequired(paths)) return null;
            var credentials = await new CredentialsStore(paths, loggerFactory.CreateLogger<CredentialsStore>())
                .ReadAsync(cancellationToken).ConfigureAwait(false);
            if (credentials is null) return null;
            try
            {
                if (!credentials.IsDataKey || credentials.AccountContentKey?.Length != 32
                    || credentials.MachineSigningSeed?.Length != 32
                    || credentials.MachineExchangePrivateKey?.Length != 32) return null;
                // Derived only from existing local credential material; no separate mutable
                // pairing key/request exists or is persisted by this host.
                var signingKey = Sodium.PublicKeyAuth.GenerateKeyPair(credentials.MachineSigningSeed);
                // ScalarMult.Base computes the X25519 public key that belongs to the stored
                // exchange private key.
                var exchangePublicKey = Sodium.ScalarMult.Base(credentials.MachineExchangePrivateKey);
                // The payload contains the content key in Base64, so these bytes are zeroed in the
                // finally block below.
                var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
                {
                    purpose = "dramenex-device-pairing-bundle-v1",
                    accountContentKey = Convert.ToBase64String(credentials.AccountContentKey),
                    machineId = membership.MachineId,
                    signingPublicKey = Convert.ToBase64String(signingKey.PublicKey),
                    exchangePublicKey = Convert.ToBase64String(exchangePublicKey)
                }, Json);
                try
                {
                    var sealedBundle = Dramenex.Crypto.NaClCrypto.EncryptForPublicKey(payload, recipient);
                    try { return Convert.ToBase64String(sealedBundle); }
                    finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(sealedBundle); }
                }
                finally
                {
                    // Zeroes the plaintext payload, the derived exchange public key and the
                    // signing private key produced from the seed.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(exchangePublicKey);
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(signingKey.PrivateKey);
                }
            }
            finally { ZeroSecrets(credentials); }
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(recipient); }
    }

    /// <summary>
    /// Only an existing directory is inspected; a missing path passes, and a regular file at the
    /// path is not checked.
    /// </summary>
    private static void EnsureNotReparsePoint(string path)
    {
        if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Bundled machine membership paths cannot be reparse points.");
    }

    /// <summary>
    /// Reads the metadata at the account's derived path, never at a path taken from earlier
    /// metadata.
    /// </summary>
    private async Task<BundledMachineMembership?> ReadMembershipAsync(string accountId, CancellationToken cancellationToken)
    {
        return await ReadMembershipFileAsync(MembershipMetadataPath(accountId), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Missing files, IO and access errors, malformed JSON, and records with a blank account id or
    /// machine id all return null, so callers treat them alike as an absent membership.
    /// </summary>
    private static async Task<BundledMachineMembership?> ReadMembershipFileAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            var result = await JsonSerializer.DeserializeAsync<BundledMachineMembership>(stream, Json, cancellationToken).ConfigureAwait(false);
            return result is not null && !string.IsNullOrWhiteSpace(result.AccountId) && !string.IsNullOrWhiteSpace(result.MachineId) ? result : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }


    /// <summary>
    /// The target path comes from the record's AccountId, not from its HomeDirectory field.
    /// </summary>
    private async Task WriteMembershipAsync(BundledMachineMembership membership, CancellationToken cancellationToken)
    {
        var path = MembershipMetadataPath(membership.AccountId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Data is written to a sibling .tmp file and then moved over the target, so a reader finds
        // either the previous file or the complete new one.
        var temp = path + ".tmp";
        await using var stream = File.Create(temp);
        await JsonSerializer.SerializeAsync(stream, membership, Json, cancellationToken).ConfigureAwait(false);
        // Disposed explicitly so that the temp file is closed before the move; the later disposal
        // from await using has no further effect.
        await stream.DisposeAsync().ConfigureAwait(false);
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Same derived home as the metadata, so credentials, settings and membership.json share one
    /// directory.
    /// </summary>
    private CredentialsStore CreateCredentialsStore(string accountId)
    {
        return new CredentialsStore(DramenexPaths.ForHomeDir(MembershipDirectory(accountId)), loggerFactory.CreateLogger<CredentialsStore>());
    }

    private SettingsStore CreateSettingsStore(string accountId)
    {
        return new SettingsStore(DramenexPaths.ForHomeDir(MembershipDirectory(accountId)), loggerFactory.CreateLogger<SettingsStore>());
    }

    /// <summary>
    /// Zeroes each key array that is present, in place; callers run this in finally blocks once the
    /// checks or the sealing are done.
    /// </summary>
    private static void ZeroSecrets(Credentials credentials)
    {
        if (credentials.AccountContentKey is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(credentials.AccountContentKey);
        if (credentials.MachineKey is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(credentials.MachineKey);
        if (credentials.MachineSigningSeed is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(credentials.MachineSigningSeed);
        if (credentials.MachineDpopSigningSeed is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(credentials.MachineDpopSigningSeed);
        if (credentials.MachineExchangePrivateKey is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(credentials.MachineExchangePrivateKey);
    }
}

/// <summary>
/// Found means the membership is usable; RequiresReplacement is set only while a repair is pending,
/// in which case Found is false.
/// </summary>
public sealed record BundledMachineActivation(
    bool Found, bool RequiresReplacement, string? MachineId, string? ReplacesMachineId = null,
    string? HostInstanceId = null);
