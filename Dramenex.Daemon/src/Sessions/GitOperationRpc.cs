/*
 * Runs remote Git clone, fetch and push requests for a session, refusing sandboxed calls and
 * unsupported operations and validating the working path and the requested remote URL first.
 * HandleAsync applies per-operation checks: an empty clone target, an origin that matches the
 * request, and no local HTTP extra headers. It then hands off to ExecuteAsync, which confirms Git
 * config does not rewrite the remote, optionally unseals a one-use credential, and runs git with a
 * throwaway hooks directory and a stripped environment. Accepted credential nonces live in a
 * process-wide dictionary until expiry, so each envelope works once.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.CodeAgent;
using Dramenex.Crypto;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

internal static class GitOperationRpc
{
    /// <summary>
    /// Maps each accepted credential nonce to its expiry in Unix milliseconds, shared by all calls;
    /// ordinal keys make nonces that differ only in case distinct entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> UsedNonces = new(StringComparer.Ordinal);
    /// <summary>
    /// Applies only to the main git command; the probe commands below use five-second limits.
    /// </summary>
    private static readonly TimeSpan OperationTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Case-insensitive matching lets envelope JSON with camelCase names bind to the PascalCase
    /// record parameters.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static async Task<GitOperationResponse> HandleAsync(
        GitOperationRequest request,
        string workingDirectory,
        bool enforceBoundary,
        IShellCommandExecutor executor,
        GitOperationAuthority authority,
        bool sandboxed,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Sandboxed sessions are refused before the request is even inspected.
        if (sandboxed)
            return Failure("git_remote_operation_unsupported_in_sandbox");
        // Matching is exact and case-sensitive, so "Push" or a null request both end here.
        if (request is null || request.Operation is not ("clone" or "fetch" or "push"))
            return Failure("git_operation_not_supported");

        // From here on the resolved path, not the raw request value, is used for directory checks,
        // as the git target and in the credential binding comparison.
        var validation = PathSecurity.Validate(request.Cwd, workingDirectory, enforceBoundary);
        if (!validation.IsValid || string.IsNullOrWhiteSpace(validation.ResolvedPath))
            return Failure("git_path_invalid", validation.Error);
        var cwd = validation.ResolvedPath;

        if (request.Operation == "clone")
        {
            // The parsed URL is used both as the clone argument and as the remote that the
            // credential and rewrite checks compare against.
            if (!CredentialFreeRemoteUrl.TryParse(request.RepositoryUrl, out var cloneUrl, out var cloneError))
                return Failure("git_repository_url_invalid", cloneError);
            // A target that is missing or exists but is empty is accepted.
            if (Directory.Exists(cwd) && Directory.EnumerateFileSystemEntries(cwd).Any())
                return Failure("git_clone_target_not_empty");
            // A named connection without a sealed envelope is refused here, before any process is
            // started.
            if (request.ConnectionId is not null && request.SealedCredential is null)
                return Failure("git_credential_envelope_required");

            string processDirectory;
            try
            {
                // Git must run in an existing directory, so a not-yet-created target clones from
                // its parent.
                processDirectory = ResolveCloneProcessDirectory(cwd);
            }
            catch (InvalidOperationException ex)
            {
                return Failure("git_clone_parent_not_found", ex.Message);
            }

            // The "--" ends option parsing, so a URL or path starting with "-" cannot be read as a
            // git option.
            return await ExecuteAsync(request, cwd, processDirectory, cloneUrl!,
                ["clone", "--", cloneUrl!, cwd], executor, authority, logger, cancellationToken)
                .ConfigureAwait(false);
        }

        // Fetch and push need an existing repository directory, unlike clone.
        if (!Directory.Exists(cwd))
            return Failure("git_repository_not_found");
        if (!CredentialFreeRemoteUrl.TryParse(request.RepositoryUrl, out var expectedRemote, out var expectedError))
            return Failure("git_repository_url_invalid", expectedError);
        if (request.ConnectionId is not null && request.SealedCredential is null)
            return Failure("git_credential_envelope_required");
        // Checked only when a connection is named: any http.<url>.extraheader key in the
        // repository's config fails the request instead of mixing those headers with the supplied
        // credential.
        if (request.ConnectionId is not null
            && await HasLocalHttpExtraHeadersAsync(executor, cwd, cancellationToken).ConfigureAwait(false))
        {
            return Failure("git_local_auth_header_rejected",
                "Remove repository-specific HTTP authentication headers before using a connected Git account.");
        }

        // Reads origin with the credential helper disabled; a null environment callback leaves the
        // executor's default environment in place for this probe.
        var remoteResult = await executor.ExecuteCommandAsync(
            "git",
            ["-c", "credential.helper=", "remote", "get-url", "origin"],
            cwd,
            TimeSpan.FromSeconds(5),
            cancellationToken,
            null)
            .ConfigureAwait(false);
        // A nonzero exit, an unparsable URL or one not equivalent to the requested remote all give
        // the same mismatch failure.
        if (remoteResult.ExitCode != 0
            || !CredentialFreeRemoteUrl.TryParse(remoteResult.Stdout.Trim(), out var actualRemote, out _)
            || !CredentialFreeRemoteUrl.Equivalent(actualRemote!, expectedRemote!))
        {
            return Failure("git_remote_binding_mismatch", "The repository's origin does not match the selected project repository.");
        }

        // Fetch names origin, already shown to match; push names the checked URL explicitly and
        // pushes HEAD.
        var operationArguments = request.Operation == "fetch"
            ? BuildFetchArguments()
            : ["push", "--", expectedRemote!, "HEAD"];
        return await ExecuteAsync(request, cwd, cwd, expectedRemote!, operationArguments,
            executor, authority, logger, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Example: for "/work/repo" that does not exist while "/work" does, the result is "/work"; if
    /// neither exists, the InvalidOperationException becomes git_clone_parent_not_found in
    /// HandleAsync.
    /// </summary>
    internal static string ResolveCloneProcessDirectory(string targetPath)
    {
        var target = Path.GetFullPath(targetPath);
        if (Directory.Exists(target))
            return target;

        var parent = Directory.GetParent(target);
        if (parent is null || !Directory.Exists(parent.FullName))
            throw new InvalidOperationException("The Git clone destination parent directory does not exist.");

        return parent.FullName;
    }

    /// <summary>
    /// The "+" forces remote-tracking refs to update even on non-fast-forward changes, and --prune
    /// drops tracking refs whose branches are gone remotely.
    /// </summary>
    internal static string[] BuildFetchArguments() =>
        ["fetch", "--prune", "--", "origin", "+refs/heads/*:refs/remotes/origin/*"];

    private static async Task<GitOperationResponse> ExecuteAsync(
        GitOperationRequest request,
        string cwd,
        string processCwd,
        string remote,
        IReadOnlyList<string> operationArguments,
        IShellCommandExecutor executor,
        GitOperationAuthority authority,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Declared outside the try so the outer finally can zero the byte buffers on every path.
        GitCredentialEnvelope? credential = null;
        byte[]? sealedBytes = null;
        byte[]? plaintext = null;
        try
        {
            // ls-remote --get-url prints the URL after applying any URL rewrite config in effect
            // in processCwd; a result that no longer matches the remote means config would send
            // the operation elsewhere.
            var remoteResolution = await executor.ExecuteCommandAsync(
                "git", ["ls-remote", "--get-url", remote], processCwd, TimeSpan.FromSeconds(5), cancellationToken,
                ConfigureRemoteResolutionEnvironment).ConfigureAwait(false);
            if (remoteResolution.ExitCode != 0
                || !CredentialFreeRemoteUrl.TryParse(remoteResolution.Stdout.Trim(), out var canonicalRemote, out _)
                || !CredentialFreeRemoteUrl.Equivalent(canonicalRemote!, remote))
            {
                return Failure("git_remote_rewrite_rejected",
                    "Git configuration rewrites this remote to a different URL.");
            }

            // Unsealing happens only after the rewrite check; with neither an envelope nor a
            // connection id, git runs without a supplied credential.
            if (request.SealedCredential is not null)
                credential = UnsealAndValidate(request, remote, cwd, authority, out sealedBytes, out plaintext);
            else if (request.ConnectionId is not null)
                return Failure("git_credential_envelope_required");

            var gitArguments = BuildGitArguments(operationArguments);
            // A fresh, empty, uniquely named directory per call is passed as core.hooksPath, so no
            // hook scripts run during the operation.
            var temporaryHooks = Path.Combine(Path.GetTempPath(), $"dramenex-git-hooks-{Guid.NewGuid():N}");
            Directory.CreateDirectory(temporaryHooks);
            if (!OperatingSystem.IsWindows())
            {
                // Restricts the directory to its owner on non-Windows systems.
                File.SetUnixFileMode(temporaryHooks,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }

            GitAskpassCredentialChannel? channel = null;
            try
            {
                if (credential is not null)
                {
                    // The username, password and expiry move into the channel and the local
                    // reference is dropped right after the handoff.
                    channel = GitAskpassCredentialChannel.Create(
                        credential.Username, credential.Password, credential.ExpiresAtMs, remote);
                    credential = null;
                }

                // The hooks override comes first, followed by the fixed config overrides and
                // operation arguments from BuildGitArguments.
                var result = await executor.ExecuteCommandAsync(
                    "git",
                    ["-c", $"core.hooksPath={temporaryHooks}", .. gitArguments],
                    processCwd,
                    OperationTimeout,
                    cancellationToken,
                    startInfo => ConfigureSafeGitEnvironment(startInfo, channel)).ConfigureAwait(false);
                // Output passes through the channel's redaction when a credential was supplied;
                // otherwise it is returned unchanged.
                var stdout = channel?.RedactOutput(result.Stdout) ?? result.Stdout;
                var stderr = channel?.RedactOutput(result.Stderr) ?? result.Stderr;
                // Failed runs keep their redacted output, are logged with operation and exit code
                // only, and carry a code that separates timeouts from other failures, with no
                // error text.
                return result.ExitCode == 0
                    ? new GitOperationResponse(true, stdout, stderr, null, null)
                    : ((Func<GitOperationResponse>)(() =>
                    {
                        logger.LogInformation("Git {Operation} failed with exit code {ExitCode}.", request.Operation, result.ExitCode);
                        return new GitOperationResponse(
                            false,
                            stdout,
                            stderr,
                            result.TimedOut ? "git_operation_timed_out" : "git_operation_failed",
                            null);
                    }))();
            }
            finally
            {
                // Runs whether git succeeds, fails or throws; errors while deleting the hooks
                // directory are swallowed.
                if (channel is not null)
                    await channel.DisposeAsync().ConfigureAwait(false);
                try { Directory.Delete(temporaryHooks, recursive: true); } catch { }
            }
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException messages, such as those raised while unsealing, are
            // returned to the caller as they are.
            return Failure("git_operation_rejected", ex.Message);
        }
        catch (Exception ex)
        {
            // Any other exception is logged at debug level only, and the caller gets a generic
            // message.
            logger.LogDebug(ex, "Git {Operation} RPC failed.", request.Operation);
            return Failure("git_operation_failed", "The Git operation could not be completed.");
        }
        finally
        {
            // Both the base64-decoded envelope and its decrypted JSON are overwritten with zeros
            // whatever the outcome.
            if (sealedBytes is not null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(sealedBytes);
            if (plaintext is not null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Clears extra headers, disables redirects and forbids the ext and file transports, then
    /// appends the operation arguments after these fixed overrides.
    /// </summary>
    private static string[] BuildGitArguments(IReadOnlyList<string> operationArguments)
    {
        var result = new List<string>
        {
            "-c", "credential.helper=",
            // Credentials come only from ASKPASS, never ambient Git credential stores.
            "-c", "http.extraheader=",
            "-c", "http.followRedirects=false",
            "-c", "protocol.ext.allow=never",
            "-c", "protocol.file.allow=never",
        };
        result.AddRange(operationArguments);
        return result.ToArray();
    }

    /// <summary>
    /// Stops terminal prompts, ignores system and global config, and strips trace, injected-config
    /// and SSH askpass variables; without a channel, inherited askpass and channel variables are
    /// removed so none of them can supply credentials, otherwise the channel sets its own.
    /// </summary>
    internal static void ConfigureSafeGitEnvironment(ProcessStartInfo startInfo, GitAskpassCredentialChannel? channel)
    {
        startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";
        startInfo.Environment["GIT_CONFIG_NOSYSTEM"] = "1";
        startInfo.Environment["GIT_CONFIG_GLOBAL"] = OperatingSystem.IsWindows() ? "NUL" : "/dev/null";
        ClearGitTraceEnvironment(startInfo);
        ClearInjectedGitConfig(startInfo);
        startInfo.Environment.Remove("SSH_ASKPASS");
        startInfo.Environment.Remove("SSH_ASKPASS_REQUIRE");
        if (channel is null)
        {
            startInfo.Environment.Remove("GIT_ASKPASS");
            startInfo.Environment.Remove("DRAMENEX_GIT_CREDENTIAL_PIPE");
            startInfo.Environment.Remove("DRAMENEX_GIT_EXPECTED_REMOTE");
            startInfo.Environment.Remove("DRAMENEX_GIT_ASKPASS_EXE");
            startInfo.Environment.Remove("DRAMENEX_GIT_ASKPASS_DLL");
        }
        else
        {
            channel.Configure(startInfo);
        }
    }

    /// <summary>
    /// Same base environment as the main run, but GIT_ASKPASS is always removed, because these
    /// probe commands never use a credential.
    /// </summary>
    private static void ConfigureRemoteResolutionEnvironment(ProcessStartInfo startInfo)
    {
        startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";
        startInfo.Environment["GIT_CONFIG_NOSYSTEM"] = "1";
        startInfo.Environment["GIT_CONFIG_GLOBAL"] = OperatingSystem.IsWindows() ? "NUL" : "/dev/null";
        ClearGitTraceEnvironment(startInfo);
        ClearInjectedGitConfig(startInfo);
        startInfo.Environment.Remove("GIT_ASKPASS");
        startInfo.Environment.Remove("SSH_ASKPASS");
        startInfo.Environment.Remove("SSH_ASKPASS_REQUIRE");
    }

    /// <summary>
    /// Trace output is switched off first and GIT_TRACE_REDACT is then set as well.
    /// </summary>
    private static void ClearGitTraceEnvironment(ProcessStartInfo startInfo)
    {
        foreach (var key in new[]
        {
            "GIT_TRACE", "GIT_TRACE_CURL", "GIT_CURL_VERBOSE", "GIT_TRACE_PACKET",
            "GIT_TRACE2", "GIT_TRACE2_EVENT", "GIT_TRACE2_PERF",
        })
        {
            startInfo.Environment.Remove(key);
        }

        startInfo.Environment["GIT_TRACE_REDACT"] = "1";
    }

    /// <summary>
    /// git config --get-regexp exits nonzero when no key matches, so true means at least one
    /// matching key name was printed.
    /// </summary>
    private static async Task<bool> HasLocalHttpExtraHeadersAsync(
        IShellCommandExecutor executor, string cwd, CancellationToken cancellationToken)
    {
        var result = await executor.ExecuteCommandAsync(
            "git",
            ["config", "--name-only", "--get-regexp", @"^http\..*\.extraheader$"],
            cwd,
            TimeSpan.FromSeconds(5),
            cancellationToken,
            ConfigureRemoteResolutionEnvironment).ConfigureAwait(false);
        return result.ExitCode == 0 && !string.IsNullOrWhiteSpace(result.Stdout);
    }

    /// <summary>
    /// GIT_CONFIG_PARAMETERS and the GIT_CONFIG_COUNT/KEY_n/VALUE_n variables inject config through
    /// the environment; the keys are copied to an array first so removal does not modify the
    /// collection being enumerated.
    /// </summary>
    private static void ClearInjectedGitConfig(ProcessStartInfo startInfo)
    {
        startInfo.Environment.Remove("GIT_CONFIG_PARAMETERS");
        startInfo.Environment.Remove("GIT_CONFIG_COUNT");
        foreach (var key in startInfo.Environment.Keys
                     .Where(key => key.StartsWith("GIT_CONFIG_KEY_", StringComparison.OrdinalIgnoreCase)
                                   || key.StartsWith("GIT_CONFIG_VALUE_", StringComparison.OrdinalIgnoreCase))
                     .ToArray())
        {
            startInfo.Environment.Remove(key);
        }
    }

    /// <summary>
    /// Checks run in order: a 32-byte key, a connection id, base64 decoding, decryption, JSON
    /// parsing, binding, nonce length, then nonce recording. Each failure is an
    /// InvalidOperationException, and the out parameters are assigned as soon as the buffers exist,
    /// so ExecuteAsync can zero them after later throws.
    /// </summary>
    private static GitCredentialEnvelope UnsealAndValidate(
        GitOperationRequest request, string remote, string cwd, GitOperationAuthority authority,
        out byte[] sealedBytes, out byte[] plaintext)
    {
        if (authority?.MachineExchangePrivateKey is not { Length: 32 })
            throw new InvalidOperationException("This machine cannot accept provider credentials.");
        if (string.IsNullOrWhiteSpace(request.ConnectionId))
            throw new InvalidOperationException("The selected Git connection is missing.");

        try
        {
            sealedBytes = Base64Codec.Decode(request.SealedCredential!);
        }
        catch
        {
            throw new InvalidOperationException("The sealed Git credential is invalid.");
        }

        // A null result means the box did not open with this machine's private key.
        plaintext = NaClCrypto.DecryptFromPublicKey(sealedBytes, authority.MachineExchangePrivateKey)
            ?? throw new InvalidOperationException("The Git credential was not sealed to this machine.");
        var value = JsonSerializer.Deserialize<GitCredentialEnvelope>(plaintext, JsonOptions)
            ?? throw new InvalidOperationException("The sealed Git credential is invalid.");

        // One timestamp serves both the binding window and the nonce purge.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!IsCredentialEnvelopeBound(request, value, authority, cwd, remote, now))
            throw new InvalidOperationException("The Git credential binding is invalid or expired.");
        var nonce = value.Nonce ?? throw new InvalidOperationException("The Git credential nonce is missing.");
        if (nonce.Length == 0 || nonce.Length > 128)
            throw new InvalidOperationException("The Git credential nonce is invalid.");
        PurgeNonces(now);
        // The nonce is recorded only after every other check passes; TryAdd returns false for a
        // nonce already present, which rejects a replayed envelope.
        if (!UsedNonces.TryAdd(nonce, value.ExpiresAtMs))
            throw new InvalidOperationException("The Git credential has already been used.");
        return value;
    }

    /// <summary>
    /// Drops nonces whose expiry is at or before now, keeping the dictionary bounded by live
    /// envelopes.
    /// </summary>
    private static void PurgeNonces(long now)
    {
        foreach (var entry in UsedNonces)
        {
            if (entry.Value <= now)
                UsedNonces.TryRemove(entry.Key, out _);
        }
    }

    /// <summary>
    /// Every string is compared ordinally except the path, which ignores case on Windows;
    /// RepositoryUrl is compared with the raw request string, not the parsed form. With now =
    /// 1,000,000, ExpiresAtMs must fall in (1,000,000, 1,180,000]. The remote must be HTTPS.
    /// </summary>
    internal static bool IsCredentialEnvelopeBound(
        GitOperationRequest request, GitCredentialEnvelope value, GitOperationAuthority authority,
        string cwd, string remote, long now)
    {
        return string.Equals(value.AccountId, authority.AccountId, StringComparison.Ordinal)
            && string.Equals(value.MachineId, authority.MachineId, StringComparison.Ordinal)
            && string.Equals(value.ConnectionId, request.ConnectionId, StringComparison.Ordinal)
            && string.Equals(value.Operation, request.Operation, StringComparison.Ordinal)
            && string.Equals(Path.GetFullPath(value.Cwd ?? string.Empty), cwd, PathComparison)
            && string.Equals(value.RepositoryUrl, request.RepositoryUrl, StringComparison.Ordinal)
            && string.Equals(value.ExecutionEnvironmentId, request.ExecutionEnvironmentId, StringComparison.Ordinal)
            && value.ExpiresAtMs > now
            && value.ExpiresAtMs <= now + (long)TimeSpan.FromMinutes(3).TotalMilliseconds
            && !string.IsNullOrWhiteSpace(value.Nonce) && value.Nonce.Length <= 128
            && !string.IsNullOrWhiteSpace(value.Username)
            && !string.IsNullOrWhiteSpace(value.Password)
            && CredentialFreeRemoteUrl.IsHttps(remote);
    }

    /// <summary>
    /// When no error text is given, the code doubles as the error text.
    /// </summary>
    private static GitOperationResponse Failure(string code, string? error = null)
        => new(false, null, null, error ?? code, code);

    private static StringComparison PathComparison => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    /// <summary>
    /// Deserialized from the decrypted JSON; every field except the nonce, username and password is
    /// compared against the request, the authority or the resolved path.
    /// </summary>
    internal sealed record GitCredentialEnvelope(
        string AccountId,
        string MachineId,
        string ConnectionId,
        string Operation,
        string Cwd,
        string RepositoryUrl,
        string ExecutionEnvironmentId,
        string Nonce,
        long ExpiresAtMs,
        string Username,
        string Password);
}
