/*
 * Bundles an owned operation directory, the expected operating system and a cold-cleanup recovery
 * descriptor into one immutable value.
 */
using Dramenex.Contracts.Execution;

namespace Dramenex.Daemon.Sessions.Isolation;

internal sealed record DurableNativeColdCleanupRecoveryMaterial(
    string OwnedOperationDirectory,
    string ExpectedOperatingSystem,
    ExecutionNativeColdCleanupRecoveryDescriptor Descriptor);
