/*
 * Declares the private data shapes the Linux supervisor passes between its steps, plus a
 * disposable set of directory anchors. SupervisorLeaseProgress keeps the first lease document
 * beside the latest document and file identity, which start equal and are then updated in place.
 * NativeLinuxDirectoryAnchorSet opens one anchor per path and rejects paths that nest inside each
 * other.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.NativeProcessIsolation;

public static partial class NativeMxcLinuxSupervisor
{
    private sealed partial record BootstrapObservation;

    private sealed record StreamDrainResult(bool Truncated, long BytesWritten);

    private sealed class SupervisorLeaseProgress
    {
        public SupervisorLeaseProgress(
            NativeMxcLinuxOperationLease.LeaseDocument initialDocument,
            NativeLinuxFileIdentity initialFileIdentity)
        {
            InitialDocument = initialDocument;
            CurrentFileIdentity = initialFileIdentity;
            CurrentDocument = initialDocument;
            // Starts true only when the initial lease already carries a unit invocation id;
            // otherwise it stays false until a caller sets it.
            UnitBindingObserved = initialDocument.UnitInvocationId is not null;
        }

        public NativeMxcLinuxOperationLease.LeaseDocument InitialDocument { get; }
        public NativeLinuxFileIdentity CurrentFileIdentity { get; set; }
        public NativeMxcLinuxOperationLease.LeaseDocument CurrentDocument { get; set; }
        public bool UnitBindingObserved { get; set; }
        /// <summary>
        /// Null until a caller records an acceptance time, since the constructor never sets it.
        /// </summary>
        public long? AcceptedAtUnixMilliseconds { get; set; }
    }
    private sealed record LeaseSnapshot(
        NativeMxcLinuxOperationLease.LeaseDocument Document,
        NativeLinuxFileIdentity FileIdentity);

    private readonly record struct HostProcessIdentity(
        int ProcessId,
        ulong StartTicks);

    private readonly record struct IdMapExtent(
        ulong InsideStart,
        ulong OutsideStart,
        ulong Count);
    internal sealed record ParsedMount(
        ulong Id,
        uint DeviceMajor,
        uint DeviceMinor,
        string Root,
        string MountPoint,
        bool ReadOnly,
        string FileSystem,
        string Source);

    private sealed class NativeLinuxDirectoryAnchorSet : IDisposable
    {
        internal NativeLinuxDirectoryAnchor[] Anchors { get; }

        internal NativeLinuxDirectoryAnchorSet(IReadOnlyList<string> paths)
        {
            var anchors = new List<NativeLinuxDirectoryAnchor>(paths.Count);
            try
            {
                foreach (var path in paths)
                {
                    // Checks both directions, so a path is rejected whether it lies inside an
                    // opened root or contains one, and because the check runs first the rejected
                    // path is never opened.
                    if (anchors.Any(
                        (existing) =>
                            IsWithinPath(path, existing.FullPath)
                            || IsWithinPath(existing.FullPath, path)))
                    {
                        throw new InvalidOperationException(
                            "mxc_toolchain_roots_overlap");
                    }

                    anchors.Add(NativeLinuxDirectoryAnchor.Open(path));
                }

                Anchors = anchors.ToArray();
            }
            catch
            {
                // On any failure, including the overlap error, each anchor opened so far is
                // disposed before rethrowing, so a failed constructor leaves none open.
                foreach (var anchor in anchors)
                {
                    anchor.Dispose();
                }

                throw;
            }
        }

        public void Dispose()
        {
            // Anchors is set only after every path opened, so this disposes exactly the anchors
            // the constructor kept.
            foreach (var anchor in Anchors)
            {
                anchor.Dispose();
            }
        }
    }
}
