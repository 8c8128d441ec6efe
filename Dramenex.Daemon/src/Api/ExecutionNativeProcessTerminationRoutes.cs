/*
 * Handles JSON control requests for native process-termination proofs and acknowledgements,
 * at-start cleanup proofs and acknowledgements, and live-scope proofs. ConfigureServerDispatcher
 * or CreateServerDispatcher builds one instance and hands out its dispatch method as a delegate.
 * Each dispatch checks the method and body size, then picks a handler by path. Every handler first
 * runs RequireRouteScopeAsync, which checks the envelope shape, the caller's identity and the
 * local machine binding. It then deserializes the nested request, validates it with the matching
 * protocol, and passes it to the worker host, or builds a fallback reply when there is no host.
 * Exceptions become 400 or 409 JSON errors.
 */
using System.Text;
using System.Text.Json;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Http;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions.Isolation;
using ExecutionNativeAtStartCleanupProtocol = Dramenex.Contracts.Execution.ExecutionNativeAtStartCleanupProtocol;

namespace Dramenex.Daemon.Api;
public sealed class ExecutionNativeProcessTerminationRoutes
{
 /// <summary>
 /// Each property set is an exact shape: RequireExactProperties rejects any body whose names differ
 /// from the set in any way, including case, because the comparer is ordinal. EnvelopeProperties
 /// covers the top-level object, and each route's set covers the nested "request" object.
 /// </summary>
 private const int MaximumRequestBodyBytes=65536;private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);private static readonly HashSet<string> EnvelopeProperties=new(StringComparer.Ordinal){"accountId","machineId","targetId","request"};internal const string ProofPath = "/_control/native-process-termination/proof";private static readonly HashSet<string> ProofProperties=new(StringComparer.Ordinal){"contractVersion","requestNonce","accountId","machineId","targetId","executionId","runId","attemptId","operationId","fence","claimId","admissionLeaseId","admissionReservationDigest","grantId","payloadHash","canonicalWorkPlanDigest","invocationDigest","terminalState","finishedAtUnixMilliseconds","issuedAtUnixMilliseconds","expiresAtUnixMilliseconds","currentGrantGeneration","machineBindingGeneration"};internal const string AcknowledgementPath = "/_control/native-process-termination/acknowledgement";private static readonly HashSet<string> AcknowledgementProperties=new(StringComparer.Ordinal){"contractVersion","requestNonce","requestDigest","accountId","machineId","targetId","executionId","claimId","ownerGeneration"}; internal const string AtStartCleanupProofPath = "/_control/native-at-start-cleanup/proof"; internal const string AtStartCleanupAcknowledgementPath = "/_control/native-at-start-cleanup/acknowledgement";private static readonly HashSet<string> AtStartCleanupChallengeProperties=new(StringComparer.Ordinal){"contractVersion","requestNonce","issuedAtUnixMilliseconds","expiresAtUnixMilliseconds","pin","pinDigest"}; private static readonly HashSet<string> AtStartCleanupAcknowledgementProperties=new(StringComparer.Ordinal){"contractVersion","requestNonce","requestDigest","pinDigest","accountId","machineId","targetId","executionId","claimId","ownerGeneration"}; internal const string LiveScopeProofPath="/_control/native-live-scope/proof";private static readonly HashSet<string> LiveScopeRequestProperties=new(StringComparer.Ordinal){"contractVersion","purpose","nonce","issuedAtUnixMilliseconds","expiresAtUnixMilliseconds","nodeId","attemptNumber","observedRunOwner","observedRunLeaseExpiresAtUnixMilliseconds","observedRunRevision","claimLeaseExpiresAtUnixMilliseconds","machineCredentialVersion","expectedMachineBindingGeneration","pin","pinDigest"};
 /// <summary>
 /// _workerHost is not null-checked anywhere, so it may be null. Each handler then replies without
 /// it: three give "unavailable" or Accepted=false responses, and live scope gives 409.
 /// </summary>
 private readonly SettingsStore _settingsStore;private readonly ExecutionNativeWorkerHost _workerHost;
 private ExecutionNativeProcessTerminationRoutes(SettingsStore settingsStore,ExecutionNativeWorkerHost workerHost){_settingsStore=settingsStore;_workerHost=workerHost;}
 public static void ConfigureServerDispatcher(ManagedExecutionEnvironmentService environments,SettingsStore settingsStore,ExecutionNativeWorkerHost workerHost)
 {
   ArgumentNullException.ThrowIfNull(environments);
   ArgumentNullException.ThrowIfNull(settingsStore);
   // Registers the dispatch delegate with the environment service. From then on, requests reach
   // DispatchServerRequestAsync through that service.
   environments.ConfigureServerOnlyControlDispatcher(CreateServerDispatcher(settingsStore,workerHost));
 }
 internal static Func<string,string,string,string,JsonElement,CancellationToken,Task<ServerOnlyControlDispatchResult>> CreateServerDispatcher(SettingsStore settingsStore,ExecutionNativeWorkerHost workerHost)
 {
   ArgumentNullException.ThrowIfNull(settingsStore);
   var routes=new ExecutionNativeProcessTerminationRoutes(settingsStore,workerHost);
   // The returned delegate keeps this instance alive, so the settings store and worker host stay
   // shared across all dispatches.
   return routes.DispatchServerRequestAsync;
 }
 private async Task<ServerOnlyControlDispatchResult> DispatchServerRequestAsync(string authenticatedAccountId,string authenticatedMachineId,string method,string path,JsonElement body,CancellationToken cancellationToken)
 {
   // The method is checked before the path, so a GET to an unknown path gets 405, not 404.
   if(!string.Equals(method,"POST",StringComparison.OrdinalIgnoreCase))return new(405,"{\"error\":\"method_not_allowed\"}");
   // The limit applies to the UTF-8 size of the element's raw text, not its character count. A
   // 65537-byte body gets 413, while 65536 bytes passes. Multi-byte characters count more than
   // once.
   if(Encoding.UTF8.GetByteCount(body.GetRawText())>MaximumRequestBodyBytes)return new(413,"{\"error\":\"payload_too_large\"}");
   try
   {
    // Every known path yields a non-null response object, so null here only means no route
    // matched.
    var response=path switch
    {
      ProofPath=>(object?)await ObserveAsync(body,authenticatedAccountId,authenticatedMachineId,cancellationToken).ConfigureAwait(false),
      AcknowledgementPath=>(object?)await AcknowledgeAsync(body,authenticatedAccountId,authenticatedMachineId,cancellationToken).ConfigureAwait(false),
      AtStartCleanupProofPath=>(object?)await ObserveAtStartCleanupAsync(body,authenticatedAccountId,authenticatedMachineId,cancellationToken).ConfigureAwait(false),
      AtStartCleanupAcknowledgementPath=>(object?)await AcknowledgeAtStartCleanupAsync(body,authenticatedAccountId,authenticatedMachineId,cancellationToken).ConfigureAwait(false),
      LiveScopeProofPath=>(object?)await ObserveLiveScopeAsync(body,authenticatedAccountId,authenticatedMachineId,cancellationToken).ConfigureAwait(false),
      _=>null
    };
    // Responses are serialized with web defaults, which gives camelCase property names.
    return response is null?new(404,"{\"error\":\"Not Found\"}"):new(200,JsonSerializer.Serialize(response,Json));
   }
   catch(LocalHttpBadRequestException ex){return new(400,JsonSerializer.Serialize(new{error=ex.Message},Json));}
   catch(ExecutionNativeAtStartCleanupContractException ex){return new(400,JsonSerializer.Serialize(new{error=ex.Code},Json));}
   catch(ExecutionNativeLiveScopeProtocolException ex){return new(400,JsonSerializer.Serialize(new{error=ex.Code},Json));}
   catch(InvalidOperationException ex) when(ex.Message=="native_live_scope_unavailable"){return new(409,"{\"error\":\"native_live_scope_unavailable\"}");}
 }
 private async Task<object> ObserveAsync(JsonElement body,string authenticatedAccountId,string authenticatedMachineId,CancellationToken cancellationToken)
 {
   // The scope check must run first because it proves that "request" exists and is an object.
   // Otherwise the GetProperty call below could throw instead of giving a 400.
   var scope=await RequireRouteScopeAsync(body,ProofProperties,authenticatedAccountId,authenticatedMachineId,cancellationToken).ConfigureAwait(false);
   var request=Deserialize<ExecutionNativeProcessTerminationRequest>(body.GetProperty("request"),"termination_request_invalid");
   // Protocol validation ties the nested request to the envelope's account, machine and target.
   // Its error code is rewrapped so the dispatcher reports it as a 400.
   try{request=ExecutionNativeProcessTerminationProtocol.RequireRequest(request,scope.AccountId,scope.MachineId,scope.TargetId);}
   catch(ExecutionNativeProcessTerminationProtocolException ex){throw new LocalHttpBadRequestException(ex.Code,ex);}
   var targetScope=new DurableNativeExecutionTargetScope(scope.AccountId,scope.MachineId,scope.TargetId);
   return _workerHost is null?Unavailable(request):await _workerHost.ObserveProcessTerminationProofAsync(targetScope,request,cancellationToken).ConfigureAwait(false);
 }
 private async Task<object> AcknowledgeAsync(JsonElement body,string authenticatedAccountId,string authenticatedMachineId,CancellationToken cancellationToken)
 {
   var scope=await RequireRouteScopeAsync(body,AcknowledgementProperties,authenticatedAccountId,authenticatedMachineId,cancellationToken).ConfigureAwait(false);
   var request=Deserialize<ExecutionNativeProcessTerminationAcknowledgementRequest>(body.GetProperty("request"),"termination_acknowledgement_invalid");
   // The execution id comes from the deserialized request before validation.
   // RequireAcknowledgementRequest then checks the request against this binding.
   var boundRoute=new ExecutionNativeWorkRouteBinding(scope.AccountId,scope.MachineId,scope.TargetId,request.ExecutionId);
   try{request=ExecutionNativeProcessTerminationProtocol.RequireAcknowledgementRequest(request,boundRoute);}
   catch(ExecutionNativeProcessTerminationProtocolException ex){throw new LocalHttpBadRequestException(ex.Code,ex);}
   var targetScope=new DurableNativeExecutionTargetScope(scope.AccountId,scope.MachineId,scope.TargetId);
   return _workerHost is null?Unaccepted(request):await _workerHost.AcknowledgeProcessTerminationProofAsync(targetScope,request,cancellationToken).ConfigureAwait(false);
 }
 private async Task<object> ObserveAtStartCleanupAsync(JsonElement body,string authenticatedAccountId,string authenticatedMachineId,CancellationToken cancellationToken)
 {
   var scope=await RequireRouteScopeAsync(body,AtStartCleanupChallengeProperties,authenticatedAccountId,authenticatedMachineId,cancellationToken).ConfigureAwait(false);
   var request=Deserialize<ExecutionNativeAtStartCleanupChallengeRequest>(body.GetProperty("request"),"cleanup_challenge_invalid");
   // A null pin must be rejected here. If "pin" were JSON null, the next line's RequireSafeValue
   // would call TryGetProperty on a non-object and throw an unmapped exception.
   if(request.Pin is null)throw new LocalHttpBadRequestException("cleanup_challenge_invalid");
   // The authenticated ids are used directly, since RequireRouteScopeAsync has already required
   // them to equal the envelope's ids. The execution id is read from the raw pin JSON, so it gets
   // the same string checks as the envelope ids.
   var boundRoute=new ExecutionNativeWorkRouteBinding(authenticatedAccountId,authenticatedMachineId,scope.TargetId,RequireSafeValue(body.GetProperty("request").GetProperty("pin"),"executionId"));
   // Unlike the termination routes, this protocol call is not wrapped, so whatever it throws
   // reaches the dispatcher's catches unchanged.
   request=ExecutionNativeAtStartCleanupProtocol.RequireRequest(request,boundRoute);
   return _workerHost is null
     ?UnavailableAtStartCleanup(request,boundRoute)
     :await _workerHost.ObserveAtStartCleanupProofAsync(boundRoute,request,cancellationToken).ConfigureAwait(false);
 }
 private async Task<object> AcknowledgeAtStartCleanupAsync(JsonElement body,string authenticatedAccountId,string authenticatedMachineId,CancellationToken cancellationToken)
 {
   var scope=await RequireRouteScopeAsync(body,AtStartCleanupAcknowledgementProperties,authenticatedAccountId,authenticatedMachineId,cancellationToken).ConfigureAwait(false);
   var request=Deserialize<ExecutionNativeAtStartCleanupAcknowledgementRequest>(body.GetProperty("request"),"cleanup_acknowledgement_invalid");
   // executionId is guaranteed present by AtStartCleanupAcknowledgementProperties, but it must
   // still be a non-blank string of at most 512 characters with no control characters.
   var boundRoute=new ExecutionNativeWorkRouteBinding(authenticatedAccountId,authenticatedMachineId,scope.TargetId,RequireSafeValue(body.GetProperty("request"),"executionId"));
   request=ExecutionNativeAtStartCleanupProtocol.RequireAcknowledgementRequest(request,boundRoute);
   return _workerHost is null
     ?UnacceptedAtStartCleanup(request)
     :await _workerHost.AcknowledgeAtStartCleanupProof(boundRoute,request,cancellationToken).ConfigureAwait(false);
 }
 private async Task<object> ObserveLiveScopeAsync(JsonElement body,string authenticatedAccountId,string authenticatedMachineId,CancellationToken cancellationToken)
 {
   var scope=await RequireRouteScopeAsync(body,LiveScopeRequestProperties,authenticatedAccountId,authenticatedMachineId,cancellationToken).ConfigureAwait(false);
   var request=Deserialize<ExecutionNativeLiveScopeRequest>(body.GetProperty("request"),"live_scope_request_invalid");
   if(request.Pin is null)throw new LocalHttpBadRequestException("live_scope_pin_required");
   var boundRoute=new ExecutionNativeWorkRouteBinding(scope.AccountId,scope.MachineId,scope.TargetId,request.Pin.ExecutionId);
   try{request=ExecutionNativeLiveScopeProtocol.RequireDaemonRequest(request,boundRoute);}
   catch(ExecutionNativeLiveScopeProtocolException ex){throw new LocalHttpBadRequestException(ex.Code,ex);}
   // Live scope has no fallback response. A missing host throws the exact message that the
   // dispatcher turns into 409.
   return _workerHost is null
     ?throw new InvalidOperationException("native_live_scope_unavailable")
     :await _workerHost.ObserveLiveScopeProofAsync(boundRoute,request,cancellationToken).ConfigureAwait(false);
 }
 private async Task<RouteScope> RequireRouteScopeAsync(JsonElement body,IReadOnlySet<string> nestedProperties,string authenticatedAccountId,string authenticatedMachineId,CancellationToken cancellationToken)
 {
   // The order is envelope shape, then nested shape, then id values, then identity. So a malformed
   // body is rejected before the settings store is read.
   RequireExactProperties(body,EnvelopeProperties,"termination_envelope_invalid");
   if(!body.TryGetProperty("request",out var nested)||nested.ValueKind!=JsonValueKind.Object)throw new LocalHttpBadRequestException("termination_request_required");
   RequireExactProperties(nested,nestedProperties,"termination_request_shape_invalid");
   var accountId=RequireSafeValue(body,"accountId");
   var machineId=RequireSafeValue(body,"machineId");
   var targetId=RequireSafeValue(body,"targetId");
  
   // Both ids must match the authenticated caller exactly, with ordinal comparison, so "Acct" does
   // not match "acct". targetId is not compared with anything here.
   if(!string.Equals(accountId,authenticatedAccountId,StringComparison.Ordinal)||!string.Equals(machineId,authenticatedMachineId,StringComparison.Ordinal))
   throw new LocalHttpBadRequestException("authenticated_queue_scope_mismatch");
   var settings=await _settingsStore.ReadAsync(cancellationToken).ConfigureAwait(false);
   var localMachineId=settings.MachineId;
   // A blank or missing local machine id fails every request. The checks are also chained: the
   // envelope id must equal both the authenticated id and the stored one.
   if(string.IsNullOrWhiteSpace(localMachineId)||!string.Equals(machineId,localMachineId,StringComparison.Ordinal))throw new LocalHttpBadRequestException("machine_binding_mismatch");
   return new RouteScope(accountId,machineId,targetId);
 }
 private sealed record RouteScope(string AccountId,string MachineId,string TargetId);
 /// <summary>
 /// A JSON null deserializes to null and is reported with the same error code as a JsonException.
 /// Other exception types are not caught.
 /// </summary>
 private static T Deserialize<T>(JsonElement element,string error){try{return JsonSerializer.Deserialize<T>(element,Json)??throw new LocalHttpBadRequestException(error);}catch(JsonException ex){throw new LocalHttpBadRequestException(error,ex);}}
 private static void RequireExactProperties(JsonElement element,IReadOnlySet<string> allowed,string error)
 {
   var seen=new HashSet<string>(StringComparer.Ordinal);
   // EnumerateObject yields duplicate names, so seen.Add catches a repeated key as well as an
   // unknown one.
   foreach(var property in element.EnumerateObject())if(!allowed.Contains(property.Name)||!seen.Add(property.Name))throw new LocalHttpBadRequestException(error);
   // This catches missing names. For example, an envelope with accountId, machineId and targetId
   // but no request leaves seen one short, so it fails.
   if(!seen.SetEquals(allowed))throw new LocalHttpBadRequestException(error);
 }
 private static string RequireSafeValue(JsonElement element,string name)
 {
   // Every failure gets the same error code. For example, "m1\n" fails the control-character test,
   // and a 513-character value fails the length limit, which counts UTF-16 code units.
   if(!element.TryGetProperty(name,out var value)||value.ValueKind!=JsonValueKind.String||string.IsNullOrWhiteSpace(value.GetString())||value.GetString()!.Length>512||value.GetString()!.Any(char.IsControl))
   throw new LocalHttpBadRequestException("termination_route_scope_invalid");
   return value.GetString()!;
 }
 /// <summary>
 /// The digest is computed here because the request carries none. Identity fields are echoed from
 /// the already validated request.
 /// </summary>
 private static ExecutionNativeProcessTerminationResponse Unavailable(ExecutionNativeProcessTerminationRequest request)=>new()
 {
  ContractVersion="dramenex.native-process-termination.v1",RequestNonce=request.RequestNonce,RequestDigest=ExecutionNativeProcessTerminationProtocol.ComputeRequestDigest(request),
  AccountId=request.AccountId,MachineId=request.MachineId,TargetId=request.TargetId,ExecutionId=request.ExecutionId,ClaimId=request.ClaimId,Outcome="unavailable"
 };
 /// <summary>
 /// An acknowledgement echoes the digest the caller sent, and Accepted=false tells the caller that
 /// nothing recorded it.
 /// </summary>
 private static ExecutionNativeProcessTerminationAcknowledgementResponse Unaccepted(ExecutionNativeProcessTerminationAcknowledgementRequest request)=>new()
 {
  ContractVersion="dramenex.native-process-termination.v1",RequestNonce=request.RequestNonce,RequestDigest=request.RequestDigest,
  AccountId=request.AccountId,MachineId=request.MachineId,TargetId=request.TargetId,ExecutionId=request.ExecutionId,ClaimId=request.ClaimId,OwnerGeneration=request.OwnerGeneration,Accepted=false
 };
 /// <summary>
 /// The ids come from the route binding and not from the request, and the claim id comes from the
 /// pin. Pin is non-null here because the handler rejected a null pin before building this reply.
 /// </summary>
 private static ExecutionNativeAtStartCleanupChallengeResponse UnavailableAtStartCleanup(ExecutionNativeAtStartCleanupChallengeRequest request,ExecutionNativeWorkRouteBinding route)=>new()
 {
  ContractVersion="dramenex.native-at-start-cleanup.v1",RequestNonce=request.RequestNonce,RequestDigest=ExecutionNativeAtStartCleanupProtocol.ComputeRequestDigest(request),
  PinDigest=request.PinDigest,AccountId=route.AccountId,MachineId=route.MachineId,TargetId=route.TargetId,ExecutionId=route.ExecutionId,ClaimId=request.Pin.ClaimId,Outcome="unavailable"
 };
 /// <summary>
 /// Every field, including the digests, is echoed from the validated request, with Accepted=false.
 /// </summary>
 private static ExecutionNativeAtStartCleanupAcknowledgementResponse UnacceptedAtStartCleanup(ExecutionNativeAtStartCleanupAcknowledgementRequest request)=>new()
 {
  ContractVersion="dramenex.native-at-start-cleanup.v1",RequestNonce=request.RequestNonce,RequestDigest=request.RequestDigest,
  PinDigest=request.PinDigest,AccountId=request.AccountId,MachineId=request.MachineId,TargetId=request.TargetId,ExecutionId=request.ExecutionId,
  ClaimId=request.ClaimId,OwnerGeneration=request.OwnerGeneration,Accepted=false
 };
}
