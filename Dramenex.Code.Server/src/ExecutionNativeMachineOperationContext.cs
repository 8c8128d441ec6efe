/*
 * Keeps a validated daemon machine authorization, and optionally an authenticated scope, in
 * async-local slots so code awaited beneath a RunAsync call can read them through Current and
 * CurrentScope. The scope overload checks that the scope's account, principal and machine IDs
 * match its embedded claims and that a target ID is present. It then hands off to the claims
 * overload, which builds the subject and requires a machine subject with the daemon application ID
 * and an unexpired expiry. Each overload saves the prior slot value and restores it in finally, so
 * nested calls unwind to the outer values.
 */
using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>Carries exact machine authorization through daemon-owned process operations.</summary>
internal static class ExecutionNativeMachineOperationContext
{
    /// <summary>
    /// A subject passes the check in the claims overload only if its application ID equals this
    /// value.
    /// </summary>
    private const string DaemonApplicationId = "app.dramenex-daemon";

    /// <summary>
    /// AsyncLocal values flow into continuations awaited beneath the setter, so concurrent
    /// operations each see their own authorization.
    /// </summary>
    private static readonly AsyncLocal<AuthorizedAccountContext> Machine = new();
    private static readonly AsyncLocal<ExecutionNativeMachineAuthenticatedScope> Scope = new();

    /// <summary>Gets the current machine authorization. Gateway protocols never set this.</summary>
    internal static AuthorizedAccountContext Current => Machine.Value;

    /// <summary>Gets the current machine plus protected-artifact scope evidence.</summary>
    internal static ExecutionNativeMachineAuthenticatedScope CurrentScope => Scope.Value;

    /// <summary>Runs an operation under one daemon-attested scope and restores it even on cancellation or failure.</summary>
    internal static Task<T> RunAsync<T>(
        ExecutionNativeMachineAuthenticatedScope authenticatedScope,
        Func<Task<T>> action,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authenticatedScope);
        DeviceAuthClaims machineAuthorization = authenticatedScope.MachineAuthorization;
        // For example, a scope for one account that carries claims for another account is rejected
        // here, before either slot is touched.
        if (authenticatedScope.AccountId != machineAuthorization.AccountId
            || authenticatedScope.PrincipalId != machineAuthorization.PrincipalId
            || authenticatedScope.MachineId != machineAuthorization.MachineId
            || string.IsNullOrWhiteSpace(authenticatedScope.TargetId))
            throw new AccountAuthorizationException(
                "machine_scope_mismatch",
                "The authenticated machine scope is invalid.");
        // Scope is set only inside the lambda, after the claims overload has validated and set
        // Machine, so a failed machine check never leaves a scope set.
        return RunAsync(machineAuthorization, async () =>
        {
            var previous = Scope.Value;
            Scope.Value = authenticatedScope;
            try
            {
                return await action().ConfigureAwait(false);
            }
            finally
            {
                Scope.Value = previous;
            }
        }, cancellationToken);
    }

    /// <summary>Runs an operation under the exact machine authorization and restores it even on failure.</summary>
    internal static async Task<T> RunAsync<T>(DeviceAuthClaims machineAuthorization, Func<Task<T>> action, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(machineAuthorization);
        ArgumentNullException.ThrowIfNull(action);
        // Cancellation is checked only here; once the action starts, the token is not consulted
        // again in this class.
        cancellationToken.ThrowIfCancellationRequested();
        var subject = new AccountAuthorizationPolicy().Create(machineAuthorization);
        // A null ExpiresAt is rejected just like one at or before the current UTC time.
        if (!subject.IsMachine || string.IsNullOrWhiteSpace(subject.MachineId) ||
            subject.ApplicationId != DaemonApplicationId ||
            machineAuthorization.ExpiresAt is not { } expiresAt || expiresAt <= DateTimeOffset.UtcNow)
            throw new AccountAuthorizationException(
                "machine_authorization_required",
                "Current machine authorization is required.");

        // Saving the outer value lets a nested RunAsync restore it afterward instead of clearing
        // the slot.
        var previous = Machine.Value;
        Machine.Value = subject;
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            Machine.Value = previous;
        }
    }
}
