/*
 * Extends the bundled local runtime with body shapes for stream, session, account notification and
 * device heartbeat messages, a device presence flag derived from its connection count, and a
 * disposable holder for a reserved workflow run. Disposing that holder releases what the run
 * reserved: its provider credential leases, its execution grant and, when one was reserved, its
 * session record.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.CodeAgent;
using Dramenex.Extensions.Broker;
using Dramenex.NativeProcessIsolation;
using Dramenex.PlatformServices;
using Dramenex.Roaming;
using Dramenex.ServiceCatalog;
using Dramenex.Wire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    internal sealed partial class DevicePresence
    {
        /// <summary>
        /// A device counts as online only while its connection count is above zero; zero or a
        /// negative count reads as offline.
        /// </summary>
        public bool Online => Connections > 0;
        public bool LiveNotificationAttentionEligible { get; set; }
    }

    private sealed record StreamDeltaBody(string C, long? T, string K);
    private sealed record SessionNotificationBody(string C, long? T, string K, string LiveState);
    private sealed record DeviceHeartbeatBody(string State, string SessionId, string Platform, string DeliveryTarget, bool? LiveNotificationRunningEligible, bool? LiveNotificationAttentionEligible, bool? EnsureRuntime);
    private sealed record AccountNotificationBody(string C, long? T, string K, string DeliveryTarget);

    private sealed class ReservedWorkflowExecution(
        string accountId,
        AuthorizedAccountContext client,
        string reservedSessionId,
        IReadOnlyList<IssueProviderCredentialLeaseResponse> leases,
        IssueExecutionGrantResponse grant,
        ProviderCredentialLeaseService providerLeases,
        ExecutionGrantService executionGrants,
        BundledLocalDataStore store) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // Each lease is revoked in its own try block with errors swallowed, so one failed
            // revoke stops neither the remaining leases nor the grant revocation, and
            // CancellationToken.None keeps the cleanup from being cut short.
            foreach (var lease in leases)
                try { await providerLeases.RevokeAsync(client, lease.LeaseId, CancellationToken.None).ConfigureAwait(false); } catch { }
            try { await executionGrants.RevokeAsync(client, grant.GrantId, CancellationToken.None).ConfigureAwait(false); } catch { }
            if (!string.IsNullOrWhiteSpace(reservedSessionId))
                store.DeleteSession(accountId, reservedSessionId);
        }
    }

    private sealed record AuthorizedBrowserRequest(IResult? Denied, AuthorizedAccountContext? Context);
    private sealed partial record UploadedAttachmentMetadata(string Id, string FileName, long Size, string ContentType, string AccountId, long CreatedAt);
}
