/*
 * Serves the local LiteRT model endpoints: status, download, cancel and test. The status and
 * cancel handlers follow a fixed order. They authorize a bearer token that must carry the
 * code:session scope, then set no-store headers, then resolve the selected model from the query
 * and/or JSON body against the catalog, and only then look up the account's active machine. Status
 * responses come from ProjectStatus, which turns runtime phases into client states and computes
 * download progress for the selected model and for every catalog model.
 */
using System.Collections.Immutable;
using System.Net;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.LiteRt.Models;
using Dramenex.LiteRt.Runtime;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace Dramenex.Code.Server;

internal static partial class LocalLiteRtEndpoints
{
    /// <summary>
    /// Used when a request names no model. TryResolveModelId still checks it against the catalog,
    /// so if the catalog lacks this id, a request with no selection is rejected as unsupported.
    /// </summary>
    internal const string DefaultModelId = "qwen3-0.6b";

    /// <summary>
    /// Registers four routes. Download and test go to HandleDownloadAsync and HandleTestAsync;
    /// status and cancel are inline lambdas whose services come from dependency injection.
    /// </summary>
    public static void MapRoutes(WebApplication app)
    {
        app.MapGet("/v1/local-litert/status", async (
            HttpContext http,
            DeviceAuthService auth,
            BundledLocalMachineCredentialRegistry memberships,
            LocalLiteRtModelService modelService,
            NativeLiteRtHostAvailability availability) =>
        {
            // An auth failure returns before SetNoStore runs, so 401/403 responses are sent
            // without the no-store headers.
            var (authError, claims) = AuthorizeCodeSession(http, auth);
            if (authError is not null) return authError;

            SetNoStore(http);
            // Status is the only route here that accepts ?modelId=. With neither a query nor a
            // body, the default model is used.
            var (selectedModelId, modelSelectionError) = await ReadModelSelectionAsync(http, modelService, allowQuery: true)
                .ConfigureAwait(false);
            if (modelSelectionError is not null) return modelSelectionError;

            var hostAvailability = availability.Get();
            // Unlike cancel, status does not require a machine. A missing or unusable membership
            // just yields machineId null in the JSON.
            var machineId = await GetActiveMachineIdAsync(memberships, claims!.AccountId, http.RequestAborted)
                .ConfigureAwait(false);
            return Results.Json(await ProjectCurrentStatusAsync(modelService, selectedModelId!, hostAvailability, machineId, http.RequestAborted)
                .ConfigureAwait(false));
        });

        app.MapPost("/v1/local-litert/download", HandleDownloadAsync);

        app.MapPost("/v1/local-litert/cancel", async (
            HttpContext http,
            DeviceAuthService auth,
            BundledLocalMachineCredentialRegistry memberships,
            LocalLiteRtModelService modelService,
            LocalLiteRtOperationRegistry operations) =>
        {
            var (authError, claims) = AuthorizeCodeSession(http, auth);
            if (authError is not null) return authError;

            SetNoStore(http);
            // allowQuery is false, so any ?modelId= is ignored here. Only the JSON body or the
            // default selects the model to cancel.
            var (modelId, modelSelectionError) = await ReadModelSelectionAsync(http, modelService, allowQuery: false)
                .ConfigureAwait(false);
            if (modelSelectionError is not null) return modelSelectionError;

            // Cancelling needs an active machine, because operations are keyed by account, machine
            // and model. Without one, the route returns 409 local_litert_machine_required.
            var (machineId, machineError) = await RequireActiveMachineIdAsync(
                    memberships,
                    claims!.AccountId,
                    http.RequestAborted)
                .ConfigureAwait(false);
            if (machineError is not null) return machineError;

            // Only ModelMismatch is reported as an error. Every other result of Cancel falls
            // through to 204 No Content.
            if (operations.Cancel(claims.AccountId, machineId!, modelId!) == LocalLiteRtCancelResult.ModelMismatch)
            {
                return Results.Json(new
                {
                    error = "local_litert_operation_model_mismatch",
                    reason = "The active local model operation belongs to a different model."
                }, statusCode: 409);
            }

            return Results.NoContent();
        });


        app.MapPost("/v1/local-litert/test", HandleTestAsync);
    }

    /// <summary>
    /// When definitions is null, the models array is empty and the top-level model falls back to
    /// the status's own ModelId. When statuses is null, it holds just the given status.
    /// </summary>
    internal static object ProjectStatus(
        LocalLiteRtStatus status,
        NativeLiteRtHostAvailabilitySnapshot availability,
        string machineId,
        IReadOnlyList<LocalLiteRtModelDefinition>? definitions = null,
        IReadOnlyDictionary<string, LocalLiteRtStatus>? statuses = null)
    {
        definitions ??= Array.Empty<LocalLiteRtModelDefinition>();
        statuses ??= new Dictionary<string, LocalLiteRtStatus>(StringComparer.Ordinal)
        {
            [status.ModelId] = status
        };
        // Null when the status's model is not among the definitions. ProjectModelStatus then fills
        // in ids from the status and leaves byteLength and contextTokenLimit null.
        var model = definitions.FirstOrDefault(item => string.Equals(item.Id, status.ModelId, StringComparison.Ordinal));
        // Must stay in step with ProjectModelState. An idle phase counts as cancelled only if
        // Error contains "cancel" in any casing. Idle without such an error, and any unknown
        // phase, map to missing.
        var iosStatus = status.Phase switch
        {
            "downloading" => "downloading",
            "verifying" => "verifying",
            "downloaded" or "ready" => "ready",
            "error" => "failed",
            "idle" when status.Error?.Contains("cancel", StringComparison.OrdinalIgnoreCase) == true => "cancelled",
            _ => "missing"
        };
        // Lowercased for comparison and output, while backendLabel keeps the original casing. A
        // "CPU" backend therefore still shows its backendReason.
        var backend = status.Backend?.ToLowerInvariant();
        // Progress is null when the total is unknown (zero or negative). Otherwise it is clamped
        // to 0..1: 25 of 100 bytes gives 0.25, and 150 of 100 gives 1.
        var progress = status.TotalBytes <= 0
            ? (double?)null
            : Math.Clamp(status.DownloadedBytes / (double)status.TotalBytes, 0d, 1d);

        return new
        {
            available = availability.Available,
            reason = availability.Reason,
            platform = "native-desktop",
            machineId,
            model = ProjectModelStatus(model, status, iosStatus, progress),
            models = definitions.Select(definition =>
            {
                // A catalog model with no entry in statuses gets a synthetic idle status. It
                // projects as "missing" with progress 0 when its ByteLength is positive.
                var modelStatus = statuses.TryGetValue(definition.Id, out var value)
                    ? value
                    : EmptyModelStatus(definition);
                var state = ProjectModelState(modelStatus);
                var modelProgress = modelStatus.TotalBytes <= 0
                    ? (double?)null
                    : Math.Clamp(modelStatus.DownloadedBytes / (double)modelStatus.TotalBytes, 0d, 1d);
                return ProjectModelStatus(definition, modelStatus, state, modelProgress);
            }).ToArray(),
            runtime = new
            {
                backend,
                backendLabel = status.Backend,
                backendReason = backend == "cpu" ? status.BackendReason : null
            }
        };
    }

    /// <summary>
    /// Fetches each catalog model's status one after another. A supplied selectedStatus replaces
    /// the fetched status for the selected model only.
    /// </summary>
    private static async Task<object> ProjectCurrentStatusAsync(
        LocalLiteRtModelService modelService,
        string selectedModelId,
        NativeLiteRtHostAvailabilitySnapshot availability,
        string machineId,
        CancellationToken cancellationToken,
        LocalLiteRtStatus? selectedStatus = null)
    {
        var definitions = modelService.GetAvailableModels();
        var statuses = new Dictionary<string, LocalLiteRtStatus>(StringComparer.Ordinal);
        foreach (var definition in definitions)
        {
            statuses[definition.Id] = definition.Id == selectedModelId && selectedStatus is not null
                ? selectedStatus
                : await modelService.GetStatusAsync(definition.Id, cancellationToken).ConfigureAwait(false);
        }

        // The indexer throws KeyNotFoundException if selectedModelId is not a catalog id. Callers
        // pass ids already accepted by TryResolveModelId, which checks the same catalog.
        return ProjectStatus(statuses[selectedModelId], availability, machineId, definitions, statuses);
    }

    private static object ProjectModelStatus(
        LocalLiteRtModelDefinition? definition,
        LocalLiteRtStatus status,
        string state,
        double? progress)
    {
        // Without a definition, id and displayName both fall back to the status's ModelId.
        return new
        {
            id = definition?.Id ?? status.ModelId,
            displayName = definition?.DisplayName ?? status.ModelId,
            byteLength = definition?.ByteLength,
            contextTokenLimit = definition?.ContextTokenLimit,
            state,
            downloadedBytes = status.DownloadedBytes,
            totalBytes = status.TotalBytes,
            progress,
            error = state is "failed" or "cancelled" ? status.Error : null,
            runtimeError = status.RuntimeError
        };
    }

    private static string ProjectModelState(LocalLiteRtStatus status) => status.Phase switch
    {
        "downloading" => "downloading",
        "verifying" => "verifying",
        "downloaded" or "ready" => "ready",
        "error" => "failed",
        "idle" when status.Error?.Contains("cancel", StringComparison.OrdinalIgnoreCase) == true => "cancelled",
        _ => "missing"
    };

    /// <summary>
    /// Stands for a catalog model that has no recorded status: idle phase, zero bytes downloaded,
    /// total taken from the catalog's ByteLength, timestamped now.
    /// </summary>
    private static LocalLiteRtStatus EmptyModelStatus(LocalLiteRtModelDefinition definition)
    {
        return new LocalLiteRtStatus(
            definition.Id,
            "idle",
            0,
            definition.ByteLength,
            null,
            null,
            null,
            null,
            DateTimeOffset.UtcNow,
            null);
    }

    /// <summary>
    /// Returns either a catalog model id or a 400 result, never both. A query value is checked
    /// first, then the body. If the body names a model, it must agree with the query.
    /// </summary>
    private static async Task<(string? ModelId, IResult? Error)> ReadModelSelectionAsync(
        HttpContext http,
        LocalLiteRtModelService modelService,
        bool allowQuery)
    {
        var querySelected = allowQuery && http.Request.Query.ContainsKey("modelId");
        var requested = querySelected ? http.Request.Query["modelId"].ToString().Trim() : null;
        // A ?modelId= that is present but blank, such as ?modelId=%20, is rejected rather than
        // treated as "use the default".
        if (querySelected && string.IsNullOrWhiteSpace(requested))
        {
            return (null, Results.Json(new
            {
                error = "local_litert_model_selection_invalid",
                reason = "Model selection must name a catalog model."
            }, statusCode: 400));
        }

        var isJsonRequest = http.Request.HasJsonContentType();
        // A body counts as present if the request is chunked, has a positive Content-Length, or
        // declares a JSON content type. A body with any other content type is rejected.
        var hasBody = http.Request.Headers.ContainsKey("Transfer-Encoding")
            || http.Request.ContentLength is > 0
            || isJsonRequest;
        if (hasBody)
        {
            if (!isJsonRequest)
            {
                return (null, Results.Json(new
                {
                    error = "local_litert_model_selection_invalid",
                    reason = "Model selection must be sent as JSON."
                }, statusCode: 400));
            }

            LocalLiteRtModelSelectionRequest? body;
            try
            {
                body = await http.Request.ReadFromJsonAsync<LocalLiteRtModelSelectionRequest>(http.RequestAborted)
                    .ConfigureAwait(false);
            }
            catch (JsonException)
            {
                return (null, Results.Json(new
                {
                    error = "local_litert_model_selection_invalid",
                    reason = "The model selection request is invalid."
                }, statusCode: 400));
            }

            var bodyModelId = body?.ModelId?.Trim();
            // {"modelId":"  "} is rejected. A null or absent modelId falls through to the query
            // value or the default.
            if (body?.ModelId is not null && string.IsNullOrWhiteSpace(bodyModelId))
            {
                return (null, Results.Json(new
                {
                    error = "local_litert_model_selection_invalid",
                    reason = "Model selection must name a catalog model."
                }, statusCode: 400));
            }

            if (bodyModelId is not null)
            {
                // Compared after trimming, ordinal and case-sensitive. Query "a" with body "a"
                // passes; query "a" with body "A" is a conflict.
                if (!string.IsNullOrWhiteSpace(requested) && !string.Equals(requested, bodyModelId, StringComparison.Ordinal))
                {
                    return (null, Results.Json(new
                    {
                        error = "local_litert_model_selection_conflict",
                        reason = "The query and body select different models."
                    }, statusCode: 400));
                }

                requested = bodyModelId;
            }
        }

        // A null requested value at this point means nothing was selected, so TryResolveModelId
        // substitutes DefaultModelId.
        return TryResolveModelId(requested, modelService, out var modelId)
            ? (modelId, null)
            : (null, Results.Json(new
            {
                error = "local_litert_model_not_supported",
                reason = "The selected model is not in the pinned local model catalog."
            }, statusCode: 400));
    }

    internal sealed record LocalLiteRtModelSelectionRequest(string? ModelId);

    /// <summary>
    /// Blank input becomes the default, and other input is trimmed. modelId is assigned the
    /// candidate even when it is not in the catalog, so callers must check the return value first.
    /// </summary>
    internal static bool TryResolveModelId(string? requestedModelId, LocalLiteRtModelService modelService, out string modelId)
    {
        var candidateModelId = string.IsNullOrWhiteSpace(requestedModelId)
            ? DefaultModelId
            : requestedModelId.Trim();
        modelId = candidateModelId;
        return modelService.GetAvailableModels()
            .Any(definition => string.Equals(definition.Id, candidateModelId, StringComparison.Ordinal));
    }

    internal static bool TryResolveModelSelection(
        IReadOnlyList<string>? requestedModels,
        LocalLiteRtModelService modelService,
        bool selectTheOnlySupportedModel,
        out string modelId)
    {
        // With no list, the default is chosen only when selectTheOnlySupportedModel is set. Otherwise the
        // list must hold exactly one entry. On false, modelId holds the default or the rejected
        // candidate and should not be used.
        if (requestedModels is null)
        {
            modelId = DefaultModelId;
            return selectTheOnlySupportedModel && TryResolveModelId(DefaultModelId, modelService, out modelId);
        }

        modelId = DefaultModelId;
        return requestedModels.Count == 1 && TryResolveModelId(requestedModels[0], modelService, out modelId);
    }

    /// <summary>
    /// Activating the membership yields a machine id only when a record is found, needs no
    /// replacement and has a non-blank MachineId. Corrupt registry data (InvalidDataException) is
    /// treated as no machine. Other exceptions, such as cancellation, propagate.
    /// </summary>
    internal static async Task<string?> GetActiveMachineIdAsync(
        BundledLocalMachineCredentialRegistry memberships,
        string accountId,
        CancellationToken cancellationToken)
    {
        try
        {
            var activation = await memberships.ActivateAsync(accountId, cancellationToken).ConfigureAwait(false);
            return activation.Found && !activation.RequiresReplacement && !string.IsNullOrWhiteSpace(activation.MachineId)
                ? activation.MachineId
                : null;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Converts the nullable machine id from GetActiveMachineIdAsync into a 409 result for routes
    /// that cannot work without a machine.
    /// </summary>
    private static async Task<(string? MachineId, IResult? Error)> RequireActiveMachineIdAsync(
        BundledLocalMachineCredentialRegistry memberships,
        string accountId,
        CancellationToken cancellationToken)
    {
        var machineId = await GetActiveMachineIdAsync(memberships, accountId, cancellationToken)
            .ConfigureAwait(false);
        return machineId is null
            ? (null, Results.Json(new
            {
                error = "local_litert_machine_required",
                reason = "Connect this account to a local machine before setting up its model."
            }, statusCode: 409))
            : (machineId, null);
    }

    /// <summary>
    /// A missing header gives 401 missing_authorization. A token that validates but lacks the
    /// exact, ordinal "code:session" scope gives 403. A DeviceAuthException gives 401 with that
    /// exception's Code. Any other exception propagates.
    /// </summary>
    private static (IResult? Error, DeviceAuthClaims? Claims) AuthorizeCodeSession(HttpContext http, DeviceAuthService auth)
    {
        var authorization = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(authorization))
            return (Results.Json(new { error = "missing_authorization" }, statusCode: StatusCodes.Status401Unauthorized), null);
        try
        {
            var claims = auth.ValidateBearer(authorization);
            if (!claims.Scopes.Contains("code:session", StringComparer.Ordinal))
            {
                return (Results.Json(new { error = "insufficient_scope" }, statusCode: StatusCodes.Status403Forbidden), null);
            }
            return (null, claims);
        }
        catch (DeviceAuthException exception)
        {
            return (Results.Json(new { error = exception.Code }, statusCode: StatusCodes.Status401Unauthorized), null);
        }
    }

    private static void SetNoStore(HttpContext http)
    {
        http.Response.Headers.CacheControl = "no-store";
        http.Response.Headers.Pragma = "no-cache";
    }
}
