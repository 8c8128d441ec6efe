/*
 * Holds an exclusive claim on one operation directory and the JSON coordination files that a
 * supervised process exchanges through it. Create starts a new claim and Recover reopens one; both
 * open the directory anchor, take a non-blocking flock on it and write or validate the request,
 * output and lease files. The returned object keeps the lock, the lease file descriptor and the
 * current LeaseDocument until Dispose. BindSystemdInvocation and AcceptMeasurement rewrite the
 * lease, WriteReleaseSignal and RecordEmpty publish write-once files, and RecordEmpty needs the
 * unit binding first. ReadStatus, TryReadEmptyDocument and OpenOutputReader check what the other
 * side published, opening names relative to the directory descriptor.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Dramenex.Contracts.Execution;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.NativeProcessIsolation;

/// <summary>
/// Owns the directory anchor, the flocked directory descriptor and the lease file handle, and
/// Dispose releases them once. Only Create and Recover construct it, and both dispose everything
/// they opened if any check fails.
/// </summary>
internal sealed class NativeMxcLinuxOperationLease : IDisposable
{
    /// <summary>
    /// Uses the protocol serializer settings with indentation forced off, so every canonical
    /// comparison in this class expects the one compact byte form these options produce.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(NativeMxcLinuxProtocol.JsonOptions)
    {
        WriteIndented = false
    };
    /// <summary>
    /// Owner read and write only. It serves both as the creation mode and as the exact mode that
    /// every checked file must carry.
    /// </summary>
    private const int FileMode0600 = 0b110_000_000;
    /// <summary>
    /// Operation codes for flock: an exclusive lock that fails at once instead of waiting, and the
    /// unlock that Dispose uses.
    /// </summary>
    private const int LockExclusiveNonBlocking = 6;
    private const int LockUnlock = 8;
    /// <summary>
    /// renameat2 flags. No-replace makes publishing fail if the target exists, and exchange swaps
    /// two names atomically for the lease rewrite.
    /// </summary>
    private const int RenameNoReplace = 0x1;
    private const int RenameExchange = 0x2;
    private const ulong OpenReadWrite = 0x0000_0000_0000_0002;
    private const ulong OpenWriteOnly = 0x0000_0000_0000_0001;
    private const ulong OpenCreate = 0x40;
    private const ulong OpenExclusive = 0x80;
    private const ulong OpenReadOnly = 0x0;
    private const ulong OpenNonBlocking = 0x800;
    private const ulong OpenPath = 0x20_0000;
    private const ulong OpenCloseOnExec = 0x8_0000;
    /// <summary>
    /// OpenRelative adds this resolve mask to every lookup it performs.
    /// </summary>
    private const ulong ResolveBeneathWithoutLinksOrCrossDevice = 0xF;
    private const int StatxInodeAndMountId = 0x1100;
    private const int FileTypeMask = 0xF000;
    private const int RegularFileType = 0x8000;
    /// <summary>
    /// WriteAll retries on ErrorInterrupted, and WriteImmutableFile reads ErrorFileExists as a
    /// concurrent publish of the same name.
    /// </summary>
    private const int ErrorInterrupted = 4;
    private const int ErrorFileExists = 17;
    /// <summary>
    /// Upper bound of 128 KiB for every coordination JSON file read, written or parsed here;
    /// zero-length documents are rejected too.
    /// </summary>
    private const int MaximumCoordinationBytes = 131072;
    /// <summary>
    /// Per-stream cap of 8 MiB that OpenOutputReader passes to the tail stream.
    /// </summary>
    private const long MaximumOutputBytesPerStream = 8388608;
    /// <summary>
    /// Number of extra status reads allowed when the status file is replaced mid-read, so
    /// ReadPublishedStatusDocument makes at most three reads.
    /// </summary>
    private const int StatusReplacementRetries = 2;
    private readonly NativeLinuxDirectoryAnchor _directory;
    private readonly DescriptorLease _directoryDescriptorLease;
    /// <summary>
    /// Descriptor and identity of the current lease file. UpdateDocument swaps both after each
    /// successful replace, so they keep describing the file named mxc-lease.json.
    /// </summary>
    private DirectoryDescriptorHandle _leaseFile;
    private NativeLinuxFileIdentity _leaseFileIdentity;
    /// <summary>
    /// Zero until Dispose sets it to one through Interlocked.Exchange, so disposal runs only once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// SetLastError lets callers read errno through Marshal.GetLastPInvokeError right after a
    /// failed call.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern nint write(int fd, nint buffer, nuint count);

    [DllImport("libc", SetLastError = true)]
    private static extern int fsync(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int fchmod(int fd, int mode);

    [DllImport("libc", SetLastError = true)]
    private static extern int flock(int fd, int operation);

    [DllImport("libc", SetLastError = true)]
    private static extern int renameat2(int oldDirectoryDescriptor, [In] byte[] oldPath, int newDirectoryDescriptor, [In] byte[] newPath, uint flags);

    /// <summary>
    /// Persisted lease state. The identity fields are fixed at Create, and UpdateDocument refuses
    /// to change them. The unit, cgroup and measurement fields start null; BindSystemdInvocation
    /// and AcceptMeasurement fill them in.
    /// </summary>
    internal sealed record LeaseDocument(
        int Version,
        string ProcessScopeId,
        string OperationIdentityDigest,
        string UnitName,
        string LeaseNonce,
        string RequestDigest,
        NativeLinuxFileIdentity OperationDirectoryIdentity,
        NativeLinuxFileIdentity RequestIdentity,
        NativeLinuxFileIdentity StandardOutputIdentity,
        NativeLinuxFileIdentity StandardErrorIdentity,
        string? UnitInvocationId,
        string? ControlGroupPath,
        NativeLinuxFileIdentity? CgroupIdentity,
        string? MeasurementConfigurationDigest,
        long? IsolationAcceptedAtUnixMilliseconds);

    /// <summary>
    /// Content of the empty marker. It holds the lease's identity fields, a digest of the status
    /// seen at that time (or the fallback digest when no status existed) and the observation time.
    /// </summary>
    internal sealed record EmptyDocument(
        int Version,
        string ProcessScopeId,
        string OperationIdentityDigest,
        string UnitName,
        string UnitInvocationId,
        string ControlGroupPath,
        NativeLinuxFileIdentity CgroupIdentity,
        string LeaseNonce,
        string RequestDigest,
        string StatusDigest,
        long ObservedEmptyAtUnixMilliseconds);

    /// <summary>
    /// Takes ownership of the anchor, lock and lease handle, which Dispose later releases.
    /// </summary>
    private NativeMxcLinuxOperationLease(
        NativeLinuxDirectoryAnchor directory,
        DescriptorLease directoryDescriptorLease,
        DirectoryDescriptorHandle leaseFile,
        NativeLinuxFileIdentity leaseFileIdentity,
        LeaseDocument document,
        NativeMxcLinuxSupervisorRequest request,
        byte[] requestBytes)
    {
        _directory = directory;
        _directoryDescriptorLease = directoryDescriptorLease;
        _leaseFile = leaseFile;
        _leaseFileIdentity = leaseFileIdentity;
        Document = document;
        Request = request;
        RequestBytes = requestBytes;
    }

    /// <summary>
    /// Only UpdateDocument replaces this, after the new file is in place and the directory is
    /// synced.
    /// </summary>
    internal LeaseDocument Document { get; private set; }

    internal NativeMxcLinuxSupervisorRequest Request { get; }

    internal byte[] RequestBytes { get; }

    internal NativeLinuxDirectoryAnchor Directory => _directory;

    /// <summary>
    /// Display paths only. Nothing in this class opens these strings; all access goes through
    /// descriptor-relative opens.
    /// </summary>
    internal string RequestPath => Path.Combine(_directory.FullPath, "mxc-request.json");

    internal string StatusPath => Path.Combine(_directory.FullPath, "mxc-status.json");

    /// <summary>
    /// Runs three independent checks against the request captured at Create or Recover: exact byte
    /// equality, the digest recorded in the lease and the inode identity behind the name. A
    /// rewritten file with the same bytes still fails the identity check.
    /// </summary>
    internal void AssertRetainedRequestUnchanged()
    {
        ThrowIfDisposed();
        _directory.AssertUnchanged();
        var bytes = NativeLinuxFileSecurity.ReadRegularFile(_directory, "mxc-request.json", MaximumCoordinationBytes);
        if (!bytes.AsSpan().SequenceEqual(RequestBytes)
            || !string.Equals(Digest(bytes), Document.RequestDigest, StringComparison.Ordinal)
            || GetIdentity(_directory, "mxc-request.json") != Document.RequestIdentity)
        {
            throw new InvalidOperationException("mxc_lease_request_identity_mismatch");
        }
    }

    /// <summary>
    /// Starts a new lease in an operation directory that has none of the coordination files. The
    /// request and output files are created and the directory synced before the lease file is
    /// written, so the lease never names files that were not yet durable.
    /// </summary>
    internal static NativeMxcLinuxOperationLease Create(
        NativeMxcLinuxProcessSpec spec,
        string processScopeId,
        NativeMxcLinuxSupervisorInvocation invocation)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(invocation);
        NativeMxcLinuxProtocol.RequireSpec(spec);
        ValidateInvocation(invocation);
        // The derived unit name is stored in both the request and the lease, so Recover can
        // compare the two.
        var unit = NativeMxcLinuxProtocol.UnitNameForScope(processScopeId);
        var directory = NativeLinuxDirectoryAnchor.Open(spec.OwnedOperationDirectory, true);
        DescriptorLease? directoryLock = null;
        DirectoryDescriptorHandle? leaseFile = null;
        try
        {
            directory.AssertUnchanged();
            // Takes a non-blocking exclusive flock. A second holder gets
            // mxc_operation_lease_in_use instead of waiting.
            directoryLock = AcquireDirectoryLock(directory);
            // Every coordination name must be absent, so Create never adopts files left by an
            // earlier or concurrent attempt.
            foreach (var name in new[] { "mxc-request.json", "mxc-status.json", "mxc-release.json", "mxc-lease.json", "mxc-stdout.bin", "mxc-stderr.bin", EmptyFileName })
            {
                RequireAbsent(directory, name);
            }
            // 32 random bytes give 64 lowercase hex characters, the exact form
            // RequireDocumentIdentity accepts during Recover.
            var leaseNonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var request = new NativeMxcLinuxSupervisorRequest(1, spec, processScopeId, leaseNonce, unit, invocation);
            var requestBytes = JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions);
            // The request must fit the same 128 KiB limit that readers apply, or Recover could not
            // read it back.
            if (requestBytes.Length > MaximumCoordinationBytes || requestBytes.Length == 0) throw new InvalidOperationException("mxc_request_size_invalid");
            var requestDigest = Digest(requestBytes);
            // Exclusive creation returns the inode identity that later checks compare against; the
            // two output files start empty.
            var requestIdentity = CreateExclusiveRegularFile(directory, "mxc-request.json", requestBytes);
            var standardOutput = CreateExclusiveRegularFile(directory, "mxc-stdout.bin", []);
            var standardError = CreateExclusiveRegularFile(directory, "mxc-stderr.bin", []);
            // Makes the three new names durable before the lease that refers to them.
            SyncDirectory(directory);
            // Version 1 lease with no unit binding or measurement yet. The five trailing nulls are
            // UnitInvocationId, ControlGroupPath, CgroupIdentity, MeasurementConfigurationDigest
            // and IsolationAcceptedAtUnixMilliseconds.
            var document = new LeaseDocument(
                1,
                processScopeId,
                NativeMxcLinuxProtocol.IdentityDigest(spec.OperationIdentity),
                unit,
                leaseNonce,
                requestDigest,
                directory.Identity,
                requestIdentity,
                standardOutput,
                standardError,
                null,
                null,
                null,
                null,
                null);
            var documentBytes = SerializeCanonical(document);
            // Opened read-write because the bytes are written through this descriptor, and the
            // descriptor is kept for the life of the lease.
            var leaseFileDescriptor = OpenRelative(directory, "mxc-lease.json", OpenCreate | OpenExclusive | OpenReadWrite, FileMode0600);
            leaseFile = new DirectoryDescriptorHandle(leaseFileDescriptor);
            SetAndRequirePrivateFile(leaseFile, null);
            WriteAll(leaseFileDescriptor, documentBytes);
            SyncFile(leaseFileDescriptor);
            SyncDirectory(directory);
            var leaseFileIdentity = FileIdentity(leaseFileDescriptor);
            RequirePrivateRegularFile(leaseFileDescriptor, leaseFileIdentity);
            return new NativeMxcLinuxOperationLease(directory, directoryLock, leaseFile, leaseFileIdentity, document, request, requestBytes);
        }
        catch
        {
            // Releases what was opened in reverse order. Files already created stay in place, so a
            // retried Create on the same directory fails the absence check.
            leaseFile?.Dispose();
            directoryLock?.Dispose();
            directory.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reopens an existing lease and accepts it only if the lease, request, status and output files
    /// all agree with the caller's expected operation identity, scope and invocation. The lease
    /// must also carry a unit invocation id, a cgroup path and a cgroup identity, so recovery works
    /// only after BindSystemdInvocation has completed.
    /// </summary>
    internal static NativeMxcLinuxOperationLease Recover(
        string ownedOperationDirectory,
        string expectedOperationIdentity,
        string expectedProcessScopeId,
        NativeMxcLinuxSupervisorInvocation invocation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedOperationIdentity);
        ArgumentNullException.ThrowIfNull(invocation);
        ValidateInvocation(invocation);
        var expectedUnit = NativeMxcLinuxProtocol.UnitNameForScope(expectedProcessScopeId);
        var directory = NativeLinuxDirectoryAnchor.Open(ownedOperationDirectory, true);
        DescriptorLease? directoryLock = null;
        DirectoryDescriptorHandle? leaseFile = null;
        try
        {
            directory.AssertUnchanged();
            directoryLock = AcquireDirectoryLock(directory);
            // No create flag is used, so a missing lease file fails here. The retained descriptor
            // is then checked for the private regular-file shape.
            var leaseDescriptor = OpenRelative(directory, "mxc-lease.json", OpenReadWrite);
            leaseFile = new DirectoryDescriptorHandle(leaseDescriptor);
            var leaseIdentity = FileIdentity(leaseDescriptor);
            RequirePrivateRegularFile(leaseDescriptor, leaseIdentity);
            // Canonical parsing rejects any lease whose bytes differ from what SerializeCanonical
            // would write, including reformatted or reordered JSON.
            var document = DeserializeCanonical<LeaseDocument>(
                NativeLinuxFileSecurity.ReadRegularFile(directory, "mxc-lease.json", MaximumCoordinationBytes),
                "mxc_lease_json_invalid");
            RequireDocumentIdentity(document, directory, expectedOperationIdentity, expectedProcessScopeId, expectedUnit);
            var requestBytes = NativeLinuxFileSecurity.ReadRegularFile(directory, "mxc-request.json", MaximumCoordinationBytes);
            // The request is matched by digest and by inode identity before it is parsed.
            if (!string.Equals(Digest(requestBytes), document.RequestDigest, StringComparison.Ordinal)
                || GetIdentity(directory, "mxc-request.json") != document.RequestIdentity)
            {
                throw new InvalidOperationException("mxc_lease_request_identity_mismatch");
            }
            var request = DeserializeCanonical<NativeMxcLinuxSupervisorRequest>(requestBytes, "mxc_request_json_invalid");
            NativeMxcLinuxProtocol.RequireSpec(request.Spec);
            ValidateInvocation(request.Invocation);
            // The stored request must name the expected scope, unit and operation and carry the
            // lease nonce. It must also describe the same executable, argument prefix and search
            // directories, with the lists compared in order.
            if (request.Version != 1
                || request.ProcessScopeId != expectedProcessScopeId
                || request.UnitName != expectedUnit
                || request.LeaseNonce != document.LeaseNonce
                || request.Spec.OperationIdentity != expectedOperationIdentity
                || !InvocationEquals(request.Invocation, invocation))
            {
                throw new InvalidOperationException("mxc_lease_request_identity_mismatch");
            }
            // The status file is optional here. Only its absence is tolerated; a status that is
            // present but malformed or mismatched aborts recovery.
            var statusMissing = false;
            try
            {
                var status = DeserializeStrict<NativeMxcLinuxSupervisorStatus>(
                    ReadPublishedStatusDocument(directory, CancellationToken.None),
                    "mxc_status_json_invalid");
                // A present status requires the lease to have a bound cgroup path and a matching
                // invocation id. If the status carries a measurement, its unit, cgroup path,
                // cgroup inode and device numbers must equal the lease's. Because && binds tighter
                // than ||, that block is checked only when Measurement is not null.
                if (status.Version != 1
                    || status.ProcessScopeId != expectedProcessScopeId
                    || status.OperationIdentityDigest != document.OperationIdentityDigest
                    || status.UnitName != expectedUnit
                    || status.UnitInvocationId != document.UnitInvocationId
                    || document.ControlGroupPath is null
                    || status.Measurement is not null
                    && (status.Measurement.UnitInvocationId != document.UnitInvocationId
                        || status.Measurement.ControlGroupPath != document.ControlGroupPath
                        || status.Measurement.UnitName != document.UnitName
                        || !document.CgroupIdentity.HasValue
                        || status.Measurement.CgroupInode != document.CgroupIdentity.Value.Inode
                        || status.Measurement.CgroupDeviceMajor != document.CgroupIdentity.Value.DeviceMajor
                        || status.Measurement.CgroupDeviceMinor != document.CgroupIdentity.Value.DeviceMinor))
                {
                    throw new InvalidOperationException("mxc_lease_identity_mismatch");
                }
            }
            catch (FileNotFoundException)
            {
                statusMissing = true;
            }
            // The output files must still be the inodes created by Create.
            RequireFileIdentity(directory, "mxc-stdout.bin", document.StandardOutputIdentity);
            RequireFileIdentity(directory, "mxc-stderr.bin", document.StandardErrorIdentity);
            if (document.UnitInvocationId is null || document.ControlGroupPath is null || document.CgroupIdentity is null)
            {
                throw new InvalidOperationException("mxc_lease_unit_identity_missing");
            }
            // The stored binding is checked again with the same rules BindSystemdInvocation
            // applies.
            RequireLowerHex32(document.UnitInvocationId, "mxc_lease_invocation_id_invalid");
            RequireControlGroupPath(document.ControlGroupPath, expectedUnit);
            // Once a measurement has been accepted the status file must exist, so a lease with
            // measurement fields and no status is rejected.
            if (statusMissing && (document.MeasurementConfigurationDigest is not null || document.IsolationAcceptedAtUnixMilliseconds is not null))
            {
                throw new InvalidOperationException("mxc_lease_status_missing_after_measurement");
            }
            return new NativeMxcLinuxOperationLease(directory, directoryLock, leaseFile, leaseIdentity, document, request, requestBytes);
        }
        catch
        {
            leaseFile?.Dispose();
            directoryLock?.Dispose();
            directory.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens one of the two output files for tailing. It passes ReadStatus, TryReadEmptyDocument
    /// and the 8 MiB cap to the stream. The handle is disposed here only if a check fails before
    /// the stream is returned.
    /// </summary>
    internal Stream OpenOutputReader(string fileName, NativeLinuxFileIdentity expectedIdentity)
    {
        ThrowIfDisposed();
        if (fileName != "mxc-stdout.bin" && fileName != "mxc-stderr.bin")
        {
            throw new ArgumentException("mxc_output_file_invalid", nameof(fileName));
        }

        // OpenReadOnly is zero, so with only OpenNonBlocking added the file opens for reading.
        var descriptor = OpenRelative(_directory, fileName, OpenNonBlocking);
        var handle = new SafeFileHandle(descriptor, ownsHandle: true);
        try
        {
            var identity = FileIdentity(descriptor);
            RequirePrivateRegularFile(descriptor, expectedIdentity);
            if (identity != expectedIdentity) throw new InvalidOperationException("mxc_output_identity_mismatch");
            return new NativeMxcLinuxAppendTailStream(
                handle,
                ReadStatus,
                TryReadEmptyDocument,
                MaximumOutputBytesPerStream);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the published status and checks only that it belongs to this lease: version, scope,
    /// operation digest, unit and invocation id. State is not restricted here. Before binding,
    /// UnitInvocationId is null, so the status must also carry null to match.
    /// </summary>
    internal NativeMxcLinuxSupervisorStatus ReadStatus(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var status = DeserializeStrict<NativeMxcLinuxSupervisorStatus>(
            ReadPublishedStatusDocument(_directory, cancellationToken),
            "mxc_status_json_invalid");
        if (status.Version != 1
            || status.ProcessScopeId != Document.ProcessScopeId
            || status.OperationIdentityDigest != Document.OperationIdentityDigest
            || status.UnitName != Document.UnitName
            || status.UnitInvocationId != Document.UnitInvocationId)
        {
            throw new InvalidOperationException("mxc_status_identity_mismatch");
        }
        return status;
    }

    /// <summary>
    /// Turns only a missing status file into false. Identity mismatches and parse errors still
    /// throw.
    /// </summary>
    internal bool TryReadStatus(out NativeMxcLinuxSupervisorStatus? status)
    {
        try
        {
            status = ReadStatus();
            return true;
        }
        catch (FileNotFoundException)
        {
            status = null;
            return false;
        }
    }

    /// <summary>
    /// Reads mxc-status.json while allowing the writer to replace it mid-read. When a read reports
    /// the file was unlinked, the loop remembers that inode and retries, and a later read that
    /// returns the same inode fails. Attempts 0 and 1 can be caught; a third unlink escapes because
    /// the filter needs attempt below 2.
    /// </summary>
    private static byte[] ReadPublishedStatusDocument(NativeLinuxDirectoryAnchor directory, CancellationToken cancellationToken)
    {
        NativeLinuxFileIdentity? unlinkedIdentity = null;
        var attempt = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var document = NativeLinuxFileSecurity.ReadRegularFile(
                    directory,
                    "mxc-status.json",
                    MaximumCoordinationBytes,
                    out var identity,
                    cancellationToken,
                    true);
                if (unlinkedIdentity.HasValue && identity == unlinkedIdentity.Value)
                {
                    throw new IOException("mxc_status_replacement_identity_unchanged");
                }

                return document;
            }
            catch (NativeLinuxFileUnlinkedDuringReadException error) when (attempt < StatusReplacementRetries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Before retrying, the directory itself must still be the anchored one.
                directory.AssertUnchanged();
                unlinkedIdentity = error.FileIdentity;
            }
            attempt++;
        }
    }

    /// <summary>
    /// Returns null when no marker exists. Otherwise the marker must repeat every lease identity
    /// field and carry the digest of the current status, recomputed here the same way RecordEmpty
    /// computed it.
    /// </summary>
    internal EmptyDocument? TryReadEmptyDocument()
    {
        ThrowIfDisposed();
        try
        {
            var empty = DeserializeCanonical<EmptyDocument>(
                NativeLinuxFileSecurity.ReadRegularFile(_directory, EmptyFileName, MaximumCoordinationBytes),
                "mxc_empty_marker_invalid");
            string statusDigest;
            try
            {
                var statusBytes = ReadPublishedStatusDocument(_directory, CancellationToken.None);
                var status = DeserializeStrict<NativeMxcLinuxSupervisorStatus>(statusBytes, "mxc_status_json_invalid");
                // Only these four states may accompany an empty marker, the same set RecordEmpty
                // accepts.
                var statusMatches = status.Version == 1
                    && status.ProcessScopeId == Document.ProcessScopeId
                    && status.OperationIdentityDigest == Document.OperationIdentityDigest
                    && status.UnitName == Document.UnitName
                    && status.UnitInvocationId == Document.UnitInvocationId
                    && status.State is "ready-gated" or "released" or "completed" or "failed";
                if (!statusMatches) throw new InvalidOperationException("mxc_empty_marker_status_identity_mismatch");
                statusDigest = Digest(statusBytes);
            }
            catch (FileNotFoundException)
            {
                // This is the same fallback digest RecordEmpty uses when it finds no status. If a
                // status appeared after the marker was written, the digests differ and the marker
                // is rejected.
                statusDigest = EmptyStatusUnavailableDigest(Document);
            }
            if (empty.Version != 1
                || empty.ProcessScopeId != Document.ProcessScopeId
                || empty.OperationIdentityDigest != Document.OperationIdentityDigest
                || empty.UnitName != Document.UnitName
                || empty.UnitInvocationId != Document.UnitInvocationId
                || empty.ControlGroupPath != Document.ControlGroupPath
                || empty.CgroupIdentity != Document.CgroupIdentity
                || empty.LeaseNonce != Document.LeaseNonce
                || empty.RequestDigest != Document.RequestDigest
                || !IsDigest(empty.StatusDigest)
                || empty.StatusDigest != statusDigest
                || empty.ObservedEmptyAtUnixMilliseconds <= 0)
            {
                throw new InvalidOperationException("mxc_empty_marker_identity_mismatch");
            }
            return empty;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    internal static string EmptyFileName => "mxc-empty.json";

    /// <summary>
    /// Computes a fixed digest over a versioned tag and the lease identity fields joined by
    /// newlines. The writer and the reader derive the same value without a status file, and leases
    /// with different nonces get different values.
    /// </summary>
    private static string EmptyStatusUnavailableDigest(LeaseDocument document) => Digest(
        Encoding.UTF8.GetBytes($"dramenex-mxc-status-unavailable-v1\n{document.ProcessScopeId}\n{document.OperationIdentityDigest}\n{document.UnitName}\n{document.UnitInvocationId}\n{document.LeaseNonce}\n{document.RequestDigest}"));

    /// <summary>
    /// Replaces the lease file atomically. It writes the new canonical bytes to a fresh temporary
    /// name and checks that the current file is still the one this object holds and still holds the
    /// current Document. It then exchanges the two names with renameat2. Any failure before the
    /// swap leaves the on-disk lease and the in-memory state unchanged.
    /// </summary>
    private void UpdateDocument(LeaseDocument updated)
    {
        // Identity fields set at Create may never change; only the binding and measurement fields
        // can differ.
        if (updated.OperationDirectoryIdentity != _directory.Identity
            || updated.ProcessScopeId != Document.ProcessScopeId
            || updated.OperationIdentityDigest != Document.OperationIdentityDigest
            || updated.UnitName != Document.UnitName
            || updated.LeaseNonce != Document.LeaseNonce
            || updated.RequestDigest != Document.RequestDigest
            || updated.RequestIdentity != Document.RequestIdentity
            || updated.StandardOutputIdentity != Document.StandardOutputIdentity
            || updated.StandardErrorIdentity != Document.StandardErrorIdentity)
        {
            throw new InvalidOperationException("mxc_lease_immutable_identity_changed");
        }
        var bytes = SerializeCanonical(updated);
        // 16 random bytes give a 32-hex-character suffix, and exclusive creation fails rather than
        // reuse an existing name.
        var temporaryName = "mxc-lease.json.tmp-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        DirectoryDescriptorHandle? replacement = null;
        try
        {
            var replacementIdentity = CreateExclusiveRegularFile(_directory, temporaryName, bytes);
            var replacementDescriptor = OpenRelative(_directory, temporaryName, OpenReadWrite);
            replacement = new DirectoryDescriptorHandle(replacementDescriptor);
            RequirePrivateRegularFile(replacementDescriptor, replacementIdentity);
            // The retained descriptor, the name and the file contents are all checked, so a lease
            // replaced or edited by another writer stops the update.
            RequirePrivateRegularFile(checked((int)_leaseFile.DangerousGetHandle()), _leaseFileIdentity);
            if (GetIdentity(_directory, "mxc-lease.json") != _leaseFileIdentity)
            {
                throw new InvalidOperationException("mxc_lease_path_identity_changed");
            }
            if (!NativeLinuxFileSecurity.ReadRegularFile(_directory, "mxc-lease.json", MaximumCoordinationBytes)
                .AsSpan().SequenceEqual(SerializeCanonical(Document)))
            {
                throw new InvalidOperationException("mxc_lease_contents_changed");
            }
            using var directoryLease = _directory.BorrowDescriptor();
            // An exchange keeps both files. After the swap the temporary name refers to the
            // previous lease, which the identity check below confirms.
            if (renameat2(
                    directoryLease.Descriptor,
                    NativeLinuxInterop.GetNullTerminatedUtf8(temporaryName),
                    directoryLease.Descriptor,
                    NativeLinuxInterop.GetNullTerminatedUtf8("mxc-lease.json"),
                    RenameExchange) != 0)
            {
                NativeLinuxInterop.ThrowNativeError("mxc_lease_atomic_replace_failed", Marshal.GetLastPInvokeError());
            }
            if (GetIdentity(_directory, "mxc-lease.json") != replacementIdentity
                || GetIdentity(_directory, temporaryName) != _leaseFileIdentity)
            {
                throw new InvalidOperationException("mxc_lease_path_identity_changed");
            }
            RequirePrivateRegularFile(replacementDescriptor, replacementIdentity);
            // The directory is synced before the in-memory state moves, so the new name is durable
            // first.
            SyncDirectory(_directory);
            // Moves ownership: the new descriptor becomes _leaseFile, and clearing replacement
            // stops the finally block from closing it. The old handle is closed last.
            var oldHandle = _leaseFile;
            _leaseFile = replacement;
            replacement = null;
            _leaseFileIdentity = replacementIdentity;
            Document = updated;
            oldHandle.Dispose();
        }
        finally
        {
            replacement?.Dispose();
        }
    }

    /// <summary>
    /// Records the systemd unit invocation id and cgroup once. A repeat call with identical values
    /// returns without writing, and different values throw. The id must be 32 lowercase hex
    /// characters, and the path must be the exact user app.slice path for this unit.
    /// </summary>
    internal void BindSystemdInvocation(string unitInvocationId, string controlGroupPath, NativeLinuxFileIdentity cgroupIdentity)
    {
        ThrowIfDisposed();
        AssertRetainedRequestUnchanged();
        RequireLowerHex32(unitInvocationId, "mxc_unit_invocation_id_invalid");
        RequireControlGroupPath(controlGroupPath, Document.UnitName);
        if (Document.UnitInvocationId is not null)
        {
            if (Document.UnitInvocationId != unitInvocationId
                || Document.ControlGroupPath != controlGroupPath
                || Document.CgroupIdentity != cgroupIdentity)
            {
                throw new InvalidOperationException("mxc_lease_unit_identity_mismatch");
            }
            return;
        }
        // A first binding needs a non-zero inode and mount id.
        if (cgroupIdentity.Inode == 0 || cgroupIdentity.MountId == 0)
        {
            throw new InvalidOperationException("mxc_cgroup_identity_invalid");
        }

        UpdateDocument(Document with
        {
            UnitInvocationId = unitInvocationId,
            ControlGroupPath = controlGroupPath,
            CgroupIdentity = cgroupIdentity
        });
    }

    /// <summary>
    /// Accepts a measurement only if its declared configuration digest matches the recomputed one,
    /// then stores it. A replay with the same digest rewrites the lease but keeps the first
    /// acceptance time through ??. A different digest throws.
    /// </summary>
    internal void AcceptMeasurement(ExecutionNativeStartedMxcScopeEvidence measurement)
    {
        ThrowIfDisposed();
        AssertRetainedRequestUnchanged();
        ArgumentNullException.ThrowIfNull(measurement);
        var digest = ExecutionNativeStartedIsolationProofProtocol.ComputeMxcConfigurationDigest(measurement);
        if (!string.Equals(digest, measurement.ConfigurationDigest, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("mxc_measurement_configuration_digest_mismatch");
        }
        if (Document.MeasurementConfigurationDigest is not null
            && Document.MeasurementConfigurationDigest != digest)
        {
            throw new InvalidOperationException("mxc_measurement_replay_mismatch");
        }
        UpdateDocument(Document with
        {
            MeasurementConfigurationDigest = digest,
            IsolationAcceptedAtUnixMilliseconds = Document.IsolationAcceptedAtUnixMilliseconds ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    /// <summary>
    /// Publishes the release signal holding the scope and lease nonce. If the file already holds
    /// identical bytes the call returns, and different bytes throw mxc_release_signal_mismatch. The
    /// signal is written once and repeat calls with the same lease succeed.
    /// </summary>
    internal void WriteReleaseSignal(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        var signal = new NativeMxcLinuxReleaseSignal(1, Document.ProcessScopeId, Document.LeaseNonce);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(signal, JsonOptions);
        try
        {
            var existing = NativeLinuxFileSecurity.ReadRegularFile(_directory, "mxc-release.json", MaximumCoordinationBytes);
            if (!existing.AsSpan().SequenceEqual(bytes)) throw new InvalidOperationException("mxc_release_signal_mismatch");
            cancellationToken.ThrowIfCancellationRequested();
            return;
        }
        catch (FileNotFoundException)
        {
        }

        // WriteImmutableFile repeats the existence check, which covers a signal published between
        // the two reads.
        cancellationToken.ThrowIfCancellationRequested();
        WriteImmutableFile(_directory, "mxc-release.json", bytes, "mxc_release_signal_mismatch", cancellationToken);
    }

    /// <summary>
    /// Writes the empty marker. It records either the digest of a status in an accepted state or
    /// the fallback digest when no status exists, and stamps the current time. The marker is
    /// write-once, so a repeat call succeeds only if it produces identical bytes; a different
    /// millisecond timestamp makes it throw mxc_empty_marker_mismatch.
    /// </summary>
    internal EmptyDocument RecordEmpty()
    {
        ThrowIfDisposed();
        AssertRetainedRequestUnchanged();
        string statusDigest;
        byte[] statusBytes;
        NativeMxcLinuxSupervisorStatus status;
        try
        {
            statusBytes = ReadPublishedStatusDocument(_directory, CancellationToken.None);
            status = DeserializeStrict<NativeMxcLinuxSupervisorStatus>(statusBytes, "mxc_status_json_invalid");
            var mismatch = status.Version != 1
                || status.UnitName != Document.UnitName
                || status.UnitInvocationId != Document.UnitInvocationId
                || status.ProcessScopeId != Document.ProcessScopeId
                || status.OperationIdentityDigest != Document.OperationIdentityDigest
                || status.State is not ("ready-gated" or "released" or "completed" or "failed");
            if (mismatch) throw new InvalidOperationException("mxc_empty_status_identity_mismatch");
            statusDigest = Digest(statusBytes);
        }
        catch (FileNotFoundException)
        {
            // A missing status is recorded through a digest derived from the lease identity. A present
            // malformed or mismatched status remains a hard failure above.
            statusDigest = EmptyStatusUnavailableDigest(Document);
        }
        // The three ?? throws enforce that BindSystemdInvocation ran before this.
        var empty = new EmptyDocument(
            1,
            Document.ProcessScopeId,
            Document.OperationIdentityDigest,
            Document.UnitName,
            Document.UnitInvocationId ?? throw new InvalidOperationException("mxc_lease_unit_identity_missing"),
            Document.ControlGroupPath ?? throw new InvalidOperationException("mxc_lease_unit_identity_missing"),
            Document.CgroupIdentity ?? throw new InvalidOperationException("mxc_lease_unit_identity_missing"),
            Document.LeaseNonce,
            Document.RequestDigest,
            statusDigest,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var bytes = SerializeCanonical(empty);
        WriteImmutableFile(_directory, EmptyFileName, bytes, "mxc_empty_marker_mismatch");
        return empty;
    }

    /// <summary>
    /// Borrows the directory descriptor and locks it. On success the borrowed lease is returned and
    /// held until Dispose unlocks it. On failure the borrow is released first, and the two listed
    /// error codes are reported as contention for the lease.
    /// </summary>
    private static DescriptorLease AcquireDirectoryLock(NativeLinuxDirectoryAnchor directory)
    {
        var descriptorLease = directory.BorrowDescriptor();
        if (flock(descriptorLease.Descriptor, LockExclusiveNonBlocking) != 0)
        {
            var error = Marshal.GetLastPInvokeError();
            descriptorLease.Dispose();
            if (error is 11 or 35)
            {
                throw new InvalidOperationException("mxc_operation_lease_in_use");
            }
            NativeLinuxInterop.ThrowNativeError("flock_operation_directory", error);
        }
        return descriptorLease;
    }

    /// <summary>
    /// Creates a new file and fails if the name exists. It forces mode 0600, because the creation
    /// mode passes through the umask, then writes and fsyncs the bytes and returns the resulting
    /// identity. The directory entry is not synced here; callers run SyncDirectory themselves.
    /// </summary>
    private static NativeLinuxFileIdentity CreateExclusiveRegularFile(NativeLinuxDirectoryAnchor directory, string fileName, byte[] bytes)
    {
        var descriptor = OpenRelative(directory, fileName, OpenCreate | OpenExclusive | OpenWriteOnly, FileMode0600);
        using var handle = new DirectoryDescriptorHandle(descriptor);
        SetAndRequirePrivateFile(handle, null);
        WriteAll(descriptor, bytes);
        SyncFile(descriptor);
        var identity = FileIdentity(descriptor);
        RequirePrivateRegularFile(descriptor, identity);
        return identity;
    }

    /// <summary>
    /// Publishes fileName once with the given bytes and accepts racing writers of the same bytes.
    /// An existing file is compared byte for byte; otherwise the bytes go to a temporary file that
    /// renameat2 with no-replace moves into place. If the target appeared meanwhile, or a
    /// FileNotFoundException escapes these steps, the published file must equal the bytes or
    /// mismatchCode is thrown.
    /// </summary>
    private static void WriteImmutableFile(
        NativeLinuxDirectoryAnchor directory,
        string fileName,
        byte[] bytes,
        string mismatchCode,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var existing = NativeLinuxFileSecurity.ReadRegularFile(directory, fileName, MaximumCoordinationBytes);
            if (!existing.AsSpan().SequenceEqual(bytes)) throw new InvalidOperationException(mismatchCode);
            cancellationToken.ThrowIfCancellationRequested();
            return;
        }
        catch (FileNotFoundException)
        {
        }
        var temporaryName = fileName + ".tmp-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var expectedIdentity = CreateExclusiveRegularFile(directory, temporaryName, bytes);
            // A second, read-only descriptor confirms the temporary name still resolves to the
            // file just created before it is published.
            using var verification = new DirectoryDescriptorHandle(OpenRelative(directory, temporaryName, OpenReadOnly));
            RequirePrivateRegularFile(checked((int)verification.DangerousGetHandle()), expectedIdentity);
            var descriptorLease = directory.BorrowDescriptor();
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (renameat2(descriptorLease.Descriptor,
                        NativeLinuxInterop.GetNullTerminatedUtf8(temporaryName),
                        descriptorLease.Descriptor,
                        NativeLinuxInterop.GetNullTerminatedUtf8(fileName),
                        RenameNoReplace) != 0)
                {
                    var error = Marshal.GetLastPInvokeError();
                    if (error != ErrorFileExists) NativeLinuxInterop.ThrowNativeError("renameat2_immutable_file", error);
                    var publishedBytes = NativeLinuxFileSecurity.ReadRegularFile(
                        directory,
                        fileName,
                        MaximumCoordinationBytes);
                    if (!publishedBytes.AsSpan().SequenceEqual(bytes)) throw new InvalidOperationException(mismatchCode);
                    cancellationToken.ThrowIfCancellationRequested();
                    return;
                }
                // The directory is synced only after a successful rename, making the new entry
                // durable.
                SyncDirectory(directory);
            }
            finally
            {
                descriptorLease.Dispose();
            }
        }
        catch (FileNotFoundException)
        {
            var concurrentBytes = NativeLinuxFileSecurity.ReadRegularFile(
                directory,
                fileName,
                MaximumCoordinationBytes);
            if (!concurrentBytes.AsSpan().SequenceEqual(bytes)) throw new InvalidOperationException(mismatchCode);
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// fchmod on the open descriptor sets exactly 0600 whatever the umask. With a null expected
    /// identity the file is compared with its own identity, so only type, link count, owner and
    /// mode are enforced.
    /// </summary>
    private static void SetAndRequirePrivateFile(DirectoryDescriptorHandle handle, NativeLinuxFileIdentity? expectedIdentity)
    {
        var descriptor = checked((int)handle.DangerousGetHandle());
        if (fchmod(descriptor, FileMode0600) != 0) ThrowLastError("mxc_private_file_mode_failed");
        var identity = FileIdentity(descriptor);
        RequirePrivateRegularFile(descriptor, expectedIdentity ?? identity);
    }

    /// <summary>
    /// Accepts only the expected inode as a regular file with exactly one link, owned by the
    /// effective user, whose low twelve mode bits equal 0600. A hard link elsewhere raises the link
    /// count and fails the check.
    /// </summary>
    private static void RequirePrivateRegularFile(int fd, NativeLinuxFileIdentity expectedIdentity)
    {
        var status = NativeLinuxInterop.Statx(fd, StatxInodeAndMountId);
        if (new NativeLinuxFileIdentity(status.DevMajor, status.DevMinor, status.Ino, status.MountId) != expectedIdentity
            || (status.Mode & FileTypeMask) != RegularFileType
            || status.NLink != 1
            || status.Uid != NativeLinuxInterop.Geteuid()
            || (status.Mode & 0b111_111_111_111) != FileMode0600)
        {
            throw new IOException("mxc_private_file_identity_invalid");
        }
    }

    /// <summary>
    /// Opens the name afresh without following links and returns the identity the name currently
    /// resolves to. The file must also pass the private-file checks.
    /// </summary>
    private static NativeLinuxFileIdentity GetIdentity(NativeLinuxDirectoryAnchor directory, string name)
    {
        var fd = OpenRelative(directory, name, OpenNonBlocking);
        using var handle = new DirectoryDescriptorHandle(fd);
        var identity = FileIdentity(fd);
        RequirePrivateRegularFile(fd, identity);
        return identity;
    }

    private static void RequireFileIdentity(NativeLinuxDirectoryAnchor directory, string name, NativeLinuxFileIdentity expected)
    {
        if (GetIdentity(directory, name) != expected) throw new InvalidOperationException("mxc_output_identity_mismatch");
    }

    /// <summary>
    /// An OpenPath open needs no read permission, and a successful open means the name exists, so
    /// it throws. Only FileNotFoundException counts as absent; other open errors propagate.
    /// </summary>
    private static void RequireAbsent(NativeLinuxDirectoryAnchor directory, string name)
    {
        try
        {
            using var _ = new DirectoryDescriptorHandle(OpenRelative(directory, name, OpenPath));
            throw new InvalidOperationException("mxc_operation_metadata_already_exists");
        }
        catch (FileNotFoundException)
        {
        }
    }

    /// <summary>
    /// Every open passes through here. The name must be a single path component, and close-on-exec,
    /// no-follow and the resolve mask are added to every call. The caller owns the returned
    /// descriptor.
    /// </summary>
    private static int OpenRelative(NativeLinuxDirectoryAnchor directory, string name, ulong flags, ulong mode = 0)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Contains('/') || name is "." or "..")
        {
            throw new ArgumentException("mxc_metadata_name_invalid", nameof(name));
        }
        using var descriptorLease = directory.BorrowDescriptor();
        var how = new OpenHow
        {
            Flags = flags | OpenCloseOnExec | NativeLinuxInterop.GetNoFollowFlag(),
            Mode = mode,
            Resolve = ResolveBeneathWithoutLinksOrCrossDevice
        };
        return NativeLinuxInterop.OpenAt2(descriptorLease.Descriptor, NativeLinuxInterop.GetNullTerminatedUtf8(name), ref how);
    }

    /// <summary>
    /// Identity combines the device major and minor numbers, the inode and the mount id, so the
    /// same inode number on another mount compares as different.
    /// </summary>
    private static NativeLinuxFileIdentity FileIdentity(int fd)
    {
        var status = NativeLinuxInterop.Statx(fd, StatxInodeAndMountId);
        return new NativeLinuxFileIdentity(status.DevMajor, status.DevMinor, status.Ino, status.MountId);
    }

    /// <summary>
    /// An fsync on the directory descriptor makes created or renamed entries durable.
    /// </summary>
    private static void SyncDirectory(NativeLinuxDirectoryAnchor directory)
    {
        using var descriptorLease = directory.BorrowDescriptor();
        SyncFile(descriptorLease.Descriptor);
    }

    private static void SyncFile(int fd)
    {
        if (fsync(fd) != 0) ThrowLastError("mxc_fsync_failed");
    }

    /// <summary>
    /// Copies the span to an array so it can be pinned, then loops until every byte is written.
    /// Interrupted writes retry, other errors throw, and a zero-byte write throws instead of
    /// looping forever. For example, 100 bytes written as 60 and then 40 end with offset at 100.
    /// </summary>
    private static void WriteAll(int fd, ReadOnlySpan<byte> bytes)
    {
        var buffer = bytes.ToArray();
        var offset = 0;
        while (offset < buffer.Length)
        {
            var written = WritePinned(fd, buffer, offset, buffer.Length - offset);
            if (written < 0)
            {
                var error = Marshal.GetLastPInvokeError();
                if (error == ErrorInterrupted) continue;
                NativeLinuxInterop.ThrowNativeError("write_private_file", error);
            }
            if (written == 0) throw new IOException("mxc_private_file_short_write");
            offset += checked((int)written);
        }
    }

    /// <summary>
    /// Combines a strict parse with a round trip: the bytes must equal what SerializeCanonical
    /// produces for the parsed value. Extra whitespace, a different property order or members the
    /// serializer would not write back all fail.
    /// </summary>
    private static T DeserializeCanonical<T>(byte[] bytes, string errorCode)
    {
        var value = DeserializeStrict<T>(bytes, errorCode);
        if (!SerializeCanonical(value).AsSpan().SequenceEqual(bytes)) throw new InvalidOperationException(errorCode);
        return value;
    }

    /// <summary>
    /// Before deserializing, rejects empty or over-limit input, non-object roots, nesting deeper
    /// than 16 levels and duplicate property names at any depth. JSON errors and a null result
    /// become the given error code.
    /// </summary>
    private static T DeserializeStrict<T>(byte[] bytes, string errorCode)
    {
        if (bytes.Length > MaximumCoordinationBytes || bytes.Length == 0)
        {
            throw new InvalidOperationException(errorCode);
        }
        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
            if (document.RootElement.ValueKind != JsonValueKind.Object || ContainsDuplicates(document.RootElement))
            {
                throw new InvalidOperationException(errorCode);
            }
            return JsonSerializer.Deserialize<T>(bytes, JsonOptions) ?? throw new InvalidOperationException(errorCode);
        }
        catch (JsonException error)
        {
            throw new InvalidOperationException(errorCode, error);
        }
    }

    /// <summary>
    /// Walks the tree recursively with an ordinal name set per object; parsing has already capped
    /// nesting at 16 levels.
    /// </summary>
    private static bool ContainsDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name) || ContainsDuplicates(property.Value)) return true;
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var value in element.EnumerateArray())
            {
                if (ContainsDuplicates(value)) return true;
            }
        }
        return false;
    }

    private static byte[] SerializeCanonical<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);

    private static string Digest(ReadOnlySpan<byte> bytes)
        => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// 71 characters: the 7-character sha256: prefix plus 64 lowercase hex digits, the form Digest
    /// produces.
    /// </summary>
    private static bool IsDigest(string? value)
        => value is not null && value.Length == 71 && value.StartsWith("sha256:", StringComparison.Ordinal)
            && !value.AsSpan(7).ContainsAnyExcept("0123456789abcdef");

    /// <summary>
    /// Checks a loaded lease against the caller's expectations: scope, the recomputed operation
    /// identity digest, unit and the directory's own identity. It also requires a 64-character
    /// lowercase hex nonce and well-formed digests.
    /// </summary>
    private static void RequireDocumentIdentity(
        LeaseDocument document,
        NativeLinuxDirectoryAnchor directory,
        string expectedOperationIdentity,
        string expectedProcessScopeId,
        string expectedUnitName)
    {
        if (document.Version != 1
            || document.ProcessScopeId != expectedProcessScopeId
            || document.OperationIdentityDigest != NativeMxcLinuxProtocol.IdentityDigest(expectedOperationIdentity)
            || document.UnitName != expectedUnitName
            || document.OperationDirectoryIdentity != directory.Identity
            || document.LeaseNonce is null
            || document.LeaseNonce.Length != 64
            || document.LeaseNonce.AsSpan().ContainsAnyExcept("0123456789abcdef")
            || !IsDigest(document.OperationIdentityDigest)
            || !IsDigest(document.RequestDigest))
        {
            throw new InvalidOperationException("mxc_lease_identity_mismatch");
        }
    }

    /// <summary>
    /// Invocation limits: an absolute executable path and at most 16 argument prefix entries, each
    /// non-blank, without NUL and at most 4096 UTF-8 bytes. There must also be 1 to 32 absolute
    /// runtime search directories.
    /// </summary>
    private static void ValidateInvocation(NativeMxcLinuxSupervisorInvocation invocation)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        NativeMxcLinuxProtocol.RequireAbsolutePath(invocation.ExecutablePath);
        if (invocation.ArgumentsPrefix is null
            || invocation.ArgumentsPrefix.Count > 16
            || invocation.ArgumentsPrefix.Any(value => string.IsNullOrWhiteSpace(value)
                || value.Contains('\0')
                || Encoding.UTF8.GetByteCount(value) > 4096)
            || invocation.RuntimeSearchDirectories is null
            || invocation.RuntimeSearchDirectories.Count is 0 or > 32)
        {
            throw new ArgumentException("mxc_supervisor_invocation_invalid", nameof(invocation));
        }
        foreach (var directory in invocation.RuntimeSearchDirectories)
        {
            NativeMxcLinuxProtocol.RequireAbsolutePath(directory);
        }
    }

    /// <summary>
    /// Compares the path and both lists ordinally and in order, so a reordered list counts as
    /// different.
    /// </summary>
    private static bool InvocationEquals(NativeMxcLinuxSupervisorInvocation left, NativeMxcLinuxSupervisorInvocation right)
        => left.ExecutablePath == right.ExecutablePath
            && left.ArgumentsPrefix.SequenceEqual(right.ArgumentsPrefix, StringComparer.Ordinal)
            && left.RuntimeSearchDirectories.SequenceEqual(right.RuntimeSearchDirectories, StringComparer.Ordinal);

    internal static void RequireLowerHex32(string value, string code)
    {
        if (value.Length != 32 || value.AsSpan().ContainsAnyExcept("0123456789abcdef"))
        {
            throw new InvalidOperationException(code);
        }
    }

    internal static void RequireControlGroupPath(string value, string unitName)
    {
        var uid = NativeLinuxInterop.Geteuid();
        var exact = $"/user.slice/user-{uid}.slice/user@{uid}.service/app.slice/{unitName}";
        if (value != exact || value.Length > 1024 || value.Length == 0
            || !value.StartsWith("/user.slice/", StringComparison.Ordinal)
            || !value.EndsWith("/" + unitName, StringComparison.Ordinal)
            || value.Contains('\\') || value.Contains("//", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("mxc_control_group_path_invalid");
        }
        foreach (var component in value.Split('/').Skip(1))
        {
            if (component.Length == 0 || component is "." or ".." || component.Any(character =>
                    !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_' and not '.' and not ':' and not '@'))
            {
                throw new InvalidOperationException("mxc_control_group_path_invalid");
            }
        }
    }

    /// <summary>
    /// Wraps whatever ThrowNativeError throws in an IOException that carries the code.
    /// </summary>
    private static void ThrowLastError(string code)
    {
        var error = Marshal.GetLastPInvokeError();
        try
        {
            NativeLinuxInterop.ThrowNativeError(code, error);
        }
        catch (Exception innerError)
        {
            throw new IOException(code, innerError);
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
    }

    /// <summary>
    /// Runs once; later calls return at once. It closes the lease file, releases the flock (its
    /// result is ignored), then the borrowed descriptor and finally the anchor.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _leaseFile.Dispose();
        _ = flock(_directoryDescriptorLease.Descriptor, LockUnlock);
        _directoryDescriptorLease.Dispose();
        _directory.Dispose();
    }

    /// <summary>
    /// Pins the array so the native write gets a stable address at the given offset. The pin is
    /// released even if the call throws.
    /// </summary>
    private static nint WritePinned(int fd, byte[] bytes, int offset, int count)
    {
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            return write(fd, nint.Add(handle.AddrOfPinnedObject(), offset), (nuint)count);
        }
        finally
        {
            handle.Free();
        }
    }
}
