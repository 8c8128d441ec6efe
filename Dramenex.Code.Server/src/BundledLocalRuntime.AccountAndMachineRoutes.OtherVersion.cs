using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

// Left out of the build: these maps of BundledLocalRuntime.AccountAndMachineRoutes (moved here unchanged) repeat handlers
// of this version's classes (EndpointRoutes .EndpointRoutes, LocalRuntimeEndpoints .LocalRuntimeEndpoints, BundledLocalClientRouteApplication
// .LlmProviders, BundledLocalDataStoreHolder .MachineBrowse, MachineRouteHandlers .MachineFileHandlers/.GitAndPtyHandlers/.PtyCleanup, and the static handlers of .MemoryAndBrandHandlers,
// .Routes and .FileSystemEvents); MapAccountAndMachineRoutes maps their paths to those handlers.
internal static partial class BundledLocalRuntime
{
    private static void MapAccountAndMachineRouteRepeats(
        WebApplication app,
        string homeDir,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        InstalledStorageProviderRegistry storageProviders,
        CellCoordinationStore coordinationStore,
        ExecutionEnvironmentStore environmentStore,
        ControlEventPublisher controlEvents)
    {
        app.MapGet(
            "/v3/bootstrap",
            async (
                HttpContext context,
                BrowserSessionService browserSessions,
                DeviceAuthService deviceAuth,
                AccountAuthorizationPolicy accountAuthorization,
                IOptions<DeviceAuthOptions> deviceOptions) =>
            {
                BrowserTokenContent? actor;
                string? bearerToken;
                try
                {
                    actor = await browserSessions.ValidateAsync(
                        GetBearerToken(context),
                        GetDeviceId(context),
                        touch: false);
                    bearerToken = actor is not null && context.Request.Headers.TryGetValue("Authorization", out var authorization)
                        && authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                        ? authorization.ToString()["Bearer ".Length..]
                        : null;
                }
                catch (DeviceAuthException ex) when (ex.Kind == DeviceAuthErrorKind.Revoked)
                {
                    return Results.Json(new
                    {
                        authenticated = false,
                        revoked = true,
                        machine = await GetBootstrapDeviceActorAsync(deviceAuth, context),
                        device = await GetBootstrapDeviceTargetAsync(context, deviceAuth, deviceOptions),
                    });
                }

                if (actor is null)
                {
                    return Results.Json(new
                    {
                        authenticated = false,
                        machine = await GetBootstrapDeviceActorAsync(deviceAuth, context),
                        device = await GetBootstrapDeviceTargetAsync(context, deviceAuth, deviceOptions),
                    });
                }

                var authorizedAccount = await accountAuthorization.RequireAccountContextAsync(actor.AccountId, bearerToken);
                var accounts = await deviceAuth.GetAccountsAsync(authorizedAccount.AccountId);
                return Results.Json(new
                {
                    authenticated = true,
                    useCellRoutes = false,
                    account = new { accountId = accounts.AccountId, displayName = accounts.DisplayName, avatarUrl = accounts.AvatarUrl, avatarColor = accounts.AvatarColor },
                    user = new { email = accounts.Email, name = accounts.DisplayName, roles = actor.Roles },
                    server = new
                    {
                        id = accounts.AccountId,
                        name = accounts.DisplayName,
                        avatarUrl = accounts.AvatarUrl,
                        avatarColor = accounts.AvatarColor,
                        accessMode = "browser-session",
                        service = AuthText.ServiceName,
                        role = AuthText.Role,
                    },
                    machine = await GetBootstrapDeviceActorAsync(deviceAuth, context),
                    device = await GetBootstrapDeviceTargetAsync(context, deviceAuth, deviceOptions),
                    health = new { status = "healthy" },
                });
            });

        app.MapGet("/v1/machines", async (HttpContext context, DeviceAuthService deviceAuth, AccountAuthorizationPolicy accountAuthorization) =>
        {
            if (IsBearerAuthenticatedRequest(context))
                return Results.Ok(await GetVisibleMachineListAsync(deviceAuth, accountAuthorization, context));

            var actor = await RequireDeviceAsync(deviceAuth, context);
            return Results.Ok(new
            {
                items = new[]
                {
                    await deviceAuth.GetDeviceControlStatusAsync(actor.DeviceId, actor.AccountId),
                },
                totalCount = 1,
            });
        });

        app.MapPut("/v1/machines/order", async (
            MachineOrderBody body,
            HttpContext context,
            DeviceAuthService deviceAuth) =>
        {
            _ = deviceAuth;
            _ = context;
            _ = body;
            return Results.Ok();
        });

        app.MapGet("/v1/machines/{machineId}", async (HttpContext context, DeviceAuthService deviceAuth, string machineId) =>
        {
            if (IsBearerAuthenticatedRequest(context))
            {
                var detail = await TryGetVisibleMachineDetailAsync(deviceAuth, context, machineId);
                if (detail is null)
                    throw DeviceAuthException.DeviceNotFound();

                return Results.Ok(detail);
            }

            var actor = await RequireDeviceAsync(deviceAuth, context, requireMatchingDevice: true);
            return Results.Ok(new JsonRestClient.RpcMachineDetail
            {
                MachineId = actor.DeviceId,
                ServerId = actor.AccountId,
                Publication = actor.Publication,
                Status = await deviceAuth.GetDeviceControlStatusAsync(actor.DeviceId, actor.AccountId),
            });
        });

        app.MapPatch("/v1/machines/{machineId}", async (
            string machineId,
            MachineSettingsBody body,
            HttpContext context,
            DeviceAuthService deviceAuth) =>
        {
            if (IsBearerAuthenticatedRequest(context))
            {
                var detail = await TryUpdateVisibleMachineLabelAsync(deviceAuth, context, machineId, body.Label);
                if (detail is null)
                    throw DeviceAuthException.DeviceNotFound();

                return Results.Ok(detail);
            }

            var actor = await RequireDeviceAsync(deviceAuth, context, requireMatchingDevice: true);
            var label = body.Label?.Trim();
            var clearAlias = string.IsNullOrEmpty(label);
            var updated = await deviceAuth.UpdateMachineSettingsAsync(
                actor.AccountId,
                actor.DeviceId,
                clearAlias ? null : label);
            return Results.Ok(new JsonRestClient.RpcMachineDetail
            {
                MachineId = actor.DeviceId,
                ServerId = actor.AccountId,
                Publication = actor.Publication,
                Status = updated ?? await deviceAuth.GetDeviceControlStatusAsync(actor.DeviceId, actor.AccountId),
            });
        });

        app.MapDelete("/v1/machines/{machineId}", async (string machineId, HttpContext context, DeviceAuthService deviceAuth) =>
        {
            if (!IsBearerAuthenticatedRequest(context))
                throw DeviceAuthException.Forbidden("Bearer authentication is required.");

            var result = await TryForgetVisibleMachineAsync(deviceAuth, context, machineId);
            if (result is null || result.RemainingDeviceCount == 0)
                throw DeviceAuthException.DeviceNotFound();

            return Results.Ok(result);
        });

        app.MapGet("/v1/agent-sessions/launch-witnesses", (HttpContext context, DeviceAuthService deviceAuth, string deviceId, string agent) =>
        {
            if (!IsBearerAuthenticatedRequest(context))
                throw DeviceAuthException.Forbidden("Bearer authentication is required.");

            var actor = RequireAccount(context, deviceAuth);
            var witnesses = deviceAuth.ListAgentLaunchWitnessesAsync(deviceId, agent).GetAwaiter().GetResult()
                .Where(witness => string.Equals(witness.AccountId, actor.AccountId, StringComparison.Ordinal));
            return Results.Ok(new
            {
                witnesses = witnesses.Select(witness => new
                {
                    id = witness.Id,
                    deviceId = witness.DeviceId,
                    accountId = witness.AccountId,
                    agent = witness.Agent,
                    launchId = witness.LaunchId,
                    publicKey = witness.PublicKey,
                    witnessKeyId = witness.WitnessKeyId,
                    signature = witness.Signature,
                    signatureBytes = witness.SignatureBytes,
                    bootstrapStateHash = witness.BootstrapStateHash,
                    authSource = witness.AuthSource,
                    createdUtc = witness.CreatedUtc,
                    expiresUtc = witness.ExpiresUtc,
                }),
            });
        });

        app.MapGet("/v1/llm/providers", (HttpContext context, DeviceAuthService deviceAuth, AccountAuthorizationPolicy accountAuthorization) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var llmProbeDeviceId = ResolveRequestDeviceIdAsync(
                deviceAuth,
                context,
                accountAuthorization,
                allowPublicationIdentityFallback: true).GetAwaiter().GetResult();
            if (IsBearerAuthenticatedRequest(context))
            {
                var installedApiProviders = llmProviders.Query();
                return Results.Ok(new
                {
                    items = installedApiProviders.Select(provider => ApiProvider(provider, actor)),
                });
            }

            if (deviceAuth.IsAccountLaunchWitnessEnforcedAsync(actor.AccountId).GetAwaiter().GetResult())
            {
                return Results.Ok(new
                {
                    items = ManagedLlmProviders(accept: null),
                });
            }

            var managedProviders = ManagedLlmProviders([]);
            var statusCatalog = BuildDeviceCredentialStatusCatalogAsync(
                deviceAuth,
                actor,
                managedProviders,
                llmProbeDeviceId).GetAwaiter().GetResult();
            managedProviders = LlmProviderStatusOverrides.ApplyDeviceStatusCatalog(
                managedProviders,
                statusCatalog);
            var accountApiProviders = llmProviders.Query();

            return Results.Ok(new
            {
                items = managedProviders
                    .Concat(accountApiProviders.Select(provider => ApiProvider(provider, actor))),
            });
        });

        app.MapGet(
            "/v1/llm/provider-family-assets/{hash}",
            (
                HttpContext context,
                DeviceAuthService deviceAuth,
                AccountAuthorizationPolicy accountAuthorization,
                InstalledLlmProviderRegistry providerRegistry,
                string hash) => RestResultHelpers.ToRouteResultAsync(
                    ServeProviderFamilyAssetAsync(context, deviceAuth, accountAuthorization, providerRegistry, hash)));

        app.MapPost(
            "/v1/llm/providers/{providerId}/auth-methods/{methodId}/connect",
            async (
                HttpContext context,
                DeviceAuthService deviceAuth,
                BundledLocalMachineCredentialRegistry machineCredentials,
                InstalledLlmProviderRegistry providerRegistry,
                string providerId,
                string methodId) =>
            {
                var actor = RequireAccount(context, deviceAuth);
                var publicationAccountIdOverride = await ResolvePublicationAccountIdOverrideAsync(
                    deviceAuth,
                    context,
                    allowPublicationIdentityFallback: true);
                if (publicationAccountIdOverride is not null)
                    actor = new AccountActor(publicationAccountIdOverride, actor.DeviceId, actor.DeviceName, actor.IsAdmin);

                var provider = RequireProvider(actor, providerRegistry, providerId)
                    ?? throw DeviceAuthException.ProviderNotFound();
                var method = provider.AuthMethods.FirstOrDefault(authMethod => string.Equals(authMethod.Id, methodId, StringComparison.OrdinalIgnoreCase))
                    ?? throw DeviceAuthException.ProviderAuthMethodNotFound();

                if (method.SupportsApiKey)
                {
                    var request = context.Request.ContentLength > 0
                        ? await ReadJsonAsync<ApiKeyConnectRequest>(context.Request, context.RequestAborted)
                        : new ApiKeyConnectRequest();

                    if (RequiresPlatformOAuthConnect(provider))
                    {
                        var stage = await machineCredentials.ConnectPlatformApiKeyAsync(
                            actor.AccountId,
                            (context.Request.Headers.TryGetValue("X-Dramenex-Device", out var deviceValue) ? deviceValue.ToString() : string.Empty).Trim(),
                            (context.Request.Headers.TryGetValue("X-Dramenex-Machine-Id", out var machineValue) ? machineValue.ToString() : actor.DeviceId).Trim(),
                            new LocalMachineCredentialPlatformApiKeyConnectRequest(
                                provider.ProviderId,
                                method.Id,
                                request.ApiKey,
                                request.KeyEnvVar));

                        return Results.Ok(new
                        {
                            ok = true,
                            connectionId = stage.ConnectionId,
                            providerId = stage.ProviderId,
                            authMethodId = stage.AuthMethodId,
                            message = stage.Message,
                            stage,
                        });
                    }

                    if (!await TryPersistAccountApiKeyCredentialAsync(machineCredentials, actor.AccountId, provider, method, request))
                        return Results.Problem(detail: $"Failed to persist credential via {method.Environment}. Verify the {method.Environment} container is running.", statusCode: StatusCodes.Status502BadGateway);

                    return Results.Ok(new
                    {
                        ok = true,
                        connectionId = $"{provider.ProviderId}:{method.Id}",
                        providerId = provider.ProviderId,
                        authMethodId = method.Id,
                        status = "success",
                        deviceVerificationRequired = false,
                        credentialPersisted = true,
                        message = "Provider credential was stored in the account secret environment.",
                    });
                }

                if (!method.SupportsOAuth)
                    throw DeviceAuthException.Validation("This provider authentication method does not support OAuth or API key connection.", "auth_method_not_supported");

                var oauthRequest = context.Request.ContentLength > 0
                    ? await ReadJsonAsync<OAuthConnectRequest>(context.Request, context.RequestAborted)
                    : new OAuthConnectRequest();
                if (!await machineCredentials.SelectBootstrapCredentialSourceAsync(
                        actor.AccountId,
                        GetHeader(context, "X-Dramenex-Device").Trim(),
                        GetRequiredMachineHeader(context).Trim(),
                        oauthRequest.MachineCredentialSource))
                {
                    return Results.Conflict(new
                    {
                        code = "machine_credential_source_mismatch",
                        machineId = GetHeader(context, "X-Dramenex-Machine-Id"),
                        accountId = actor.AccountId,
                        machineCredentialSource = oauthRequest.MachineCredentialSource,
                        message = "That credential source already exists under a different machine.",
                    });
                }

                var prepared = await machineCredentials.PrepareOAuthAsync(
                    actor.AccountId,
                    GetHeader(context, "X-Dramenex-Device").Trim(),
                    GetRequiredMachineHeader(context).Trim(),
                    provider.ProviderId,
                    method.Id,
                    oauthRequest.MachineCredentialSource);

                if (prepared.Status == "machine_conflict")
                {
                    return Results.Conflict(new
                    {
                        ok = false,
                        status = prepared.Status,
                        machineId = prepared.MachineId,
                        accountId = prepared.AccountId,
                        machineCredentialSource = prepared.MachineCredentialSource,
                        message = "That credential source already exists under a different machine.",
                    });
                }

                if (string.Equals(prepared.Status, "completed", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.Ok(new
                    {
                        ok = true,
                        connectionId = $"{provider.ProviderId}:{method.Id}:device:{GetHeader(context, "X-Dramenex-Device").Trim()}",
                        providerId = prepared.ProviderId,
                        authMethodId = prepared.AuthMethodId,
                        status = prepared.Status,
                        deviceVerificationRequired = false,
                        credentialPersisted = true,
                        message = "OAuth login completed. No further verification is required.",
                    });
                }

                return Results.Ok(new
                {
                    ok = true,
                    accepted = true,
                    selectedAccountId = prepared.AccountId,
                    connectionId = $"{provider.ProviderId}:{method.Id}:device:{GetHeader(context, "X-Dramenex-Device").Trim()}",
                    providerId = prepared.ProviderId,
                    authMethodId = prepared.AuthMethodId,
                    status = prepared.Status,
                    deviceVerificationRequired = false,
                    credentialPersisted = false,
                    verificationUrl = prepared.VerificationUri,
                    userCode = prepared.UserCode,
                    message = prepared.Message,
                    expiresIn = prepared.ExpiresIn,
                    interval = prepared.Interval,
                });
            });

        app.MapGet("/v1/storage/providers", (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            _ = actor; // Storage provider catalog is account-scoped.
            var installedProviders = storageProviders.Query();

            return Results.Ok(new
            {
                items = installedProviders.Select(ApiStorageProvider),
            });
        });

        app.MapGet("/v1/memory/providers", (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            OptionalAdminRequest(context, actor);
            return Results.Ok(new
            {
                items = AdminMemoryProviderCatalog,
                selectedProviderId = AdminMemoryCompatibilityProviderId,
            });
        });

        app.MapGet("/v1/memory/settings", (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            OptionalAdminRequest(context, actor);
            return Results.Ok(new
            {
                selectedProviderId = AdminMemoryCompatibilityProviderId,
                credentialsConfigured = false,
                preparedSettings = new { },
            });
        });

        app.MapGet("/v1/memory/search", async (HttpContext context, DeviceAuthService deviceAuth, BundledLocalDataStore store, AccountMemoryService accountMemory) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            OptionalAdminRequest(context, actor);
            if (!accountMemory.IsEnabled)
                await store.RecordAdminMemoryDisabledAuditAsync(actor.AccountId);
            var results = accountMemory.IsEnabled
                ? await accountMemory.RecallAsync(
                    actor.AccountId,
                    GetHeader(context, "X-Dramenex-Machine-Id"),
                    query: context.Request.Query.TryGetValue("q", out var q) ? q.ToString() : null,
                    topK: int.TryParse(context.Request.Query.TryGetValue("topK", out var topK) ? topK.ToString() : null, out var parsed) ? parsed : 10,
                    context.RequestAborted)
                : [];
            return Results.Ok(new { items = results });
        });

        app.MapGet("/v1/memory/list", async (HttpContext context, DeviceAuthService deviceAuth, BundledLocalDataStore store, AccountMemoryService accountMemory) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            if (!accountMemory.IsEnabled)
                await store.RecordAdminMemoryDisabledAuditAsync(actor.AccountId);
            var results = accountMemory.IsEnabled
                ? await accountMemory.ListAsync(actor.AccountId, GetHeader(context, "X-Dramenex-Machine-Id"), context.RequestAborted)
                : new AccountMemoryListResponse();
            return Results.Ok(new { items = results.Items, providerHealth = results.ProviderHealth });
        });

        app.MapPost("/v1/memory/code-note", async (HttpContext context, DeviceAuthService deviceAuth, AccountMemoryService accountMemory) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            OptionalAdminRequest(context, actor);
            var item = await WriteAdminNoteAsync(context, actor, accountMemory, ".dramenex/memory/memory.md", $"code-note:{GetHeader(context, "X-Dramenex-Memory-Idempotency-Key")}");
            return item is null ? CodeMemoryBucketRequired() : Results.Created($"/v1/memory/note/{item.Id}", item);
        });

        app.MapPost("/v1/memory/session-digest/candidates/accept", async (HttpContext context, DeviceAuthService deviceAuth, AccountMemoryService accountMemory, SessionDigestCandidateClaimStore claims) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            OptionalAdminRequest(context, actor);
            var id = GetHeader(context, "X-Dramenex-Memory-Idempotency-Key");
            var envRoot = GetHeader(context, "X-Dramenex-Env-Root");
            var machine = GetHeader(context, "X-Dramenex-Machine-Id");
            if (id.Length == 0 || envRoot.Length == 0 || machine.Length == 0 || context.Request.ContentLength <= 0)
                return Results.Problem(detail: "session digest accept requires machine, environment root, idempotency key, and body.", statusCode: StatusCodes.Status400BadRequest);

            await using var ms = new MemoryStream();
            await context.Request.Body.CopyToAsync(ms, context.RequestAborted);
            var candidate = JsonSerializer.Deserialize<SessionDigestCandidateBody>(ms.ToArray(), RestJsonOptions.Default);
            if (candidate is null || string.IsNullOrWhiteSpace(candidate.Title) || string.IsNullOrWhiteSpace(candidate.Content))
                return Results.Problem(detail: "session digest candidate was empty.", statusCode: StatusCodes.Status400BadRequest);

            var existing = await accountMemory.FindByExternalIdAsync(actor.AccountId, id);
            if (existing is not null)
                return Results.Ok(new { memory = existing, candidate = candidate with { Status = "accepted" } });

            var overlay = await claims.GetClaimOwnerAsync(actor.AccountId, candidate.CandidateId);
            var process = claims.Register(actor.AccountId, $"host-test:session-digest-accept:{id}", $"memories/candidates/{candidate.CandidateId}");
            if (overlay is not null || !process.IsOwner)
                return Results.Ok(new { memory = (AccountMemoryResult?)null, candidate = candidate with { Status = "staged", ClaimOwner = overlay?.Owner ?? process.Owner, RequestHash = overlay?.RequestHash ?? process.RequestHash } });

            var accepted = new AccountMemoryResult(
                candidate.Kind,
                candidate.Title,
                candidate.Content,
                Path: ".dramenex/memory/memory.md",
                Id: id,
                DedupeKey: $"session-digest:{candidate.CandidateId}",
                SupersedesId: null,
                Tags: candidate.Tags ?? [],
                Scope: "account",
                ContentMode: "full",
                ContentSchema: "dramenex.memory.v1",
                DocumentSchema: "dramenex.memory.document.v2",
                Fields: candidate.Fields ?? [],
                Source: candidate.Source ?? new { accepted = true },
                Links: candidate.Links ?? [],
                Provenance: candidate.Provenance ?? new { acceptedUtc = GetRequestClock(context).UtcNow });
            await accountMemory.WriteAsync(actor.AccountId, envRoot, machine, null, accepted, context.RequestAborted);
            await claims.ClearOverlayAsync(actor.AccountId, candidate.CandidateId);
            var registered = await accountMemory.FindByExternalIdAsync(actor.AccountId, id);
            if (registered is null)
            {
                await claims.SetCompletedOverlayAsync(actor.AccountId, candidate.CandidateId, null);
                return Results.Ok(new { memory = (AccountMemoryResult?)null, candidate = candidate with { Status = "staged" } });
            }
            await claims.SetCompletedOverlayAsync(actor.AccountId, candidate.CandidateId, registered);
            return Results.Ok(new { memory = registered, candidate = candidate with { Status = "accepted" } });
        });

        app.MapGet("/v1/memory/health", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountMemoryService accountMemory) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            OptionalAdminRequest(context, actor);
            return Results.Ok(new { items = await accountMemory.ListAsync(actor.AccountId, GetHeader(context, "X-Dramenex-Machine-Id"), context.RequestAborted) });
        });

        app.MapPost("/v1/memory/repair", async (HttpContext context, DeviceAuthService deviceAuth, AccountMemoryService accountMemory) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            OptionalAdminRequest(context, actor);
            var envRoot = GetHeader(context, "X-Dramenex-Env-Root");
            var machine = GetHeader(context, "X-Dramenex-Machine-Id");
            await accountMemory.RepairAsync(actor.AccountId, !string.IsNullOrWhiteSpace(envRoot) ? envRoot : null, string.IsNullOrWhiteSpace(machine) ? null : machine, context.RequestAborted);
            return Results.NoContent();
        });

        app.MapPost("/v1/memory/fact", async (HttpContext context, DeviceAuthService deviceAuth, AccountMemoryService accountMemory) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            OptionalAdminRequest(context, actor);
            var item = await WriteAdminNoteAsync(context, actor, accountMemory, ".dramenex/memory/memory.md", $"fact:{GetHeader(context, "X-Dramenex-Memory-Idempotency-Key")}");
            return item is null ? CodeMemoryBucketRequired() : Results.Created($"/v1/memory/fact/{item.Id}", item);
        });

        app.MapPost("/v1/storage/providers/{providerId}/oauth/connect", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string providerId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var provider = RequireStorageProvider(actor, providerId);
            if (provider is null)
            {
                return Results.Ok(new
                {
                    ok = false,
                    accepted = false,
                    providerId,
                    status = "provider_not_installed",
                    message = "This storage provider package is not installed on this server.",
                });
            }

            var request = await ReadJsonAsync<StorageOAuthConnectRequest>(context.Request, context.RequestAborted);
            var stage = request.Stage ?? "start";
            var connectionId = string.IsNullOrWhiteSpace(request.ConnectionId) ? provider.ProviderId : request.ConnectionId!.Trim();
            return Results.Ok(new
            {
                ok = true,
                accepted = true,
                connectionId,
                providerId = provider.ProviderId,
                status = stage == "complete" ? "completed" : "pending_verification",
                message = provider.DeviceFlow is null
                    ? "This storage provider package does not declare a device OAuth flow."
                    : stage == "complete"
                        ? $"{provider.Name} storage connection marked complete on this server."
                        : $"{provider.Name} storage OAuth device flow is ready for account {actor.AccountId} on device {GetHeader(context, "X-Dramenex-Device").Trim()}.",
            });
        });

        app.MapPost("/v1/files/upload", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            if (!HasJsonContent(context.Request))
                return Results.Ok(new { items = Array.Empty<object>() });

            var body = await ReadJsonAsync<CompatFileUploadBody>(context.Request, context.RequestAborted);
            var now = DateTimeOffset.UtcNow;
            var blobs = (body.Blobs ?? Array.Empty<CompatFileBlobUploadBody>())
                .Where(blob => !string.IsNullOrWhiteSpace(blob.AttachmentId))
                .Select(blob => new BundledLocalDataStore.StoredFileBlob
                {
                    AttachmentId = blob.AttachmentId!.Trim(),
                    SessionId = body.SessionId?.Trim() ?? "",
                    AccountId = actor.AccountId,
                    Filename = Nullable(blob.Filename),
                    MimeType = Nullable(blob.MimeType),
                    FileKind = Nullable(blob.FileKind),
                    PreviewSummary = Nullable(blob.PreviewSummary),
                    PreviewDataUrl = Nullable(blob.PreviewDataUrl),
                    SizeBytes = blob.SizeBytes ?? 0,
                    Content = Array.Empty<byte>(),
                    CreatedUtc = now,
                })
                .ToArray();

            return Results.Ok(new { items = await store.UploadFileBlobsAsync(actor.AccountId, body.SessionId?.Trim() ?? "", blobs) });
        });

        app.MapPost("/v3/sessions/{sessionId}/files", async (HttpContext context, DeviceAuthService deviceAuth, string sessionId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var session = await store.GetSessionAsync(actor.AccountId, sessionId);
            if (session is null)
                throw DeviceAuthException.Validation("Session was not found on this server.", "session_not_found");

            var form = await context.Request.ReadFormAsync(context.RequestAborted);
            var files = form.Files;
            if (files.Count == 0)
                throw DeviceAuthException.Validation("At least one multipart file field is required.", "file_payload_required");

            var now = DateTimeOffset.UtcNow;
            var blobs = new List<BundledLocalDataStore.StoredFileBlob>(files.Count);
            for (var index = 0; index < files.Count; index++)
            {
                var file = files[index];
                var attachmentId = GetFirstFormValue(form, "attachmentId", index);
                if (string.IsNullOrWhiteSpace(attachmentId))
                    attachmentId = $"att_{Guid.NewGuid():N}";

                byte[] content;
                await using (var stream = file.OpenReadStream())
                await using (var buffer = new MemoryStream())
                {
                    await stream.CopyToAsync(buffer, context.RequestAborted);
                    content = buffer.ToArray();
                }

                var kind = GetFirstFormValue(form, "kind", index);
                blobs.Add(new BundledLocalDataStore.StoredFileBlob
                {
                    AttachmentId = attachmentId.Trim(),
                    SessionId = sessionId,
                    AccountId = actor.AccountId,
                    Filename = CurrentChatAttachmentStore.FirstNonBlank(file.FileName, file.Name, attachmentId),
                    MimeType = CurrentChatAttachmentStore.FirstNonBlank(file.ContentType, "application/octet-stream"),
                    FileKind = CurrentChatAttachmentStore.NormalizeFileKind(kind, file.FileName, file.ContentType),
                    PreviewSummary = GetFirstFormValue(form, "summary", index),
                    SizeBytes = file.Length,
                    Content = content,
                    CreatedUtc = now,
                });
            }

            var items = await store.UploadFileBlobsAsync(actor.AccountId, sessionId, blobs);
            return Results.Json(new { items }, statusCode: StatusCodes.Status201Created);
        });

        app.MapGet("/v1/files/{attachmentId}", (HttpContext context, DeviceAuthService deviceAuth, string attachmentId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var blob = store.GetFileBlobAsync(actor.AccountId, attachmentId).GetAwaiter().GetResult();
            return blob is null
                ? Results.NotFound()
                : Results.File(blob.Content, blob.MimeType ?? "application/octet-stream", blob.Filename);
        });

        app.MapGet("/v1/llm/models", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            ManagedCliProxyAccountService managedCliProxyAccounts,
            string? endpointId,
            string? providerId,
            string? modelId,
            string? q,
            bool? includeUnavailable) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var account = await deviceAuth.GetAccountsAsync(actor.AccountId);
            var requestedDeviceId = GetRequestDeviceHint(context);
            var resolvedDeviceId = await ResolveRequestDeviceIdAsync(deviceAuth, context);
            var managedCliProviders = RequiresManagedCliProvider(providerId, q)
                ? new[] { await managedCliProxyAccounts.BuildProviderAsync(actor.AccountId, context.RequestAborted) }
                : [];
            var managedCliModels = await BuildManagedCliAccountModelsAsync(managedCliProxyAccounts, actor.AccountId, includeUnavailable == true, context.RequestAborted);
            var inference = new BundledLocalLlmModelQuery
            {
                EndpointId = endpointId,
                ProviderId = providerId,
                ModelId = modelId,
                SearchText = q,
                IncludeUnavailable = includeUnavailable == true,
                ManagedCliProviders = managedCliProviders,
                ManagedCliModels = managedCliModels,
                InstalledApiProviders = llmProviders.Query(providerId),
            };
            inference.ManagedCliModelsFetched = !string.IsNullOrWhiteSpace(inference.ModelId)
                ? managedCliModels.Count > 0
                : managedCliModels.Count > 0 || managedCliProviders.Length > 0;
            if (!IsBearerAuthenticatedRequest(context) && inference.ManagedCliModels.Count == 0 && inference.ManagedCliProviders.Length == 0)
            {
                var machineHeader = GetRequiredMachineHeader(context);
                var deviceHeader = (context.Request.Headers.TryGetValue("X-Dramenex-Device", out var deviceValue) ? deviceValue.ToString() : string.Empty).Trim();
                var credentials = deviceAuth.ListProviderCredentialsForDevice(actor.AccountId, resolvedDeviceId);
                credentials = await ScopeCredentialsByKeyAsync(credentials, []);
                var optionalRuntimeVisibility = CompatibilityRouteOptionalVisibilityDecider.Decide(
                    providerId,
                    HasModelQueryCredentialVisibility(credentials),
                    HasModelCatalogCompatibilityVisibility(
                        credentials,
                        []));
                var modelCredentials = BuildModelCredentialRecords(credentials, []);

                if (ShouldQueryManagedCliModels(providerId, optionalRuntimeVisibility))
                {
                    var managedCliModelCatalog = await LlmModelClient.ListManagedCliProxyModelsAsync(
                        optionalRuntimeVisibility,
                        deviceHeader,
                        machineHeader,
                        actor.AccountId,
                        context.RequestAborted);
                    inference = inference with
                    {
                        ManagedCliProviders = managedCliModelCatalog.Providers,
                        ManagedCliModels = managedCliModelCatalog.AccountModels,
                        ManagedCliModelsFetched = !managedCliModelCatalog.Failed,
                    };
                }

                if (ShouldQueryModelCatalog(providerId, optionalRuntimeVisibility))
                {
                    var catalog = await LlmModelClient.ListModelsAsync(
                        optionalRuntimeVisibility,
                        deviceHeader,
                        machineHeader,
                        actor.AccountId);
                    modelCredentials = BuildModelCredentialRecords(credentials, catalog.Providers);
                    modelCredentials = await SelectEncryptedClientCredentialBagsAsync(
                            modelCredentials,
                            []);
                    inference = new BundledLocalLlmModelQuery
                    {
                        EndpointId = endpointId,
                        ProviderId = providerId,
                        ModelId = modelId,
                        SearchText = q,
                        IncludeUnavailable = includeUnavailable == true,
                        ManagedCliProviders = inference.ManagedCliProviders.Length > 0
                            ? inference.ManagedCliProviders
                            : catalog.Providers,
                        ManagedCliModels = inference.ManagedCliModels.Count > 0
                            ? inference.ManagedCliModels
                            : catalog.AccountModels,
                        ManagedCliModelsFetched = inference.ManagedCliModelsFetched,
                        InstalledApiProviders = llmProviders.Query(providerId),
                    };
                }
            }

            return Results.Ok(inference.Query());
        });

        app.MapGet("/v1/llm/providers/{providerId}/models", (HttpContext context, DeviceAuthService deviceAuth, string providerId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            _ = actor; // Provider catalog is account-scoped.
            var installedProvider = llmProviders.GetByProviderId(providerId);
            if (installedProvider is not null)
            {
                var owned = installedProvider with { OwnerAccountId = actor.AccountId };
                return Results.Ok(new
                {
                    items = BuildApiProviderModels(owned, new BundledLocalLlmModelQuery
                    {
                        ManagedCliProviders = ManagedLlmProviders([]),
                        ManagedCliModels = [],
                        ManagedCliModelsFetched = false,
                        InstalledApiProviders = [owned],
                    }),
                });
            }

            return Results.Ok(new
            {
                items = Array.Empty<object>(),
            });
        });

        app.MapPut("/v1/llm/providers/{providerId}/models", async (HttpContext context, DeviceAuthService deviceAuth, string providerId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            _ = actor; // Provider catalog is account-scoped.
            var installedProvider = llmProviders.GetByProviderId(providerId);
            if (installedProvider is not null)
            {
                var request = await ReadJsonAsync<ProviderModelsRequest>(context.Request, context.RequestAborted);
                var owned = installedProvider with
                {
                    OwnerAccountId = actor.AccountId,
                    ModelIds = request.ModelIds,
                };
                var registration = llmProviders.Register(owned);
                return Results.Ok(new
                {
                    ok = true,
                    providerId = registration.ProviderId,
                    status = registration.Status,
                    message = registration.Message,
                    modelConfig = new
                    {
                        selectedModels = request.ModelIds,
                    },
                    path = registration.Path,
                });
            }

            return Results.Ok(new { ok = false, status = "failed", message = "Provider package is not installed." });
        });

        app.MapPost("/v1/machines/{machineId}/control-context", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            DeviceAuthDatabase db,
            DaemonControlRouter daemonControlRouter,
            string machineId) =>
        {
            var authorizedRequest = await accountAuthorization.RequireMachineOperatorContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            var existingRows = await ResolveDeviceRowsForAccountAsync(db, actor.AccountId);

            var machine = existingRows.FirstOrDefault(row => string.Equals(row.DeviceId, machineId, StringComparison.OrdinalIgnoreCase)
                                                             || string.Equals(row.Alias, machineId, StringComparison.OrdinalIgnoreCase));
            if (machine is null)
                throw DeviceAuthException.NotFound();

            var mode = ControlContextDeviceModeSelector.Resolve(context.Request, actor.DeviceId, machine.DeviceId);
            mode.SelectRoundTripMode();

            var target = await daemonControlRouter.GetSelectedHelloAsync(actor.AccountId, machine.DeviceId, async ct =>
            {
                var rows = await ResolveDeviceRowsForAccountAsync(db, actor.AccountId);
                return rows.Select(row => new DaemonHelloResponse(
                    row.DeviceId,
                    actor.AccountId,
                    row.Alias,
                    row.DeviceAvatarUrl,
                    row.DeviceAvatarColor,
                    row.Status,
                    row.LastSeenUtc,
                    row.LastSeenUtc,
                    row.Publication
                ));
            });

            await db.EnsureDeviceExecutionEnvironmentAsync(
                actor.AccountId,
                machine.DeviceId,
                target.DeviceName);

            return Results.Ok(new
            {
                controlWorkspace = new
                {
                    id = $"control-{target.DeviceId}",
                    title = target.DeviceName,
                    subtitle = "Control Frame",
                    projects = new[] { new { id = "control-project", name = "Project actions", description = "Project actions move the control frame onto the target machine.", kind = "coding" } },
                    root = "control-project",
                },
                publicationMachineId = target.DeviceId,
                deviceMode = mode.DeviceMode,
                selectedDeviceId = target.DeviceId,
            });
        });

        app.MapPost("/v1/execution-environments/{executionEnvironmentId}/control-context", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            DeviceAuthDatabase db,
            DaemonControlRouter daemonControlRouter,
            string executionEnvironmentId,
            ExecutionEnvironmentControlContextBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireMachineOperatorContextAsync(context.Request.Headers["Authorization"].ToString(), body.MachineId);
            var actor = authorizedRequest.Account;
            var existingRows = await ResolveDeviceRowsForAccountAsync(db, actor.AccountId);

            var normalizedExecutionEnvironmentId = NormalizeRequired(executionEnvironmentId, nameof(executionEnvironmentId));
            var normalizedMachineId = NormalizeRequired(body.MachineId, nameof(body.MachineId));
            var machine = existingRows.FirstOrDefault(row => string.Equals(row.DeviceId, normalizedMachineId, StringComparison.OrdinalIgnoreCase)
                                                           || string.Equals(row.Alias, normalizedMachineId, StringComparison.OrdinalIgnoreCase));
            if (machine is null)
                throw DeviceAuthException.NotFound();

            var environment = await db.GetDeviceExecutionEnvironmentAsync(actor.AccountId, normalizedExecutionEnvironmentId);
            if (environment is null)
            {
                environment = await db.EnsureDeviceExecutionEnvironmentAsync(
                    actor.AccountId,
                    machine.DeviceId,
                    machine.Alias);
                if (!string.Equals(environment.DeviceId, machine.DeviceId, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(environment.DeviceId, normalizedExecutionEnvironmentId, StringComparison.OrdinalIgnoreCase))
                {
                    throw DeviceAuthException.NotFound();
                }
            }

            var mode = ControlContextDeviceModeSelector.Resolve(context.Request, actor.DeviceId, machine.DeviceId);
            mode.SelectRoundTripMode();
            var controlTargetName = environment.Name;

            var target = await daemonControlRouter.GetSelectedHelloAsync(actor.AccountId, machine.DeviceId, async ct =>
            {
                var rows = await ResolveDeviceRowsForAccountAsync(db, actor.AccountId);
                return rows.Select(row => new DaemonHelloResponse(
                    row.DeviceId,
                    actor.AccountId,
                    row.Alias,
                    row.DeviceAvatarUrl,
                    row.DeviceAvatarColor,
                    row.Status,
                    row.LastSeenUtc,
                    row.LastSeenUtc,
                    row.Publication
                ));
            });

            return Results.Ok(new
            {
                controlWorkspace = new
                {
                    id = $"control-{target.DeviceId}",
                    title = controlTargetName,
                    subtitle = "Control Frame",
                    projects = new[] { new { id = "control-project", name = "Project actions", description = "Project actions move the control frame onto the target machine.", kind = "coding" } },
                    root = "control-project",
                },
                publicationMachineId = target.DeviceId,
                deviceMode = mode.DeviceMode,
                selectedDeviceId = target.DeviceId,
                executionEnvironmentId = normalizedExecutionEnvironmentId,
            });
        });

        app.MapGet("/v1/machines/{machineId}/browse-roots", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.SysData,
                machineId);
            return Results.Ok(new
            {
                osType = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "MacOS" : "Linux",
                homeDir = homeDir,
                username = Environment.UserName,
                roots = Array.Empty<object>(),
            });
        });

        app.MapPost("/v1/machines/{machineId}/browse-directory", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            BrowseDirectoryBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.SysData,
                machineId);
            var target = NormalizeLocalPath(string.IsNullOrWhiteSpace(body.AbsolutePath) ? homeDir : body.AbsolutePath);
            if (!Directory.Exists(target))
                return Results.Problem(detail: $"Directory does not exist: {target}", statusCode: StatusCodes.Status404NotFound);

            var parent = Directory.GetParent(target)?.FullName;
            var entries = Directory.EnumerateDirectories(target)
                .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                .Select(path => new
                {
                    name = Path.GetFileName(path),
                    absolutePath = path,
                    kind = "directory",
                    gitRoot = Directory.Exists(Path.Combine(path, ".git")) ? path : null,
                });

            return Results.Ok(new
            {
                currentPath = target,
                parentPath = parent is not null && Directory.Exists(parent) ? parent : null,
                entries = entries.ToArray(),
            });
        });

        app.MapPost("/v1/machines/{machineId}/create-directory", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            CreateDirectoryBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.FileWrite,
                machineId);
            var path = NormalizeLocalPath(body.AbsolutePath);
            Directory.CreateDirectory(path);
            return Results.Ok(new { path });
        });

        app.MapPost("/v1/machines/{machineId}/delete-path", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            DeletePathBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.FileWrite,
                machineId);
            var path = NormalizeLocalPath(body.AbsolutePath);
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
            else if (File.Exists(path))
                File.Delete(path);
            else
                return Results.Problem(detail: $"Path does not exist: {path}", statusCode: StatusCodes.Status404NotFound);

            return Results.Ok(new { path });
        });

        app.MapPost("/v1/machines/{machineId}/rename-path", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            RenamePathBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.FileWrite,
                machineId);
            var from = NormalizeLocalPath(body.FromPath);
            var to = NormalizeLocalPath(body.ToPath);
            var parent = Path.GetDirectoryName(to);
            if (!string.IsNullOrWhiteSpace(parent))
                Directory.CreateDirectory(parent);

            if (Directory.Exists(from))
            {
                if (Directory.Exists(to) || File.Exists(to))
                    return Results.Problem(detail: $"Target already exists: {to}", statusCode: StatusCodes.Status409Conflict);
                Directory.Move(from, to);
            }
            else if (File.Exists(from))
            {
                if (Directory.Exists(to) || File.Exists(to))
                    return Results.Problem(detail: $"Target already exists: {to}", statusCode: StatusCodes.Status409Conflict);
                File.Move(from, to);
            }
            else
            {
                return Results.Problem(detail: $"Path does not exist: {from}", statusCode: StatusCodes.Status404NotFound);
            }

            return Results.Ok(new { fromPath = from, toPath = to });
        });

        app.MapPost("/v1/machines/{machineId}/copy-path", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            CopyPathBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.FileWrite,
                machineId);
            var from = NormalizeLocalPath(body.FromPath);
            var to = NormalizeLocalPath(body.ToPath);
            if (Directory.Exists(to) || File.Exists(to))
                return Results.Problem(detail: $"Target already exists: {to}", statusCode: StatusCodes.Status409Conflict);
            var parent = Path.GetDirectoryName(to);
            if (!string.IsNullOrWhiteSpace(parent))
                Directory.CreateDirectory(parent);

            if (Directory.Exists(from))
                CopyDirectory(from, to);
            else if (File.Exists(from))
                File.Copy(from, to);
            else
                return Results.Problem(detail: $"Path does not exist: {from}", statusCode: StatusCodes.Status404NotFound);

            return Results.Ok(new { fromPath = from, toPath = to });
        });

        app.MapPost("/v1/machines/{machineId}/stat-path", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            StatPathBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.SysData,
                machineId);
            var path = NormalizeLocalPath(body.AbsolutePath);
            if (Directory.Exists(path))
            {
                var info = new DirectoryInfo(path);
                return Results.Ok(new
                {
                    kind = "directory",
                    sizeBytes = 0L,
                    mediaType = "application/x-directory",
                    modifiedUtc = info.LastWriteTimeUtc,
                });
            }

            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                return Results.Ok(new
                {
                    kind = "file",
                    sizeBytes = info.Length,
                    mediaType = LocalMediaSupport.DetectMediaType(path),
                    modifiedUtc = info.LastWriteTimeUtc,
                });
            }

            return Results.Problem(detail: $"Path does not exist: {path}", statusCode: StatusCodes.Status404NotFound);
        });

        app.MapPost("/v1/machines/{machineId}/list-directory", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            ListDirectoryBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.SysData,
                machineId);
            var path = NormalizeLocalPath(body.AbsolutePath);
            if (!Directory.Exists(path))
                return Results.Problem(detail: $"Directory does not exist: {path}", statusCode: StatusCodes.Status404NotFound);

            var files = Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly)
                .Select(itemPath =>
                {
                    var info = new FileInfo(itemPath);
                    return new
                    {
                        absolutePath = itemPath,
                        name = info.Name,
                        kind = "file",
                        sizeBytes = info.Length,
                        mediaType = LocalMediaSupport.DetectMediaType(itemPath),
                        modifiedUtc = info.LastWriteTimeUtc,
                    };
                })
                .OrderBy(entry => entry.name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var directories = Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly)
                .Select(itemPath =>
                {
                    var info = new DirectoryInfo(itemPath);
                    return new
                    {
                        absolutePath = itemPath,
                        name = info.Name,
                        kind = "directory",
                        sizeBytes = 0L,
                        mediaType = "application/x-directory",
                        modifiedUtc = info.LastWriteTimeUtc,
                    };
                })
                .OrderBy(entry => entry.name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return Results.Ok(new { absolutePath = path, entries = directories.Concat(files).ToArray() });
        });

        app.MapPost("/v1/machines/{machineId}/get-directory-tree", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            GetDirectoryTreeBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.SysData,
                machineId);
            var path = NormalizeLocalPath(body.AbsolutePath);
            if (!Directory.Exists(path))
                return Results.Problem(detail: $"Directory does not exist: {path}", statusCode: StatusCodes.Status404NotFound);

            return Results.Ok(new { root = LocalAdapterFileHelpers.BuildTree(path, depth: 0) });
        });

        app.MapPost("/v1/machines/{machineId}/read-file", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            ReadFileBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.FileRead,
                machineId);
            var path = NormalizeLocalPath(body.AbsolutePath);
            if (!File.Exists(path))
                return Results.Problem(detail: $"File does not exist: {path}", statusCode: StatusCodes.Status404NotFound);

            var content = await File.ReadAllTextAsync(path, context.RequestAborted);
            return Results.Ok(new
            {
                absolutePath = path,
                contents = content,
                content = content,
                encoding = "utf-8",
                binary = false,
                mediaType = LocalMediaSupport.DetectMediaType(path),
            });
        });

        app.MapPost("/v1/machines/{machineId}/write-file", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            WriteFileBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.FileWrite,
                machineId);
            var path = NormalizeLocalPath(body.AbsolutePath);
            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(parent))
                Directory.CreateDirectory(parent);

            var content = await ResolveFileWriteContentAsync(body, context.RequestAborted);
            await File.WriteAllTextAsync(path, content, context.RequestAborted);
            return Results.Ok();
        });

        app.MapPost("/v1/machines/{machineId}/fs-watch", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            FileWatchBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.FileRead,
                machineId);
            return Results.Ok(new
            {
                watchId = string.IsNullOrWhiteSpace(body.WatchId) ? "" : body.WatchId.Trim(),
                absolutePath = body.AbsolutePath,
                recursive = body.Recursive ?? false,
            });
        });

        app.MapPost("/v1/machines/{machineId}/fs-unwatch", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            FileUnwatchBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.FileRead,
                machineId);
            return Results.Ok(new
            {
                watchId = string.IsNullOrWhiteSpace(body.WatchId) ? "" : body.WatchId.Trim(),
            });
        });

        app.MapPost("/v1/machines/{machineId}/git-status", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            GitStatusBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.ExecArbitrary,
                machineId);
            var result = await RunGitAsync(NormalizeLocalPath(body.AbsolutePath), context.RequestAborted, ("status", "--porcelain=v1", "--branch", "--untracked-files=all"));
            if (!result.Ok)
                return Results.Problem(detail: result.Error, statusCode: StatusCodes.Status500InternalServerError);

            var entries = LocalAdapterFileHelpers.SplitLines(result.Output)
                .Where(line => !line.StartsWith("#", StringComparison.Ordinal))
                .Select(line =>
                {
                    var code = line.Length >= 2 ? line[..2] : "??";
                    var path = line.Length > 3 ? line[3..] : line;
                    return new
                    {
                        path,
                        area = line.StartsWith("??", StringComparison.Ordinal) ? "untracked" : code[0] == ' ' ? "unstaged" : code[1] == ' ' ? "staged" : "mixed",
                        code = code.Trim(),
                    };
                })
                .ToArray();

            return Results.Ok(new { entries });
        });

        app.MapPost("/v1/machines/{machineId}/git-diff", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            GitDiffBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.ExecArbitrary,
                machineId);
            var cwd = NormalizeLocalPath(body.AbsolutePath);
            var diffArgs = BuildGitDiffArgs(body).ToArray();
            var result = await RunGitAsync(cwd, context.RequestAborted, diffArgs);
            if (!result.Ok)
            {
                if (result.Error.Contains("ambiguous argument", StringComparison.OrdinalIgnoreCase)
                    || result.Error.Contains("unknown revision", StringComparison.OrdinalIgnoreCase)
                    || result.Error.Contains("Needed a single revision", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.Problem(detail: result.Error, statusCode: StatusCodes.Status422UnprocessableEntity, title: "Invalid Git Diff Request");
                }

                return Results.Problem(detail: result.Error, statusCode: StatusCodes.Status500InternalServerError);
            }

            var patch = result.Output;
            var truncated = patch.Length > GetGitDiffOutputLimit();
            if (truncated)
                patch = patch[..GetGitDiffOutputLimit()];

            return Results.Ok(new
            {
                patch,
                truncated,
            });
        });

        app.MapPost("/v1/machines/{machineId}/ripgrep", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            RipgrepBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.ExecArbitrary,
                machineId);
            if (string.IsNullOrWhiteSpace(body.Query))
                return Results.Problem(detail: "Search query is required.", statusCode: StatusCodes.Status400BadRequest);

            var result = await RunRipgrepAsync(body, context.RequestAborted);
            return Results.Ok(new
            {
                searchId = ResolveSearchId(body.SearchId),
                matches = result.Matches.ToArray(),
                truncated = result.Truncated,
            });
        });

        app.MapPost("/v1/machines/{machineId}/pty-start", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            PtyStartBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.ExecArbitrary,
                machineId);
            var process = EnsurePtyProcess(body);
            return Results.Ok(new
            {
                terminalId = process.TerminalId,
                cols = process.Cols,
                rows = process.Rows,
                pid = process.Pid,
            });
        });

        app.MapPost("/v1/machines/{machineId}/pty-write", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            PtyWriteBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.ExecArbitrary,
                machineId);
            var process = GetPtyProcess(body.TerminalId);
            if (process is null)
                return Results.Problem(detail: $"PTY process does not exist: {body.TerminalId}", statusCode: StatusCodes.Status404NotFound);

            await process.WriteInputAsync(await ResolvePtyWriteInputAsync(body, context.RequestAborted), context.RequestAborted);
            return Results.Ok();
        });

        app.MapPost("/v1/machines/{machineId}/pty-input-ticket", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            PtyInputTicketBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.ExecArbitrary,
                machineId);
            var normalizedMachineId = NormalizeRequired(machineId, nameof(machineId));
            var normalizedTerminalId = string.IsNullOrWhiteSpace(body.TerminalId)
                ? throw DeviceAuthException.Validation("terminalId is required.")
                : body.TerminalId!.Trim();
            return Results.Ok(new
            {
                ticket = CreatePtyInputTicket(actor.AccountId, normalizedMachineId, normalizedTerminalId),
                terminalId = normalizedTerminalId,
                validForSeconds = PtyInputTicketTtl.TotalSeconds,
            });
        });

        app.MapPost("/v1/machines/{machineId}/pty-resize", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            PtyResizeBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.ExecArbitrary,
                machineId);
            var process = GetPtyProcess(body.TerminalId);
            if (process is null)
                return Results.Problem(detail: $"PTY process does not exist: {body.TerminalId}", statusCode: StatusCodes.Status404NotFound);

            await process.ResizeAsync(body.Cols ?? process.Cols, body.Rows ?? process.Rows, context.RequestAborted);
            return Results.Ok();
        });

        app.MapPost("/v1/machines/{machineId}/pty-kill", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            PtyKillBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.ExecArbitrary,
                machineId);
            var process = GetPtyProcess(body.TerminalId);
            if (process is null)
                return Results.Problem(detail: $"PTY process does not exist: {body.TerminalId}", statusCode: StatusCodes.Status404NotFound);

            await process.KillAsync(ResolvePtyKillForce(body), context.RequestAborted);
            RemovePtyProcess(body.TerminalId);
            return Results.Ok();
        });

        app.MapPost("/v3/machines/{machineId}/filesystem-events", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            ControlEventPublisher controlEvents,
            string machineId) =>
        {
            var actor = await RequireRestAccountAsync(context, deviceAuth);
            await HandleFilesystemEventStreamAsync(controlEvents, context, actor, machineId);
            return Results.Empty;
        });

        app.MapPost("/v3/machines/{machineId}/pty-events", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string machineId) =>
        {
            var actor = await RequireRestAccountAsync(context, deviceAuth);
            await HandlePtyEventStreamAsync(context, actor, machineId);
            return Results.Empty;
        });

        app.MapPost("/v1/machines/{machineId}/pty-cleanup", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            AccountAuthorizationPolicy accountAuthorization,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId,
            PtyCleanupBody body) =>
        {
            var authorizedRequest = await accountAuthorization.RequireProjectDesignerContextAsync(context.Request.Headers["Authorization"].ToString(), machineId);
            var actor = authorizedRequest.Account;
            await executionGrantAuthorizer.RequireExecutionGrantAsync(
                authorizedRequest,
                TerminalExecGrantMachineOperationCategory.ExecArbitrary,
                machineId);
            var process = GetPtyProcess(body.TerminalId);
            if (process is not null && process.CleanupOnDisconnect)
            {
                await process.KillAsync(true, context.RequestAborted);
                RemovePtyProcess(body.TerminalId);
            }

            return Results.Ok();
        });
    }
}
