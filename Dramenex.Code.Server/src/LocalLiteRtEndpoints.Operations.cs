using Dramenex.Auth;
using Dramenex.CodeAgent.Providers;
using Dramenex.LiteRt.Models;
using Dramenex.LiteRt.Runtime;

namespace Dramenex.Code.Server;

/// <summary>
/// The two long-running local model operations: downloading the selected catalog model to its
/// pinned file, and a short test generation with it. Each holds the account's one operation slot
/// for its machine, so the cancel route can stop it.
/// </summary>
internal static partial class LocalLiteRtEndpoints
{
    private const string TestPrompt = "Reply with the single word OK.";

    private static async Task<IResult> HandleDownloadAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalMachineCredentialRegistry memberships,
        LocalLiteRtModelService modelService,
        LocalLiteRtModelStore modelStore,
        LocalLiteRtOperationRegistry operations,
        NativeLiteRtHostAvailability availability,
        IHttpClientFactory httpFactory)
    {
        var (claims, modelId, machineId, error) = await BeginAsync(http, auth, memberships, modelService).ConfigureAwait(false);
        if (error is not null) return error;
        using var operation = operations.TryBegin(claims!.AccountId, machineId!, modelId!, http.RequestAborted);
        if (operation is null) return OperationInProgress();

        var status = await modelService.GetStatusAsync(modelId!, http.RequestAborted).ConfigureAwait(false);
        if (!status.IsDownloaded)
        {
            var definition = modelService.GetAvailableModels().First(item => item.Id == modelId);
            var path = modelStore.GetModelPath(modelId!);
            var partial = path + ".partial";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // A model is hundreds of megabytes: only cancellation ends the transfer.
                var client = httpFactory.CreateClient("LocalLiteRtModels");
                client.Timeout = Timeout.InfiniteTimeSpan;
                using (var response = await client
                    .GetAsync(definition.DownloadUri, HttpCompletionOption.ResponseHeadersRead, operation.Token)
                    .ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    await using var source = await response.Content.ReadAsStreamAsync(operation.Token).ConfigureAwait(false);
                    await using var target = File.Create(partial);
                    await source.CopyToAsync(target, operation.Token).ConfigureAwait(false);
                }
                File.Move(partial, path, overwrite: true);
                // The store accepts the file only when its length and SHA-256 match the pin.
                status = await modelService.GetStatusAsync(modelId!, http.RequestAborted).ConfigureAwait(false);
                if (!status.IsDownloaded)
                {
                    File.Delete(path);
                    status = status with { Phase = "error", Error = "The downloaded model does not match its pinned length and SHA-256." };
                }
            }
            catch (OperationCanceledException) when (!http.RequestAborted.IsCancellationRequested)
            {
                File.Delete(partial);
                status = status with { Phase = "idle", Error = "The download was cancelled." };
            }
            catch (HttpRequestException exception)
            {
                File.Delete(partial);
                status = status with { Phase = "error", Error = "The model could not be downloaded: " + exception.Message };
            }
        }

        return Results.Json(await ProjectCurrentStatusAsync(modelService, modelId!, availability.Get(), machineId!,
            http.RequestAborted, status).ConfigureAwait(false));
    }

    private static async Task<IResult> HandleTestAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalMachineCredentialRegistry memberships,
        LocalLiteRtModelService modelService,
        LocalLiteRtOperationRegistry operations,
        NativeLiteRtHostAvailability availability,
        ILocalLiteRtRuntime runtime)
    {
        var (claims, modelId, machineId, error) = await BeginAsync(http, auth, memberships, modelService).ConfigureAwait(false);
        if (error is not null) return error;
        var host = availability.Get();
        if (!host.Available)
            return Results.Json(new { error = "local_litert_runtime_unavailable", reason = host.Reason }, statusCode: 503);
        using var operation = operations.TryBegin(claims!.AccountId, machineId!, modelId!, http.RequestAborted);
        if (operation is null) return OperationInProgress();

        var definition = modelService.GetAvailableModels().First(item => item.Id == modelId);
        try
        {
            using var engine = await runtime.OpenAsync(modelId!, definition.ContextTokenLimit, operation.Token).ConfigureAwait(false);
            var text = new System.Text.StringBuilder();
            await foreach (var token in engine.GenerateAsync(TestPrompt, 16, operation.Token).ConfigureAwait(false))
                text.Append(token.Text);
            return Results.Json(new { ok = true, modelId, machineId, text = text.ToString().Trim() });
        }
        catch (OperationCanceledException) when (!http.RequestAborted.IsCancellationRequested)
        {
            return Results.Json(new { error = "local_litert_test_cancelled" }, statusCode: 409);
        }
        catch (InvalidOperationException exception)
        {
            // A missing or unverified model, or a backend fault, is reported with its reason.
            return Results.Json(new { error = "local_litert_test_failed", reason = exception.Message }, statusCode: 409);
        }
    }

    private static async Task<(DeviceAuthClaims? Claims, string? ModelId, string? MachineId, IResult? Error)> BeginAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalMachineCredentialRegistry memberships,
        LocalLiteRtModelService modelService)
    {
        var (authError, claims) = AuthorizeCodeSession(http, auth);
        if (authError is not null) return (null, null, null, authError);
        SetNoStore(http);
        var (modelId, modelSelectionError) = await ReadModelSelectionAsync(http, modelService, allowQuery: false)
            .ConfigureAwait(false);
        if (modelSelectionError is not null) return (null, null, null, modelSelectionError);
        var (machineId, machineError) = await RequireActiveMachineIdAsync(memberships, claims!.AccountId, http.RequestAborted)
            .ConfigureAwait(false);
        return machineError is not null ? (null, null, null, machineError) : (claims, modelId, machineId, null);
    }

    private static IResult OperationInProgress() => Results.Json(new
    {
        error = "local_litert_operation_in_progress",
        reason = "Another local model operation is running for this machine."
    }, statusCode: 409);
}
