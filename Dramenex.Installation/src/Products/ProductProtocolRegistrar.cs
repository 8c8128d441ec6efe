/*
 * Registers and removes a per-user URL protocol handler for an installed product, with ownership
 * recorded in a marker value inside the registration itself. Register verifies the install against
 * its signed manifest and builds the desired key tree. It classifies whatever the store already
 * holds, then, under the store's per-scheme lock, writes a signed-product record file and the tree
 * through a ProductProtocolTransaction. Unregister reads that record back, re-verifies it, and
 * removes the handler only when the stored tree matches the one this install would write. Both
 * return a transaction that the caller must commit or roll back; a failed apply rolls back before
 * the exception propagates.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Installation.Products;

/// <summary>Owns a product's URI registration for the current user; the only writer of this surface.</summary>
public sealed class ProductProtocolRegistrar : IProductProtocolRegistrar
{
    /// <summary>
    /// Identifies marker JSON written by this class; TryParseMarker rejects any marker whose Kind
    /// differs.
    /// </summary>
    internal const string MarkerKind = "dramenex.product-protocol.v1";
    internal const string MarkerValueName = "DramenexProductProtocol";
    /// <summary>
    /// With RecordFileName this places the record at
    /// installRoot/.dramenex-install/signed-product.json, a location Register refuses to let signed
    /// artifacts occupy.
    /// </summary>
    internal const string RecordDirectoryName = ".dramenex-install";
    internal const string RecordFileName = "signed-product.json";
    /// <summary>
    /// Caps the serialized marker's length in UTF-16 characters, both when building a tree and when
    /// parsing one read from the store.
    /// </summary>
    private const int MaximumMarkerLength = 4096;
    /// <summary>
    /// One mebibyte (1,048,576 bytes), checked against the serialized record before writing and
    /// against the file length before reading.
    /// </summary>
    private const int MaximumRecordBytes = 1024 * 1024;
    /// <summary>
    /// Web defaults give camelCase names, and disallowing unmapped members makes a marker with
    /// extra properties fail to parse, so TryParseMarker returns null for it.
    /// </summary>
    private static readonly JsonSerializerOptions MarkerJson = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Writes enums as camelCase strings while still accepting integer enum values on read.
    /// </summary>
    private static readonly JsonSerializerOptions RecordJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    private readonly IUserProtocolStore _store;

    public ProductProtocolRegistrar(IUserProtocolStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>Registers the entry point declared by the signed manifest, behind the installing product's owned scheme.</summary>
    public IProductProtocolTransaction Register(
        ProductInstallManifest signedManifest,
        string installDirectory,
        string expectedExecutable,
        string expectedScheme)
    {
        ArgumentNullException.ThrowIfNull(signedManifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedExecutable);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedScheme);

        // Checked after argument validation but before any verification work, so an unsupported
        // platform fails with the store's stated reason.
        if (!_store.IsSupported)
        {
            throw new PlatformNotSupportedException("product_protocol_registration_unsupported_platform: " + _store.UnsupportedReason);
        }

        var binding = ProductProtocolBindings.Resolve(signedManifest);
        var installRoot = ProductProtocolBindings.NormalizeInstallRoot(installDirectory);
        // Committing preconditions the caller named must still be true after the work that produced
        // this request, so a swapped executable or rewritten manifest cannot ride the plan's approval.
        var attestation = ProductInstallBundleAttestationVerifier.VerifyInstalledDirectory(installRoot, signedManifest);
        var executable = ProductProtocolBindings.ResolveLaunchExecutable(binding, installRoot, attestation.Artifacts);
        // The scheme comparison is ordinal, so a scheme that differs only in case counts as a
        // mismatch.
        if (!string.Equals(expectedScheme, binding.Scheme, StringComparison.Ordinal)
            || !ProductProtocolBindings.PathsEqual(expectedExecutable, executable))
        {
            throw new InvalidDataException("product_protocol_step_mismatch");
        }

        // Install-relative paths are matched case-insensitively against the record directory name
        // and its forward-slash prefix, so an artifact such as
        // ".dramenex-install/signed-product.json" is rejected before anything is written.
        if (attestation.Artifacts.Any(artifact =>
            artifact.InstallRelativePath.Equals(RecordDirectoryName, StringComparison.OrdinalIgnoreCase)
            || artifact.InstallRelativePath.StartsWith(RecordDirectoryName + "/", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("product_protocol_record_path_reserved");
        }

        // File.Exists is false for a directory, so a directory at the executable path also fails
        // here; the reparse check then covers the file and every ancestor.
        DemandRegularFile(executable);
        var tree = BuildTree(binding, installRoot, executable);
        // The record is the attested manifest re-serialized with RecordJson rather than the
        // caller's object, and these bytes are what later comparisons use.
        var recordBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(attestation.Manifest, RecordJson));
        if (recordBytes.Length > MaximumRecordBytes)
        {
            throw new InvalidDataException("product_protocol_record_too_large");
        }

        // Reading the prior tree, classifying and applying both changes all happen under this
        // lock, which is released when Register returns.
        using var registryLock = _store.AcquireLock(binding.Scheme);
        var prior = _store.Read(binding.Scheme);
        // Classify throws for foreign or altered registrations before any write, so at that point
        // nothing needs undoing.
        var disposition = Classify(prior, tree, binding, installRoot);
        var priorRecord = ReadRecordBytes(installRoot);
        // A missing record or any byte difference means the record is rewritten; identical bytes
        // skip the write and leave nothing to roll back.
        var recordDiffers = priorRecord is null || !priorRecord.AsSpan().SequenceEqual(recordBytes);
        var registryDiffers = disposition != Disposition.AlreadyRegistered;
        // Prior and written values are passed only for the parts that change, so a fully unchanged
        // install yields a transaction with Changed false.
        var transaction = new ProductProtocolTransaction(
            _store,
            binding.Scheme,
            registryDiffers ? prior : null,
            registryDiffers ? tree : null,
            hasRegistryChange: registryDiffers,
            installRoot,
            recordDiffers ? priorRecord : null,
            recordDiffers ? recordBytes : null,
            hasRecordChange: recordDiffers,
            message: DescribeRegister(disposition, binding.Scheme));
        try
        {
            // The record is written first; if the registry write then fails, the rollback below
            // also reverts the record.
            if (recordDiffers)
            {
                transaction.ApplyRecord();
            }

            if (registryDiffers)
            {
                transaction.ApplyRegistry();
            }
        }
        catch (Exception exception)
        {
            // Rolls back while this method still holds the scheme lock; if rollback succeeds, the
            // bare throw rethrows the original exception with its stack intact.
            ThrowAfterRollback(transaction, exception);
            throw;
        }

        // The returned transaction is still armed: the caller must Commit to keep the changes or
        // Rollback to undo them.
        return transaction;
    }

    /// <summary>Removes the registration only when it still names this install; a foreign owner's is preserved.</summary>
    public IProductProtocolTransaction Unregister(string installDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);

        string installRoot;
        byte[]? recordBytes;
        try
        {
            // Failures in path normalization or record reading do not throw; they produce an inert
            // transaction whose message explains why nothing changed.
            installRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
            recordBytes = ReadRecordBytes(installRoot);
        }
        catch (Exception exception)
        {
            return ProductProtocolTransaction.Inert("Product protocol registration left untouched: the local product record is unreadable (" + exception.Message + ").");
        }

        if (recordBytes is null)
        {
            // Without a record there is no binding to check ownership against, so nothing is
            // removed and the message is empty.
            return ProductProtocolTransaction.Inert(string.Empty);
        }

        ProductInstallManifest signedRecord;
        ProductProtocolBinding binding;
        string executable;
        try
        {
            // The record is parsed and re-verified against the installed files, so a record that
            // no longer matches the install stops the removal.
            signedRecord = ProductInstallManifestReader.ReadJson(Encoding.UTF8.GetString(recordBytes));
            binding = ProductProtocolBindings.Resolve(signedRecord);
            var attestation = ProductInstallBundleAttestationVerifier.VerifyInstalledDirectory(installRoot, signedRecord);
            executable = ProductProtocolBindings.ResolveLaunchExecutable(binding, installRoot, attestation.Artifacts);
        }
        catch (Exception exception)
        {
            return ProductProtocolTransaction.Inert("Product protocol registration left untouched: the local product record is not trusted (" + exception.Message + ").");
        }

        // Unlike Register, an unsupported store yields an inert transaction instead of throwing.
        if (!_store.IsSupported)
        {
            return ProductProtocolTransaction.Inert("Product protocol registration left untouched: " + _store.UnsupportedReason);
        }

        // This is the tree this install would write, and only an exact match with the stored tree
        // counts as ownership.
        var tree = BuildTree(binding, installRoot, executable);
        using var registryLock = _store.AcquireLock(binding.Scheme);
        ProtocolRegistryKey? prior;
        try
        {
            prior = _store.Read(binding.Scheme);
        }
        catch (InvalidDataException)
        {
            // A stored tree that the store reports as invalid data is treated as foreign and left
            // in place.
            return ProductProtocolTransaction.Inert("The " + binding.Scheme + ":// registration is not owned by this install and was preserved.");
        }

        if (prior is null)
        {
            return ProductProtocolTransaction.Inert(string.Empty);
        }

        if (!ProtocolRegistryKey.AreEqual(prior, tree))
        {
            return ProductProtocolTransaction.Inert("The " + binding.Scheme + ":// registration is not owned by this install and was preserved.");
        }

        // For removal the written tree is null and the current tree becomes the prior, so rollback
        // can write it back; the record file is not touched.
        var transaction = new ProductProtocolTransaction(
            _store,
            binding.Scheme,
            prior,
            writtenTree: null,
            hasRegistryChange: true,
            installRoot,
            priorRecord: null,
            writtenRecord: null,
            hasRecordChange: false,
            message: "Removed the per-user " + binding.Scheme + ":// handler owned by this install.");
        // Rollback re-registers the handler only if the install still verifies at that time.
        transaction.RestoreGuard = () => InstallStillVerifies(installRoot, signedRecord, binding, executable);
        try
        {
            transaction.ApplyRegistry();
        }
        catch (Exception exception)
        {
            ThrowAfterRollback(transaction, exception);
            throw;
        }

        return transaction;
    }

    /// <summary>The executable always comes first, so protocol-supplied text arrives as the single argument.</summary>
    internal static string BuildCommand(string executable)
    {
        // For C:\App\app.exe this yields "C:\App\app.exe" "%1", and the shell substitutes the
        // launched URI for %1.
        return "\"" + executable + "\" \"%1\"";
    }

    /// <summary>Rollback may only restore handlers this install still owns; otherwise a later restore would
    /// point a major gateway at a removed or tampered install's executable instead of preserving that state.</summary>
    private static bool InstallStillVerifies(
        string installRoot,
        ProductInstallManifest signedRecord,
        ProductProtocolBinding binding,
        string executable)
    {
        // Any exception during verification or executable resolution counts as the install no
        // longer verifying.
        try
        {
            var attestation = ProductInstallBundleAttestationVerifier.VerifyInstalledDirectory(installRoot, signedRecord);
            // The executable must still resolve to the path captured when the transaction was
            // built, and the file must still exist.
            return ProductProtocolBindings.PathsEqual(
                       ProductProtocolBindings.ResolveLaunchExecutable(binding, installRoot, attestation.Artifacts),
                       executable)
                && File.Exists(executable);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Calls RollbackCore rather than Rollback because callers invoke it while already holding the
    /// scheme lock. When rollback fails, an IOException carrying both messages is thrown, with the
    /// original as its inner exception; otherwise the method returns and the caller rethrows.
    /// </summary>
    private static void ThrowAfterRollback(ProductProtocolTransaction transaction, Exception original)
    {
        var recorded = transaction.RollbackCore();
        if (recorded.Status == ProductProtocolRollbackStatus.Failed)
        {
            throw new IOException(original.Message + " (rollback failed: " + recorded.Message + ")", original);
        }
    }

    /// <summary>
    /// Builds the Windows URL protocol key: default value "URL:scheme protocol", an empty "URL
    /// Protocol" value, the marker, DefaultIcon at the executable's first icon, and
    /// shell\open\command holding the launch command.
    /// </summary>
    internal static ProtocolRegistryKey BuildTree(ProductProtocolBinding binding, string installRoot, string executable)
    {
        // The marker repeats identity, install root, executable and command, so Classify can later
        // rebuild the exact tree a prior registration should have.
        var marker = new ProtocolOwnerMarker(MarkerKind, binding.ProductId, binding.ApplicationId, binding.LaunchEntryPointId, binding.Scheme, installRoot, executable, BuildCommand(executable));
        var serialized = JsonSerializer.Serialize(marker, MarkerJson);
        // The limit applies to the whole serialized marker, so an overly long install root or
        // executable path trips it.
        if (serialized.Length > MaximumMarkerLength)
        {
            throw new InvalidDataException("product_protocol_command_path_invalid");
        }

        var command = BuildCommand(executable);
        return new ProtocolRegistryKey(
            [
                new KeyValuePair<string, string>(string.Empty, "URL:" + binding.Scheme + " protocol"),
                new KeyValuePair<string, string>("URL Protocol", string.Empty),
                new KeyValuePair<string, string>(MarkerValueName, serialized),
            ],
            [
                new KeyValuePair<string, ProtocolRegistryKey>("DefaultIcon", Leaf("\"" + executable + "\",0")),
                new KeyValuePair<string, ProtocolRegistryKey>(
                    "shell",
                    Branch("open", Branch("command", Leaf(command)))),
            ]);
    }

    /// <summary>
    /// Returns null rather than throwing for a missing, oversized, malformed or wrong-kind marker.
    /// </summary>
    internal static ProtocolOwnerMarker? TryParseMarker(ProtocolRegistryKey key)
    {
        if (key is null || !key.Values.TryGetValue(MarkerValueName, out var serialized) || serialized.Length > MaximumMarkerLength)
        {
            return null;
        }

        try
        {
            var marker = JsonSerializer.Deserialize<ProtocolOwnerMarker>(serialized, MarkerJson);
            // Re-serializing must reproduce the stored text exactly, so extra whitespace,
            // reordered or differently cased property names, or other escaping make the marker
            // unrecognized.
            return marker is not null && marker.Kind == MarkerKind
                && string.Equals(JsonSerializer.Serialize(marker, MarkerJson), serialized, StringComparison.Ordinal)
                ? marker
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps the stored tree to an action or throws: null gives Create, an exact match gives
    /// AlreadyRegistered, and a verified marker for this product at this install gives
    /// ReplaceOwned.
    /// </summary>
    private static Disposition Classify(ProtocolRegistryKey? prior, ProtocolRegistryKey desired, ProductProtocolBinding binding, string installRoot)
    {
        if (prior is null)
        {
            return Disposition.Create;
        }

        if (ProtocolRegistryKey.AreEqual(prior, desired))
        {
            return Disposition.AlreadyRegistered;
        }

        var marker = TryParseMarker(prior);
        if (marker is not null)
        {
            // A marker for another product or entry point never becomes ours, even at the same install
            // directory: this scheme belongs to one product, and coexisting installs must both stay
            // honest rather than silently sharing a handler.
            if (marker.ProductId != binding.ProductId
                || marker.ApplicationId != binding.ApplicationId
                || marker.EntryPointId != binding.LaunchEntryPointId
                || marker.Scheme != binding.Scheme)
            {
                throw new InvalidOperationException("product_protocol_conflicting_registration");
            }

            if (!ProductProtocolBindings.PathsEqual(marker.InstallDirectory, installRoot))
            {
                throw new InvalidOperationException("product_protocol_owned_by_another_install");
            }

            // Any other owned arrangement is an in-place update of this install. The marker's path must
            // still be managed by this install, and the rebuilt tree must match it byte for byte, so a
            // forged marker or a hand-edited registration is never trusted as ours.
            if (marker.Command != BuildCommand(marker.Executable)
                || !ProductProtocolBindings.IsUnder(installRoot, marker.Executable)
                || !ProtocolRegistryKey.AreEqual(prior, BuildTree(binding, marker.InstallDirectory, marker.Executable)))
            {
                throw new InvalidOperationException("product_protocol_owned_registration_modified");
            }

            // For example, a stored marker naming root/v1/app.exe whose rebuilt tree matches is
            // replaced by the tree for root/v2/app.exe.
            return Disposition.ReplaceOwned;
        }

        // A differing tree without a parsable marker belongs to some other handler and is never
        // overwritten.
        throw new InvalidOperationException("product_protocol_conflicting_registration");
    }

    private static string DescribeRegister(Disposition disposition, string scheme)
    {
        // Create falls to the default arm.
        return disposition switch
        {
            Disposition.AlreadyRegistered => "The per-user " + scheme + ":// handler is already registered for this install.",
            Disposition.ReplaceOwned => "Updated the per-user " + scheme + ":// handler owned by this install.",
            _ => "Registered the per-user " + scheme + ":// handler.",
        };
    }

    /// <summary>
    /// Returns null when no file exists at the record path; a path through a reparse point or a
    /// file over MaximumRecordBytes throws instead of being read.
    /// </summary>
    internal static byte[]? ReadRecordBytes(string installRoot)
    {
        var path = ProductProtocolTransaction.RecordPath(installRoot);
        if (!File.Exists(path))
        {
            return null;
        }

        ProductProtocolTransaction.DemandNoReparsePath(path);
        var info = new FileInfo(path);
        if (info.Length > MaximumRecordBytes)
        {
            throw new InvalidDataException("product_protocol_record_unreadable");
        }

        return File.ReadAllBytes(path);
    }

    private static void DemandRegularFile(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("product_protocol_launch_binary_missing", path);
        }

        ProductProtocolTransaction.DemandNoReparsePath(path);
    }

    /// <summary>
    /// A key holding only a default value and no subkeys.
    /// </summary>
    private static ProtocolRegistryKey Leaf(string value)
    {
        return new ProtocolRegistryKey([new KeyValuePair<string, string>(string.Empty, value)], null);
    }

    /// <summary>
    /// A key with no values and one named subkey; nested calls build shell\open\command.
    /// </summary>
    private static ProtocolRegistryKey Branch(string name, ProtocolRegistryKey child)
    {
        return new ProtocolRegistryKey(null, [new KeyValuePair<string, ProtocolRegistryKey>(name, child)]);
    }

    private enum Disposition
    {
        Create,
        AlreadyRegistered,
        ReplaceOwned,
    }
}
