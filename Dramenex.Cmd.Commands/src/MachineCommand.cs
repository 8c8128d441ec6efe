/*
 * Builds the machine command tree for a command-line tool: a link flow that enrolls this computer
 * with a server, and sandbox subcommands that inspect or change execution environments. Linking
 * first checks the server's advertised protocol and registers a pairing with fresh keys. It then
 * polls until the pairing is approved, unwraps the account content key, opens a machine session
 * and writes the result into a per-account membership folder. Sandbox commands other than health
 * open a host, read the stored credentials and machine id, and call the server through a context
 * whose disposal also disposes that host. Handled failures print a message to standard error and
 * return exit code 1.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions.Isolation;
using Dramenex.Auth;
using Dramenex.Crypto;
using Microsoft.Extensions.DependencyInjection;
using Sodium;

namespace Dramenex.Cmd.Commands;

internal static class MachineCommand
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reads) are shared by request bodies,
    /// response parsing and membership.json; PrintJson copies them rather than changing this
    /// instance.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Holds only the two fields LinkAsync checks; other properties in the capabilities response
    /// are ignored when it is deserialized.
    /// </summary>
    private sealed record CapabilitiesResponse(
        string ServerIdentity,
        IReadOnlyList<int> SupportedProtocolVersions
    );

    public static System.CommandLine.Command Build()
    {
        var cmd = new System.CommandLine.Command("machine", "Link and manage this daemon as an execution machine.");
        cmd.Subcommands.Add(BuildLink());
        cmd.Subcommands.Add(BuildSandbox());
        return cmd;
    }

    private static System.CommandLine.Command BuildSandbox()
    {
        var sandbox = new System.CommandLine.Command("sandbox", "Inspect and manage durable sandbox execution environments on this machine.");
        sandbox.Subcommands.Add(BuildSandboxHealth());
        sandbox.Subcommands.Add(BuildSandboxList());
        sandbox.Subcommands.Add(BuildSandboxCreate("setup", "Create this machine's Default sandbox.", true));
        sandbox.Subcommands.Add(BuildSandboxCreate("new", "Create an additional sandbox.", false));
        // The four lifecycle verbs share one builder, and each verb is also sent to the server as
        // the action name.
        foreach (var action in new[] { "start", "stop", "repair", "destroy" }) sandbox.Subcommands.Add(BuildSandboxMutation(action));
        return sandbox;
    }

    private static System.CommandLine.Command BuildSandboxHealth()
    {
        var command = new System.CommandLine.Command("health", "Check this physical machine's sandbox prerequisites.");
        // Runs locally without building a host or reading credentials, so it works on an unlinked
        // machine; the exit code is 0 only when the overall Ready flag is set, whatever the
        // individual checks say.
        command.SetAction((_, _) =>
        {
            var health = ManagedExecutionEnvironmentService.InspectSandboxPrerequisites();
            Console.WriteLine($"OS      : {health.Os}");
            Console.WriteLine($"Backend : {health.Backend}");
            Console.WriteLine($"Ready   : {(health.Ready ? "yes" : "no")}");
            foreach (var check in health.Checks)
            {
                // The -7 width pads OK and MISSING to the same column so labels line up; a Fix
                // line is printed only for failed checks that carry a nonblank repair hint.
                Console.WriteLine($"  {(check.Ready ? "OK" : "MISSING"),-7} {check.Label}: {check.Detail}");
                if (!check.Ready && !string.IsNullOrWhiteSpace(check.Repair)) Console.WriteLine($"          Fix: {check.Repair}");
            }
            return Task.FromResult(health.Ready ? 0 : 1);
        });
        return command;
    }

    private static System.CommandLine.Command BuildSandboxList()
    {
        var list = new System.CommandLine.Command("list", "List Host and Sandbox environments owned by this account.");
        list.SetAction(async (_, cancellationToken) =>
        {
            // A null context means the machine is not linked, and the helper has already printed
            // the reason and disposed its host. Only HttpRequestException is caught, so any other
            // exception propagates.
            using var context = await OpenEnvironmentContextAsync(cancellationToken).ConfigureAwait(false);
            if (context is null) return 1;
            try
            {
                var payload = await context.Api.ListExecutionEnvironmentsAsync(context.Credentials, cancellationToken).ConfigureAwait(false);
                PrintJson(payload);
                return 0;
            }
            catch (HttpRequestException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        });
        return list;
    }

    private static System.CommandLine.Command BuildSandboxCreate(string verb, string description, bool isDefaultByDefault)
    {
        var command = new System.CommandLine.Command(verb, description);
        var name = new System.CommandLine.Option<string?>("--name", "-n") { Description = "Environment display name." };
        var makeDefault = new System.CommandLine.Option<bool>("--default") { Description = "Make this the machine's default sandbox." };
        command.Options.Add(name);
        // setup always creates the default sandbox, so it hides --default; only new exposes the
        // option.
        if (!isDefaultByDefault) command.Options.Add(makeDefault);
        command.SetAction(async (parseResult, cancellationToken) =>
        {
            using var context = await OpenEnvironmentContextAsync(cancellationToken).ConfigureAwait(false);
            if (context is null) return 1;
            try
            {
                // For setup the default flag is true unconditionally; for new, "new --default"
                // sends true and plain "new" sends false. A missing --name is passed as null.
                var payload = await context.Api.CreateSandboxEnvironmentAsync(
                    context.Credentials,
                    context.MachineId,
                    parseResult.GetValue(name),
                    isDefaultByDefault || parseResult.GetValue(makeDefault),
                    cancellationToken).ConfigureAwait(false);
                PrintJson(payload);
                return 0;
            }
            catch (HttpRequestException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        });
        return command;
    }

    private static System.CommandLine.Command BuildSandboxMutation(string action)
    {
        // Capitalizes the verb for help text, so stop becomes "Stop a sandbox environment."
        var command = new System.CommandLine.Command(action, $"{char.ToUpperInvariant(action[0])}{action[1..]} a sandbox environment.");
        var environment = new System.CommandLine.Option<string>("--environment", "-e") { Description = "Execution environment id.", Required = true };
        var force = new System.CommandLine.Option<bool>("--force") { Description = "For destroy only: discard materializations after active-work guards pass." };
        command.Options.Add(environment);
        if (action == "destroy") command.Options.Add(force);
        command.SetAction(async (parseResult, cancellationToken) =>
        {
            using var context = await OpenEnvironmentContextAsync(cancellationToken).ConfigureAwait(false);
            if (context is null) return 1;
            try
            {
                // The && short-circuits, so force is read only for destroy, the one command where
                // that option is registered; every other action sends false. Because --environment
                // is Required, the parser rejects a missing value before this runs, which is why
                // the result is dereferenced with !.
                var payload = await context.Api.MutateExecutionEnvironmentAsync(
                    context.Credentials,
                    parseResult.GetValue(environment)!,
                    action,
                    action == "destroy" && parseResult.GetValue(force),
                    cancellationToken).ConfigureAwait(false);
                PrintJson(payload);
                return 0;
            }
            catch (HttpRequestException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        });
        return command;
    }

    /// <summary>
    /// Builds a fresh host for each command and hands its ownership to the returned context. On the
    /// unlinked path it disposes the host itself before returning null, so callers dispose only
    /// non-null results.
    /// </summary>
    private static async Task<EnvironmentCommandContext?> OpenEnvironmentContextAsync(CancellationToken cancellationToken)
    {
        var host = HostSetup.Create(config: null).Build();
        var credentials = await host.Services.GetRequiredService<CredentialsStore>().ReadAsync(cancellationToken).ConfigureAwait(false);
        var settings = await host.Services.GetRequiredService<SettingsStore>().ReadAsync(cancellationToken).ConfigureAwait(false);
        var machineId = settings.MachineId;
        // Linked means both stored credentials and a nonblank machine id are present; if either is
        // missing, the result is null.
        if (credentials is null || string.IsNullOrWhiteSpace(machineId))
        {
            host.Dispose();
            Console.Error.WriteLine("This machine is not linked. Run dramenex machine link first.");
            return null;
        }
        return new EnvironmentCommandContext(host, host.Services.GetRequiredService<ServerApiClient>(), credentials, machineId);
    }

    /// <summary>
    /// Copies the shared options with indentation turned on, leaving the static instance compact
    /// for request bodies.
    /// </summary>
    private static void PrintJson(JsonElement payload) => Console.WriteLine(JsonSerializer.Serialize(payload, new JsonSerializerOptions(Json) { WriteIndented = true }));

    private static System.CommandLine.Command BuildLink()
    {
        var cmd = new System.CommandLine.Command("link", "Create a short-lived Auth V3 machine pairing and provision an independent machine membership.");
        cmd.SetAction(async (_, cancellationToken) =>
        {
            return await LinkAsync(cancellationToken).ConfigureAwait(false);
        });
        return cmd;
    }

    private static async Task<int> LinkAsync(CancellationToken cancellationToken)
    {
        // Memberships are stored under the home itself, never under one of its memberships.
        var host = HostSetup.Create(config: null, DramenexPaths.Resolve()).Build();
        try
        {
            var options = host.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<DramenexOptions>>().Value;
            var paths = host.Services.GetRequiredService<DramenexPaths>();
            var loggerFactory = host.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
            var serverUrl = options.EffectiveServerUrl.TrimEnd('/');
            if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var baseUri) ||
                (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback))
            {
                Console.Error.WriteLine("Machine linking requires HTTPS, except for an explicit loopback development server.");
                return 1;
            }
            // The signing and DPoP key pairs are derived from 32-byte seeds, so the seeds alone
            // can be persisted and the keys rebuilt later; the exchange pair is random, and its
            // private key is persisted directly.
            var signingSeed = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            var dpopSeed = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            var signing = PublicKeyAuth.GenerateKeyPair(signingSeed);
            var dpop = PublicKeyAuth.GenerateKeyPair(dpopSeed);
            var exchange = PublicKeyBox.GenerateKeyPair();
            try
            {
                // Request paths start with "/", so they resolve against the server root and
                // replace any path component of the configured URL. Each request is bounded at 15
                // seconds.
                using var http = new HttpClient { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(15) };
                var capabilities = await GetJsonAsync<CapabilitiesResponse>(http, "/v3/capabilities", cancellationToken).ConfigureAwait(false);
                // Enrollment continues only if version 3 is listed and a server identity is
                // present, because that identity is embedded in the pairing payload.
                if (capabilities.SupportedProtocolVersions is null || !capabilities.SupportedProtocolVersions.Contains(3) || string.IsNullOrWhiteSpace(capabilities.ServerIdentity))
                {
                    Console.Error.WriteLine("The selected server does not advertise Auth V3 machine enrollment.");
                    return 1;
                }
                // Sends the public signing and exchange keys, the machine name, a platform label
                // and a default workspace path. On the Android target that path is the HOME
                // variable, or a workspace folder under the home dir when HOME is unset; elsewhere
                // it is a DramenexProjects folder in the user profile.
                var created = await PostJsonAsync<CreateMachinePairingResponse>(http, "/v3/machine-pairings", new CreateMachinePairingRequest(
                    Base64Codec.Encode(signing.PublicKey),
                    Base64Codec.Encode(exchange.PublicKey),
                    Environment.MachineName,
                    PlatformLabel(),
                    AndroidTarget.IsEnabled ? (Environment.GetEnvironmentVariable("HOME") ?? Path.Combine(paths.HomeDir, "workspace")) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DramenexProjects")),
                    cancellationToken).ConfigureAwait(false);
                // The printed payload contains the pairing id and claim secret, the same values
                // this process sends on every poll.
                var link = BuildPairingUrl(serverUrl, capabilities.ServerIdentity, created);
                Console.WriteLine("Paste this pairing payload in Settings > Machines > Add machine:");
                Console.WriteLine(link);
                Console.WriteLine();
                Console.WriteLine("Verification code: " + created.VerificationCode);
                Console.WriteLine($"Expires: {DateTimeOffset.FromUnixTimeMilliseconds(created.ExpiresAtMs):T}");
                Console.WriteLine("Waiting for approval...");
                MachinePairingStatusResponse? approved = null;
                // Polls every 750 ms until the server-given expiry time. Any state other than
                // exactly "approved" keeps the loop waiting, so it ends only on approval, expiry,
                // cancellation or a failed request.
                while (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < created.ExpiresAtMs)
                {
                    await Task.Delay(750, cancellationToken).ConfigureAwait(false);
                    var poll = await PostJsonAsync<MachinePairingStatusResponse>(
                        http,
                        "/v3/machine-pairings/" + Uri.EscapeDataString(created.PairingId) + "/poll",
                        new PollMachinePairingRequest(created.ClaimSecret),
                        cancellationToken).ConfigureAwait(false);
                    if (string.Equals(poll.State, "approved", StringComparison.Ordinal)) { approved = poll; break; }
                }
                if (approved is null) { Console.Error.WriteLine("Machine pairing expired before it was approved."); return 1; }
                if (string.IsNullOrWhiteSpace(approved.MachineId) || string.IsNullOrWhiteSpace(approved.EncryptedContentKey)) { Console.Error.WriteLine("The approved pairing omitted its machine credential payload."); return 1; }
                // The wrapped key is opened with this run's exchange private key, whose public
                // half was sent in the pairing request. A null result, or any length other than 32
                // bytes, is rejected before a session is requested.
                var wrappedContentKey = Base64Codec.Decode(approved.EncryptedContentKey);
                var contentKey = NaClCrypto.DecryptFromPublicKey(wrappedContentKey, exchange.PrivateKey);
                if (contentKey is null || contentKey.Length != 32) { Console.Error.WriteLine("The approved account content key could not be authenticated."); return 1; }
                try
                {
                    // The session proof signs a canonical message that binds the client name, the
                    // current time and both public keys with the signing private key; the request
                    // carries the same timestamp and keys alongside the signature.
                    var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var canonical = DeviceSignature.BuildCanonicalMessage("dramenex-daemon", timestamp, signing.PublicKey, dpop.PublicKey);
                    var signature = PublicKeyAuth.SignDetached(System.Text.Encoding.UTF8.GetBytes(canonical), signing.PrivateKey);
                    var session = await PostJsonAsync<DeviceSessionResponse>(http, "/v3/auth/native/sessions", new DeviceSessionRequest(
                        Base64Codec.Encode(signing.PublicKey), timestamp, Base64Codec.Encode(signature), "dramenex-daemon", Environment.MachineName, null, null, null, Base64Codec.Encode(dpop.PublicKey)), cancellationToken).ConfigureAwait(false);
                    // Writing to disk only after the principal kind is machine and the machine id
                    // matches the approval means a session for another membership is never
                    // persisted.
                    if (!string.Equals(session.PrincipalKind, "machine", StringComparison.Ordinal) ||
                        !string.Equals(session.MachineId, approved.MachineId, StringComparison.Ordinal))
                    {
                        Console.Error.WriteLine("The server issued a session for a different machine membership.");
                        return 1;
                    }
                    // Must run before the finally blocks wipe contentKey, the seeds and the
                    // exchange private key, because all of them are written into the store.
                    await PersistMembershipAsync(paths, loggerFactory, session, contentKey, signingSeed, exchange.PrivateKey, dpopSeed, cancellationToken).ConfigureAwait(false);
                    // The disconnected marker is reset only after the membership has been
                    // persisted successfully.
                    ClearDisconnectedMarker(paths.HomeDir);
                    Console.WriteLine($"Linked machine {session.MachineId} to account {session.AccountId}.");
                    return 0;
                }
                finally
                {
                    // Wiped on every exit from this block, including both early mismatch returns
                    // and any exception thrown by persistence.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(contentKey);
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(wrappedContentKey);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // A cancellation is reported as cancelled only when the caller's token requested
                // it. Early returns in the try block still pass through the finally that wipes key
                // material.
                Console.Error.WriteLine("Machine linking cancelled.");
                return 1;
            }
            catch (Exception ex) when (
                ex is HttpRequestException || ex is JsonException ||
                ex is System.Security.Cryptography.CryptographicException ||
                ex is InvalidOperationException)
            {
                // The filter limits handling to network, JSON, cryptographic and invalid-operation
                // failures; other exception types propagate after the finally blocks run.
                Console.Error.WriteLine("Machine linking failed: " + ex.Message);
                return 1;
            }
            finally
            {
                // Public keys are left as they are; the seeds and all three private keys are wiped
                // whether linking succeeded, failed or returned early.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(signingSeed);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(signing.PrivateKey);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(dpopSeed);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(dpop.PrivateKey);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(exchange.PrivateKey);
            }
        }
        finally
        {
            // Disposed last, after every key wipe, on every path out of LinkAsync.
            host.Dispose();
        }
    }

    private static async Task PersistMembershipAsync(
        DramenexPaths rootPaths,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        DeviceSessionResponse session,
        byte[] contentKey,
        byte[] signingSeed,
        byte[] exchangePrivateKey,
        byte[] dpopSeed,
        CancellationToken cancellationToken)
    {
        // Only the derived public half of the content key pair is stored, together with the raw
        // content key. machineKey is a fresh random 32-byte key handed to the store and wiped in
        // the finally block.
        var content = AgentSecretDerivation.DeriveContentKeyPair(contentKey);
        var machineKey = NaClCrypto.RandomBytes(32);
        try
        {
            // The folder name is the first 24 hex characters of the lowercase SHA-256 of the
            // account id, so each account maps to a stable folder and relinking the same account
            // writes into the same membership home.
            var accountDir = System.Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(session.AccountId))
            ).ToLowerInvariant()[..24];
            var membershipHome = Path.Combine(rootPaths.HomeDir, "machine-memberships", accountDir);
            var scopedPaths = DramenexPaths.ForHomeDir(membershipHome);
            var credentials = new CredentialsStore(scopedPaths, loggerFactory.CreateLogger<CredentialsStore>());
            await credentials.WriteDataKeyAsync(
                session.AccessToken,
                content.PublicKey,
                machineKey,
                cancellationToken,
                signingSeed,
                session.RefreshToken,
                exchangePrivateKey,
                dpopSeed,
                contentKey).ConfigureAwait(false);
            // membership.json records schema version 3 plus the account and machine ids, named in
            // camelCase by the shared web options.
            var identity = JsonSerializer.Serialize(new { schemaVersion = 3, accountId = session.AccountId, machineId = session.MachineId }, Json);
            await File.WriteAllTextAsync(Path.Combine(membershipHome, "membership.json"), identity, cancellationToken).ConfigureAwait(false);
            var settings = new SettingsStore(scopedPaths, loggerFactory.CreateLogger<SettingsStore>());
            // Marks the machine id as confirmed because it came from a server-issued session that
            // matched the approved pairing.
            await settings.UpdateAsync(current =>
            {
                current.MachineId = session.MachineId;
                current.MachineIdConfirmedByServer = true;
                return current;
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(machineKey);
        }
    }

    private static string BuildPairingUrl(string serverUrl, string serverIdentity, CreateMachinePairingResponse created)
    {
        // Embeds serverUrl, serverIdentity, pairingId, claimSecret and a fixed protocolVersion of
        // 3, matching the version required from the capabilities check.
        var parameters = new Dictionary<string, string>
        {
            ["serverUrl"] = serverUrl,
            ["serverIdentity"] = serverIdentity,
            ["protocolVersion"] = "3",
            ["pairingId"] = created.PairingId,
            ["claimSecret"] = created.ClaimSecret,
        };
        return "glixocode:///pair/machine?" + string.Join('&',
            parameters.Select(static entry =>
                Uri.EscapeDataString(entry.Key) + "=" + Uri.EscapeDataString(entry.Value)));
    }

    private static async Task<T> GetJsonAsync<T>(
        HttpClient http,
        string path,
        CancellationToken cancellationToken)
    {
        // The response is disposed only after ReadResponseAsync has consumed its body.
        using var response = await http.GetAsync(path, cancellationToken).ConfigureAwait(false);
        return await ReadResponseAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<T> PostJsonAsync<T>(
        HttpClient http,
        string path,
        object body,
        CancellationToken cancellationToken)
    {
        // Serializes the body with the shared web options, so record properties go out in
        // camelCase.
        using var response = await http.PostAsJsonAsync(path, body, Json, cancellationToken).ConfigureAwait(false);
        return await ReadResponseAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<T> ReadResponseAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // The body is read as text before the status check so that an error response can still
        // yield a message.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            string? message = null;
            // Any parse failure, a missing "message" property or a non-string value is swallowed,
            // and the generic text is used instead; for example, a 503 with an HTML body becomes
            // "Server returned HTTP 503."
            try { message = JsonDocument.Parse(raw).RootElement.GetProperty("message").GetString(); }
            catch { }
            throw new HttpRequestException(message ?? $"Server returned HTTP {(int)response.StatusCode}.");
        }
        // A successful body of literal null deserializes to null and becomes a JsonException,
        // which LinkAsync reports as a linking failure.
        return JsonSerializer.Deserialize<T>(raw, Json) ??
            throw new JsonException("Server returned an empty response.");
    }

    private static string PlatformLabel() => AndroidTarget.PlatformLabel();

    private static void ClearDisconnectedMarker(string home)
    {
        try
        {
            // Reads the profile from the root home passed in, not from the membership folder, and
            // does nothing when the file does not exist.
            var path = Path.Combine(home, "machine.profile.json");
            if (!File.Exists(path)) return;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Keys are case-insensitive. A property named "Disconnected" keeps its spelling but
            // has its value overwritten with false, while a file holding both "disconnected" and
            // "Disconnected" makes ToDictionary throw and is left unchanged.
            var values = document.RootElement.EnumerateObject()
                .ToDictionary(property => property.Name, property =>
                    property.NameEquals("disconnected") ? (object)false : JsonSerializer.Deserialize<object>(property.Value.GetRawText())!,
                    StringComparer.OrdinalIgnoreCase);
            // Ensures the flag is present and false even when the profile never had it; every
            // other property is written back from its deserialized value.
            values["disconnected"] = false;
            File.WriteAllText(path, JsonSerializer.Serialize(values, Json));
        }
        catch { }
    }
    /// <summary>
    /// Disposes the host after an environment command while preserving its machine context.
    /// </summary>
    private sealed record EnvironmentCommandContext(
        Microsoft.Extensions.Hosting.IHost Host,
        ServerApiClient Api,
        Credentials Credentials,
        string MachineId) : IDisposable
    {
        /// <inheritdoc />
        public void Dispose() => Host.Dispose();
    }
}
