/*
 * Immutable records carry an authenticated machine's scope and a binding resolution that is either
 * ready with a qualification or unavailable with a reason.
 */
using Dramenex.Auth;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

internal sealed record ExecutionNativeMachineAuthenticatedScope(
    DeviceAuthClaims MachineAuthorization,
    string AccountId,
    string PrincipalId,
    string MachineId,
    string TargetId);

internal sealed record ExecutionNativeMachineBindingQualification(
    string BindingGeneration,
    ExecutionNativeMachineTargetPolicy TargetPolicy);

internal sealed record ExecutionNativeMachineBindingResolution(
    bool Ready,
    string? UnavailableReason,
    ExecutionNativeMachineBindingQualification? Qualification)
{
    /// <summary>
    /// Sets Ready with a null reason.
    /// </summary>
    public static ExecutionNativeMachineBindingResolution Qualified(
        ExecutionNativeMachineBindingQualification qualification)
        => new(true, null, qualification);

    /// <summary>
    /// Clears Ready with a null qualification; the default reason applies when none is passed.
    /// </summary>
    public static ExecutionNativeMachineBindingResolution Unavailable(
        string reason = "binding_qualification_unavailable")
        => new(false, reason, null);
}
