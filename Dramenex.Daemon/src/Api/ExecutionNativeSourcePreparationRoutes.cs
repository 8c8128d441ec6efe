using System.Text.Json;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Http;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions.Isolation;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Registers the loopback route the cell's ExecutionNativeSourcePreparationCoordinator posts to
/// (/workflow/native-source/prepare). The request is bound to the caller, the host target and this
/// machine as the native-work routes bind theirs, then answered with a protocol response: the
/// daemon's source preparation host prepares it; a daemon registered without one (no signed-in
/// machine services) denies it "source_unavailable".
/// </summary>
public static class ExecutionNativeSourcePreparationRoutes
{
    /// <summary>
    /// Request bodies over 256 KiB (262,144 bytes) are refused by the server's body limit for this
    /// route.
    /// </summary>
    private const int MaximumRequestBodyBytes = 256 * 1024;

    public static void Register(
        LocalHttpServer server,
        SettingsStore settingsStore,
        ManagedExecutionEnvironmentService executionEnvironments,
        ExecutionNativeSourcePreparationHost? preparationHost,
        Action<JsonElement, string, string, string> requireWorkflowCaller)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentNullException.ThrowIfNull(executionEnvironments);
        ArgumentNullException.ThrowIfNull(requireWorkflowCaller);

        server.Post("/workflow/native-source/prepare", async (body, cancellationToken) =>
        {
            // All six fields are checked before any authorization, so a missing one is a bad
            // request named "<field>_required" rather than a denial.
            string accountId = RequireString(body, "accountId");
            string workspaceId = RequireString(body, "workspaceId");
            string targetId = RequireString(body, "targetId");
            string environmentId = RequireString(body, "executionEnvironmentId");
            string workspaceRoot = RequireString(body, "declaredWorkspaceRoot");
            string machineId = RequireString(body, "machineId");
            // The caller check runs before the environment lookup, so an unauthorized caller
            // learns nothing about which environments exist.
            requireWorkflowCaller(body, accountId, workspaceId, targetId);
            // The target must be the execution environment itself and one of kind "host"; any
            // other target is refused as unauthorized.
            if (!string.Equals(targetId, environmentId, StringComparison.Ordinal)
                || !executionEnvironments.TryGet(environmentId, out ManagedExecutionEnvironment? environment)
                || environment is null
                || !string.Equals(environment.Kind, "host", StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("native_host_target_required");
            }
            executionEnvironments.RequireWorkspaceRoot(environmentId, workspaceRoot);
            Settings settings = await settingsStore.ReadAsync(cancellationToken).ConfigureAwait(false);
            // A machine with no machine id in its settings refuses every request, even one whose
            // machineId is blank-free.
            if (string.IsNullOrWhiteSpace(settings.MachineId) || !string.Equals(settings.MachineId, machineId, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("machine_binding_mismatch");
            }

            if (!body.TryGetProperty("preparationRequest", out JsonElement raw) || raw.ValueKind != JsonValueKind.Object)
            {
                throw new LocalHttpBadRequestException("preparation_request_required");
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ExecutionNativeSourcePreparationRequest request;
            try
            {
                // The nested object is serialized back to bytes so the protocol parser reads the
                // same form it parses elsewhere; its error code becomes the 400 reason.
                request = ExecutionNativeSourcePreparationProtocol.ParseRequestJson(JsonSerializer.SerializeToUtf8Bytes(raw), now);
            }
            catch (ExecutionNativeSourcePreparationProtocolException exception)
            {
                throw new LocalHttpBadRequestException(exception.Code, exception);
            }
            var scope = request.Scope;
            // The scope inside the preparation request must repeat the outer, already checked
            // fields exactly; a scope mismatch wins over a missing host.
            string? denial = !string.Equals(scope.AccountId, accountId, StringComparison.Ordinal)
                || !string.Equals(scope.WorkspaceId, workspaceId, StringComparison.Ordinal)
                || !string.Equals(scope.TargetId, targetId, StringComparison.Ordinal)
                || !string.Equals(scope.MachineId, machineId, StringComparison.Ordinal)
                    ? "binding_mismatch"
                    : preparationHost is null ? "source_unavailable" : null;
            // The host is reached only when denial is null, which implies preparationHost is not
            // null. A denial still echoes the nonce and request digest.
            var response = denial is null
                ? await preparationHost!.PrepareAsync(request, workspaceRoot, cancellationToken).ConfigureAwait(false)
                : new ExecutionNativeSourcePreparationResponse(
                    false, denial, request.Nonce, ExecutionNativeSourcePreparationProtocol.ComputeRequestDigest(request), now, null!);
            // The response is serialized by the protocol and re-read as a JsonElement, so the
            // route returns exactly the protocol's JSON shape.
            return JsonSerializer.Deserialize<JsonElement>(ExecutionNativeSourcePreparationProtocol.SerializeResponseJson(response));
        }, MaximumRequestBodyBytes);
    }

    private static string RequireString(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object
        && body.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.String
        && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!
            : throw new LocalHttpBadRequestException($"{name}_required");
}
