/*
 * Sends one daemon spawn request for a resume and turns the daemon's reply into a started,
 * directory-creation-required or unknown outcome tagged with the expected session id.
 * SubmitOnceAsync does the mapping, and SubmitWithKnownFailureCleanupAsync wraps it to run a
 * caller cleanup only when the reply confirms nothing was spawned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dramenex.Code.Server;

internal sealed record ResumeSpawnDispatchOutcome(
    ResumeSpawnDispatchKind Kind,
    string SessionId,
    string? Directory = null,
    string? Error = null);

internal static class ResumeSpawnDispatcher
{
    internal static async Task<ResumeSpawnDispatchOutcome> SubmitWithKnownFailureCleanupAsync(
        string expectedSessionId,
        Func<CancellationToken, Task<DaemonSpawnClient.DaemonSpawnResult>> submit,
        Func<Task> cleanupConfirmedNoEffect,
        CancellationToken cancellationToken)
    {
        // Checked before submitting, so a missing cleanup delegate throws before any request
        // reaches the daemon.
        ArgumentNullException.ThrowIfNull(cleanupConfirmedNoEffect);

        var outcome = await SubmitOnceAsync(expectedSessionId, submit, cancellationToken).ConfigureAwait(false);
        // Started and Unknown outcomes return without cleanup; an exception thrown by the cleanup
        // delegate propagates to the caller.
        if (outcome.Kind == ResumeSpawnDispatchKind.DirectoryCreationRequired)
            await cleanupConfirmedNoEffect().ConfigureAwait(false);

        return outcome;
    }

    /// <summary>
    /// Submits one daemon spawn request and maps the daemon-owned response
    /// into an explicit outcome.  Transport exceptions and malformed responses remain
    /// `Unknown`; callers must never substitute dispatch failure for execution truth.
    /// </summary>
    internal static async Task<ResumeSpawnDispatchOutcome> SubmitOnceAsync(
        string expectedSessionId,
        Func<CancellationToken, Task<DaemonSpawnClient.DaemonSpawnResult>> submit,
        CancellationToken cancellationToken)
    {
        // These checks sit outside the try block, so bad arguments throw instead of becoming
        // Unknown outcomes.
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedSessionId);
        ArgumentNullException.ThrowIfNull(submit);

        try
        {
            var response = await submit(cancellationToken).ConfigureAwait(false);
            // The session id must be blank; a directory-approval reply that carries an id falls
            // through to Unknown.
            if (string.Equals(response.Type, "requestToApproveDirectoryCreation", StringComparison.Ordinal)
                && string.IsNullOrWhiteSpace(response.SessionId))
            {
                return new ResumeSpawnDispatchOutcome(
                    ResumeSpawnDispatchKind.DirectoryCreationRequired,
                    expectedSessionId,
                    response.Directory);
            }

            if (string.Equals(response.Type, "success", StringComparison.Ordinal)
                && string.Equals(response.SessionId, expectedSessionId, StringComparison.Ordinal))
            {
                return new ResumeSpawnDispatchOutcome(
                    ResumeSpawnDispatchKind.Started,
                    expectedSessionId,
                    response.Directory);
            }

            // A daemon message wins; otherwise a success with another id gives
            // "daemon_spawn_session_id_mismatch", and type "failure" gives
            // "daemon_spawn_unconfirmed_outcome:failure" (null type gives ":missing").
            var error = !string.IsNullOrWhiteSpace(response.ErrorMessage)
                ? response.ErrorMessage
                : string.Equals(response.Type, "success", StringComparison.Ordinal)
                    ? "daemon_spawn_session_id_mismatch"
                    : $"daemon_spawn_unconfirmed_outcome:{response.Type ?? "missing"}";
            return new ResumeSpawnDispatchOutcome(ResumeSpawnDispatchKind.Unknown, expectedSessionId, Error: error);
        }
        catch (Exception ex)
        {
            // Every exception from submit, cancellation included, becomes Unknown with its
            // message.
            return new ResumeSpawnDispatchOutcome(ResumeSpawnDispatchKind.Unknown, expectedSessionId, Error: ex.Message);
        }
    }

}
