/*
 * Declares the contracts around an extension capability broker: the broker interface, the
 * collaborators it can call out to (HTTP senders, DNS resolution, audit output, event publishing,
 * subscription observation, filesystem watch notification), fixed quota constants, and the string
 * vocabularies for result codes and operation names. Every type here is an interface, a constant
 * holder or a signature, so there is no behaviour to trace. The broker's surface splits into
 * request and policy evaluation, package lifecycle changes that each yield an audit record,
 * authority lookups, and two setters that attach an observer and a publisher.
 */
using System.Net;
using System.Text.Json;
using Dramenex.Extensions.Abstractions;

namespace Dramenex.Extensions.Broker
{
    public interface IExtensionCapabilityBroker
    {
        /// <summary>
        /// Evaluate and DispatchHttpStreamAsync take the same BrokerRequest, so one request shape
        /// serves both synchronous decisions and the asynchronous streaming HTTP path.
        /// </summary>
        BrokerResult Evaluate(BrokerRequest request);

        ValueTask<BrokerResult> DispatchHttpStreamAsync(BrokerRequest request);

        /// <summary>
        /// Takes an untyped JsonElement, so any check of its shape is left to the implementation;
        /// the outcome uses the same BrokerResult type as Evaluate.
        /// </summary>
        BrokerResult EvaluatePolicy(JsonElement declarationGrantPolicyOperation);

        BrokerAuditRecord Activate(AuthoritativePackageSubject subject);

        /// <summary>
        /// Unregister and Quarantine share the package id, digest and reason signature of
        /// IExtensionSubscriptionObserver.OnDeactivated.
        /// </summary>
        BrokerAuditRecord Unregister(string packageId, string digest, string reason);

        BrokerAuditRecord Quarantine(string packageId, string digest, string reason);

        /// <summary>
        /// A package is addressed by the pair of id and digest, so two digests under one package id
        /// are separate subjects for these lookups.
        /// </summary>
        bool IsAuthoritative(string packageId, string digest);

        /// <summary>
        /// Try pattern: subject carries meaning only when the call returns true.
        /// </summary>
        bool TryGetAuthoritative(string packageId, string digest, out AuthoritativePackageSubject subject);

        /// <summary>
        /// Observer and publisher are attached through setters rather than per-call arguments, so
        /// they can be set or replaced on an existing broker.
        /// </summary>
        void SetSubscriptionObserver(IExtensionSubscriptionObserver observer);

        void SetEventPublisher(IExtensionEventPublisher publisher);
    }

    public interface IExtensionEventPublisher
    {
        ExtensionPublishResult Publish(ExtensionPublishCall call);
    }

    public interface IExtensionSubscriptionObserver
    {
        void OnActivated(AuthoritativePackageSubject subject);

        void OnDeactivated(string packageId, string digest, string reason);
    }

    public static class ExtensionFilesystemLimits
    {
        /// <summary>
        /// The account cap of 64 equals four packages each at the per-package cap of 16.
        /// </summary>
        public const int MaxWatchesPerAccount = 64;
        public const int MaxWatchesPerPackage = 16;
        /// <summary>
        /// 120 notifications per minute averages two per second.
        /// </summary>
        public const int MaxNotifyPerMinute = 120;
    }

    public static class ExtensionTargetLimits
    {
        public const int MaxDeploymentsPerAccount = 32;
    }

    public interface IExtensionFilesystemWatchSink
    {
        /// <summary>
        /// The bool return lets the sink report an outcome back to whoever delivered the change.
        /// </summary>
        bool OnChanged(ExtensionFilesystemWatchChange change);
    }

    public interface IBrokerHttpSender
    {
        /// <summary>
        /// Synchronous send with a CancellationToken, unlike the streaming sender below, which is
        /// asynchronous.
        /// </summary>
        BrokerHttpWireResult Send(BrokerHttpWireRequest request, CancellationToken cancellation);
    }

    public interface IBrokerHttpStreamSender
    {
        ValueTask<IBrokerHttpStreamResponse> StartAsync(BrokerHttpWireRequest request,
            CancellationToken cancellationToken);
    }

    /// <summary>
    /// Disposable, so whoever receives it from StartAsync is responsible for disposing it.
    /// </summary>
    public interface IBrokerHttpStreamResponse : IDisposable
    {
        int Status { get; }
        IReadOnlyDictionary<string, string> Headers { get; }

        /// <summary>
        /// The body is pulled in chunks; a reader keeps calling until EndOfStream comes back true.
        /// </summary>
        ValueTask<(byte[] Body, bool EndOfStream)> ReadNextAsync(int requestedBytes,
            CancellationToken cancellationToken);
    }

    public interface IBrokerDnsResolver
    {
        /// <summary>
        /// Try pattern with a list, since one host name can resolve to several addresses.
        /// </summary>
        bool TryResolve(string host, out IReadOnlyList<IPAddress> addresses);
    }

    public interface IBrokerAuditSink
    {
        void Write(BrokerAuditRecord record);
    }

    /// <summary>
    /// The string values, not the member names, are the codes themselves, so changing a value
    /// changes the code any consumer sees.
    /// </summary>
    public static class BrokerCodes
    {
        public const string Allow = "allow";
        public const string MissingDeclaration = "missing_declaration";
        public const string MissingGrant = "missing_grant";
        public const string QuotaExceeded = "quota_exceeded";
        public const string Unsupported = "unsupported";
        public const string NotImplemented = "not_implemented";
        public const string Rebinding = "rebinding";
        public const string Tls = "tls";
        public const string Wildcard = "wildcard";
        public const string Redirect = "redirect";
        public const string ScopeMismatch = "scope_mismatch";
        public const string GrantRevoked = "grant_revoked";
        public const string PayloadTooLarge = "payload_too_large";
        public const string SchemaInvalid = "schema_invalid";
        public const string CausationDepth = "causation_depth";
        public const string LoopSuppressed = "loop_suppressed";
        public const string RateLimited = "rate_limited";
        public const string MissingCallingApplication = "missing_calling_application";
        public const string ForgedIdentity = "forged_identity";
        public const string ReservedNamespace = "reserved_namespace";
        public const string PackageSpoof = "package_spoof";
        public const string PathForbidden = "path_forbidden";
        public const string RecursiveForbidden = "recursive_forbidden";
        public const string WatchQuota = "watch_quota";
        public const string MissingHandle = "missing_handle";
        public const string DaemonProxy = "daemon_proxy";
        public const string UnknownInvocation = "unknown_invocation";
        public const string StaleGeneration = "stale_generation";
        public const string Cancelled = "cancelled";
        public const string DigestNotActive = "digest_not_active";
        public const string ConfirmationRequired = "confirmation_required";
        /// <summary>
        /// The value carries an extra _mcp suffix that the member name lacks.
        /// </summary>
        public const string MarketplaceStdio = "marketplace_stdio_mcp";
        public const string UnboundedDataSource = "unbounded_data_source";
        public const string InvalidBackgroundService = "invalid_background_service";
        public const string IncompatibleCell = "incompatible_cell";
        public const string UndeclaredSharedOs = "undeclared_shared_os";
        public const string Timeout = "timeout";
        public const string Network = "network";
        public const string HeaderInjection = "header_injection";
        public const string CredentialForwarding = "credential_forwarding";
        public const string IdempotencyRequired = "idempotency_required";
        public const string PrivateTarget = "private_target";
    }

    /// <summary>
    /// Operation names are dotted and grouped by prefix such as http, secret, state, fs and
    /// lifecycle.
    /// </summary>
    public static class BrokerOperations
    {
        public const string HttpFetch = "http.fetch";
        public const string HttpStart = "http.start";
        public const string HttpStatus = "http.status";
        public const string HttpRead = "http.read";
        public const string HttpResponseHeaders = "http.response-headers";
        public const string HttpCancel = "http.cancel";
        public const string HttpDrop = "http.drop";
        public const string SecretUse = "secret.use";
        public const string SecretReveal = "secret.reveal";
        public const string LogEmit = "log.emit";
        public const string StateGet = "state.get";
        public const string StateSet = "state.set";
        public const string StateList = "state.list";
        public const string StateDelete = "state.delete";
        /// <summary>
        /// Both workspace values sit under the fs.workspace prefix even though their member names
        /// leave out fs.
        /// </summary>
        public const string WorkspaceSearch = "fs.workspace.search";
        public const string WorkspaceRead = "fs.workspace.read";
        public const string ClockRead = "clock.read";
        public const string RandomRead = "random.read";
        public const string EventsPublish = "events.publish";
        public const string FsHandle = "fs.handle";
        public const string FsWatch = "fs.watch";
        public const string FsUnwatch = "fs.unwatch";
        public const string LifecycleActivate = "lifecycle.activate";
        public const string LifecycleUnregister = "lifecycle.unregister";
        public const string LifecycleQuarantine = "lifecycle.quarantine";
        public const string ToolInvoke = "tool.invoke";
        public const string McpCall = "mcp.call";
        public const string DataQuery = "data.query";
        public const string ServiceActivate = "service.activate";
        public const string TargetOperate = "target.operate";
    }
}
