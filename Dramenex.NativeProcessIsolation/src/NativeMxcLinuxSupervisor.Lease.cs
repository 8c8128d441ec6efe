using System.Security.Cryptography;

namespace Dramenex.NativeProcessIsolation;

public static partial class NativeMxcLinuxSupervisor
{
    /// <summary>
    /// Re-reads the request and the lease and requires that neither was swapped: the request bytes
    /// and file are the ones admitted, the lease's immutable fields are unchanged, its systemd
    /// binding is unbound or exactly this unit (and never unbound again once seen), and its
    /// measurement state matches the phase. Before release the lease carries no acceptance yet, or
    /// only this configuration's; after release it must carry this configuration's digest and an
    /// acceptance time between the measurement and the observed release, fixed from then on (and
    /// equal to the expected one where given).
    /// </summary>
    private static NativeMxcLinuxOperationLease.LeaseDocument RequireLeaseAndRequestPathsUnchanged(
        NativeLinuxDirectoryAnchor operationAnchor,
        SupervisorLeaseProgress progress,
        byte[] requestBytes,
        string invocationId,
        string cgroupPath,
        NativeLinuxFileIdentity cgroupIdentity,
        string configurationDigest,
        bool requireReleased,
        long measurementAcceptedAtUnixMilliseconds,
        long observedAtUnixMilliseconds,
        long? expectedIsolationAcceptedAtUnixMilliseconds = null)
    {
        operationAnchor.AssertUnchanged();
        var currentRequest = NativeLinuxFileSecurity.ReadRegularFile(operationAnchor, "mxc-request.json", 131_072, CancellationToken.None);
        var requestIdentity = FileIdentity(ReadPrivateRegularPathStat(operationAnchor, "mxc-request.json"));
        if (!CryptographicOperations.FixedTimeEquals(currentRequest, requestBytes)
            || requestIdentity != progress.InitialDocument.RequestIdentity)
            throw new InvalidOperationException("mxc_request_changed");

        var snapshot = ReadCanonicalLeaseSnapshot(operationAnchor);
        var lease = snapshot.Document;
        if (!SameImmutableLeaseFields(progress.InitialDocument, lease))
            throw new InvalidOperationException("mxc_lease_request_or_identity_mismatch");
        RequireExactOrUnboundSystemdIdentity(lease, invocationId, cgroupPath, cgroupIdentity);
        if (lease.UnitInvocationId is null && progress.UnitBindingObserved)
            throw new InvalidOperationException("mxc_lease_unit_binding_regressed");
        progress.UnitBindingObserved |= lease.UnitInvocationId is not null;

        if (lease.MeasurementConfigurationDigest is not null
            && !string.Equals(lease.MeasurementConfigurationDigest, configurationDigest, StringComparison.Ordinal))
            throw new InvalidOperationException("mxc_lease_measurement_mismatch");
        if ((progress.AcceptedAtUnixMilliseconds ?? expectedIsolationAcceptedAtUnixMilliseconds) is { } accepted
            && lease.IsolationAcceptedAtUnixMilliseconds != accepted)
            throw new InvalidOperationException("mxc_lease_acceptance_changed");
        if (requireReleased)
        {
            if (lease.MeasurementConfigurationDigest is null
                || lease.IsolationAcceptedAtUnixMilliseconds is not { } acceptedAt
                || acceptedAt < measurementAcceptedAtUnixMilliseconds
                || acceptedAt > observedAtUnixMilliseconds)
                throw new InvalidOperationException("mxc_measurement_admission_missing");
            progress.AcceptedAtUnixMilliseconds = acceptedAt;
        }

        progress.CurrentDocument = lease;
        progress.CurrentFileIdentity = snapshot.FileIdentity;
        return lease;
    }
}
