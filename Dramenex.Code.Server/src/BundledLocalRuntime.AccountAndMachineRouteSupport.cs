using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Auth;
using Microsoft.AspNetCore.StaticFiles;

namespace Dramenex.Code.Server;

/// <summary>
/// What the account and machine routes of BundledLocalRuntime.AccountAndMachineRoutes and their handler classes (.EndpointRoutes, .LocalRuntimeEndpoints,
/// .LlmProviders) call and this version had nowhere: the account checks of the bootstrap, the
/// attachment files, the storage OAuth settings, the machine rows and the command run.
/// </summary>
internal static partial class BundledLocalRuntime
{
    // The memory settings routes answer for the cell's own (local) memory provider.
    private const string AdminMemoryCompatibilityProviderId = "local";

    // An attachment is at most 50 MiB.
    private const long MaxAttachmentBytes = 50L * 1024 * 1024;

    // Files a browser or the desktop would run rather than show.
    private static readonly HashSet<string> BlockedAttachmentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".msi", ".bat", ".cmd", ".com", ".scr", ".ps1", ".vbs", ".jar", ".app", ".dmg", ".pkg", ".deb", ".rpm", ".so", ".dylib",
    };

    private static readonly FileExtensionContentTypeProvider AttachmentContentTypes = new();

    private static bool HasMemoryCredentials(MemorySettingsUpdateBody? body) =>
        !string.IsNullOrWhiteSpace(body?.Mem0ApiKey) && body.ClearMem0ApiKey != true;

    /// <summary>A browser request (session cookie and request proof) authorized for one action.</summary>
    private static async Task<(IResult? Denied, AuthorizedAccountContext Context)> AuthorizeBrowserRequestAsync(
        HttpContext http,
        BrowserSessionService browserSessions,
        DeviceAuthOptions options,
        string action,
        CancellationToken cancellationToken)
    {
        if (!DeviceAuthEndpoints.TryGetBrowserSession(http, options, out var cookie, out var proof, out var error) || proof is null)
            return (error ?? Results.Json(new { error = "missing_authorization", message = "A browser session or an Authorization header is required." }, statusCode: StatusCodes.Status401Unauthorized), null!);
        try
        {
            var context = await browserSessions.AuthorizeAsync(
                cookie,
                http.Request.Method,
                $"{http.Request.PathBase}{http.Request.Path}{http.Request.QueryString}",
                proof,
                action,
                cancellationToken).ConfigureAwait(false);
            return (null, context);
        }
        catch (DeviceAuthException exception)
        {
            return (Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: StatusCodes.Status401Unauthorized), null!);
        }
        catch (AccountAuthorizationException exception)
        {
            return (Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: StatusCodes.Status403Forbidden), null!);
        }
    }

    /// <summary>A native (bearer) request authorized for one action.</summary>
    private static (IResult? Denied, AuthorizedAccountContext Context) AuthorizeNativeAccountRequest(
        HttpContext http,
        DeviceAuthService auth,
        AccountAuthorizationPolicy policy,
        string action)
    {
        try
        {
            return (null, policy.Authorize(auth.ValidateBearer(http.Request.Headers.Authorization.ToString()), action));
        }
        catch (DeviceAuthException exception)
        {
            return (Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: StatusCodes.Status401Unauthorized), null!);
        }
        catch (AccountAuthorizationException exception)
        {
            return (Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: StatusCodes.Status403Forbidden), null!);
        }
    }

    // Attachments: <home>/attachments/<account>/<id>/content and metadata.json.
    private static string AttachmentRoot(string homeDir, string accountId) =>
        Path.Combine(homeDir, "attachments", Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(accountId))).ToLowerInvariant());

    private static string NewAttachmentId() => "att_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>Ids NewAttachmentId makes: "att_" and 32 lowercase hex digits.</summary>
    private static bool IsSafeAttachmentId(string? attachmentId) =>
        attachmentId is { Length: 36 } id && id.StartsWith("att_", StringComparison.Ordinal)
        && id.AsSpan(4).ToString().All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>The file name without any directory part or control characters; "attachment" when nothing is left.</summary>
    private static string NormalizeAttachmentFileName(string? fileName)
    {
        var name = Path.GetFileName((fileName ?? "").Replace('\\', '/').Split('/').Last());
        name = new string(name.Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (name.Length > 240) name = name[^240..];
        return string.IsNullOrWhiteSpace(name) || name is "." or ".." ? "attachment" : name;
    }

    private static bool IsBlockedAttachment(string fileName, string? contentType) =>
        BlockedAttachmentExtensions.Contains(Path.GetExtension(fileName))
        || string.Equals(contentType?.Split(';')[0].Trim(), "application/x-msdownload", StringComparison.OrdinalIgnoreCase);

    /// <summary>The declared type when it is a valid media type, else the type the file name implies.</summary>
    private static string NormalizeAttachmentContentType(string fileName, string? contentType)
    {
        var declared = contentType?.Split(';')[0].Trim();
        if (!string.IsNullOrWhiteSpace(declared) && declared.Contains('/') && declared != "application/octet-stream")
            return declared.ToLowerInvariant();
        return AttachmentContentTypes.TryGetContentType(fileName, out var known) ? known : "application/octet-stream";
    }

    private static string BuildLocalAttachmentUrl(HttpContext http, string attachmentId) =>
        $"{http.Request.PathBase}/v1/files/{Uri.EscapeDataString(attachmentId)}";

    /// <summary>The stored attachment's content path and metadata, for its own account only.</summary>
    private static bool TryReadAttachment(string homeDir, string accountId, string attachmentId, out string filePath, out UploadedAttachmentMetadata metadata)
    {
        var directory = Path.Combine(AttachmentRoot(homeDir, accountId), attachmentId);
        filePath = Path.Combine(directory, "content");
        metadata = null!;
        var metadataPath = Path.Combine(directory, "metadata.json");
        if (!File.Exists(filePath) || !File.Exists(metadataPath))
            return false;
        try
        {
            var read = JsonSerializer.Deserialize<UploadedAttachmentMetadata>(File.ReadAllText(metadataPath), JsonOptions);
            if (read is null || !string.Equals(read.AccountId, accountId, StringComparison.Ordinal))
                return false;
            metadata = read;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// When the upload names a storage provider ("storageProviderId") the account has connected and
    /// an adapter backs, the file is also put there under attachments/&lt;id&gt;/&lt;name&gt; and
    /// its URL is the provider's; otherwise null.
    /// </summary>
    private static async Task<LinkedAttachmentResult?> TryCreateLinkedAttachmentAsync(
        BundledLocalDataStore store,
        string accountId,
        InstalledStorageProviderRegistry storageProviders,
        StorageAdapterRegistry adapters,
        IHttpClientFactory httpClients,
        IFormCollection form,
        string attachmentId,
        string fileName,
        string filePath,
        long length,
        string contentType,
        CancellationToken cancellationToken)
    {
        var integrationAccountId = form["storageProviderId"].FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
        if (integrationAccountId is null)
            return null;
        var profile = store.GetStorageCredentialProfile(accountId, integrationAccountId);
        var contribution = profile is null ? null : storageProviders.FindProvider(profile.Provider);
        if (profile is null || contribution is null)
            return null;
        if (adapters.CreateBackend(contribution, profile, httpClients.CreateClient("StorageAttachments")) is not { } backend
            || backend is not Dramenex.Roaming.IPublicUrlStorageBackend links
            || length > MaxAttachmentBytes)
            return null;
        var key = $"attachments/{attachmentId}/{fileName}";
        await using (var content = File.OpenRead(filePath))
        {
            await backend.PutObjectAsync(key, content, new Dramenex.Roaming.StoragePutOptions(contentType), cancellationToken).ConfigureAwait(false);
        }
        var link = await links.CreatePublicUrlAsync(new Dramenex.Roaming.PublicUrlRequest(key, ContentType: contentType), cancellationToken).ConfigureAwait(false);
        return new LinkedAttachmentResult(integrationAccountId, link.Url);
    }

    // Storage OAuth sign-ins: the client id from the environment (the same variables the token
    // refresh reads), the loopback callback port and the authorize parameters a vendor needs for a
    // refresh token.
    private static string StorageOAuthClientIdEnvName(string implementationId) =>
        StorageOAuthTokenSource.ClientIdEnvironmentVariable(implementationId);

    private static string? ResolveStorageOAuthClientId(string implementationId) =>
        StorageOAuthTokenSource.ResolveClientIdFromEnvironment(implementationId);

    private static int StorageOAuthDefaultPort(string implementationId) => 53682;

    private static IReadOnlyList<KeyValuePair<string, string>> StorageOAuthExtraAuthorizeParams(string implementationId) =>
        implementationId.Trim().ToLowerInvariant() switch
        {
            "dropbox" => [new("token_access_type", "offline")],
            "onedrive" => [new("prompt", "select_account")],
            _ => [],
        };

    /// <summary>A machine of the account, as the machine routes match it (id or label).</summary>
    private sealed record AccountDeviceRow(string DeviceId, string Alias, DateTimeOffset LastSeenUtc);

    /// <summary>The account's machines that are not revoked.</summary>
    private static async Task<IReadOnlyList<AccountDeviceRow>> ResolveDeviceRowsForAccountAsync(DeviceAuthDatabase db, string accountId)
    {
        var machines = await db.ListMachinesAsync(accountId, CancellationToken.None).ConfigureAwait(false);
        return machines
            .Where(machine => machine.RevokedAtMs is null)
            .Select(machine => new AccountDeviceRow(
                machine.MachineId,
                machine.Label,
                DateTimeOffset.FromUnixTimeMilliseconds(machine.LastSeenAtMs ?? machine.CreatedAtMs)))
            .ToArray();
    }

    /// <summary>Runs a command on the host process's machine: the executable with its arguments, or, without arguments, the command line through the shell.</summary>
    internal static async Task<DaemonRunCommandResult> RunLocalCommandAsync(DaemonRunCommandRequest request, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo
        {
            WorkingDirectory = request.WorkingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        if (request.Args.Count > 0)
        {
            start.FileName = request.CommandName;
            foreach (var argument in request.Args) start.ArgumentList.Add(argument);
        }
        else if (OperatingSystem.IsWindows())
        {
            start.FileName = "cmd.exe";
            start.ArgumentList.Add("/c");
            start.ArgumentList.Add(request.CommandName);
        }
        else
        {
            start.FileName = "/bin/sh";
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add(request.CommandName);
        }
        foreach (var (name, value) in request.Environment) start.Environment[name] = value;

        var stopwatch = Stopwatch.StartNew();
        using var process = Process.Start(start) ?? throw new InvalidOperationException("The command could not be started.");
        var stdout = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(request.TimeoutSeconds));
        var timedOut = false;
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            timedOut = !cancellationToken.IsCancellationRequested;
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }
        return new DaemonRunCommandResult(
            timedOut ? -1 : process.ExitCode,
            timedOut,
            await stdout.ConfigureAwait(false),
            await stderr.ConfigureAwait(false),
            stopwatch.ElapsedMilliseconds);
    }
}

/// <summary>A command for a machine to run: the command (line), its directory, arguments, environment and time limit.</summary>
internal sealed record DaemonRunCommandRequest(
    string MachineId,
    string CommandName,
    string WorkingDirectory,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string> Environment,
    int TimeoutSeconds);

internal sealed record DaemonRunCommandResult(int ExitCode, bool TimedOut, string? Stdout, string? Stderr, long DurationMs);

/// <summary>
/// Runs a command on a machine: the host's own machine (its daemon answers on this host's loopback)
/// runs it here; another machine gets it as the "command.run" machine call.
/// </summary>
internal static class DaemonControlRouterCommands
{
    extension(DaemonControlRouter router)
    {
        public async Task<DaemonRunCommandResult> RunCommandAsync(
            string accountId,
            string machineId,
            DaemonRunCommandRequest request,
            CancellationToken cancellationToken)
        {
            var homeDir = BundledLocalRuntime.RouteHomeDir;
            if (router.IsLocal(homeDir, machineId))
                return await BundledLocalRuntime.RunLocalCommandAsync(request, cancellationToken).ConfigureAwait(false);
            if (!router.IsReachable(homeDir, accountId, machineId))
                throw DeviceAuthException.NotFound("The machine is not connected.", "machine_unreachable");
            var body = JsonSerializer.SerializeToElement(
                new { executionEnvironmentId = machineId, workspaceRoot = request.WorkingDirectory, method = "command.run", @params = request },
                BundledLocalRuntime.JsonOptions);
            var response = await router.PostJsonAsync(homeDir, accountId, machineId, "/machine-rpc/invoke", null, body,
                (request.TimeoutSeconds + 10) * 1000, cancellationToken).ConfigureAwait(false);
            if (!response.Success || response.Json is not { ValueKind: JsonValueKind.Object } json)
                throw DeviceAuthException.Validation(response.Text ?? "The machine did not run the command.", "command_run_failed");
            var result = json.TryGetProperty("result", out var inner) && inner.ValueKind == JsonValueKind.Object ? inner : json;
            return result.Deserialize<DaemonRunCommandResult>(BundledLocalRuntime.JsonOptions)
                ?? throw DeviceAuthException.Validation("The machine answered no command result.", "command_run_failed");
        }
    }
}
