/*
 * Registers the daemon's shared RPC surface on an RpcHandlerManager: shell and argv command
 * execution, file and directory operations, ripgrep, git status and diff, git operations, file
 * watching, pseudo-terminals and a network proxy fetch. Path-taking handlers pass each path
 * through PathSecurity.Validate against the working directory, with the boundary enforced unless
 * the caller allows outside access. Most handlers turn exceptions into failed response payloads
 * instead of throwing. Commands go through one IShellCommandExecutor, which is the sandbox when
 * one is given and the host executor otherwise. Install returns a lifetime object that owns the
 * file-watch and PTY hubs it created, so callers must keep it and dispose it at teardown.
 */
using Dramenex.CodeAgent;
using Dramenex.Wire;
using Dramenex.Daemon.Rpc;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Daemon-side RPC handlers shared by the native hosts.
/// Each handler validates inputs against the configured working directory and
/// maps results, including failures, to its response payload.
/// </summary>
public static class CommonRpcHandlers
{
    /// <summary>
    /// Upper bound, in characters, on a git.diff patch returned to the caller; a longer stdout is
    /// reported as git_diff_output_limit_exceeded instead of being sent.
    /// </summary>
    private const int MaxGitDiffCharacters = 1_048_576;
    /// <summary>
    /// Prefix searched for in captured output to recognise that the executor cut a stream;
    /// IsCapturedOutputTruncated pairs it with a trailing " MiB]".
    /// </summary>
    private const string CommandOutputTruncatedMarker = "[output truncated at ";
    /// <summary>
    /// Applies separately to each of the two git processes git.diff runs, so one request can take
    /// up to about twice this long.
    /// </summary>
    private static readonly TimeSpan GitDiffTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Node program run with node -e in the target directory by RunGitSnapshotAsync. It runs git
    /// status, diff numstat, branch and log, base64-encodes each stream so binary or non-UTF-8
    /// output survives JSON, and writes one JSON object to stdout. Status paths are rewritten
    /// relative to the subdirectory prefix, so with prefix "src" the entry "?? src/a.txt" becomes
    /// "?? a.txt". Up to 100 untracked files that pass the relative-path check get a --no-index
    /// numstat against /dev/null. If rev-parse fails, its own result is returned as the status, so
    /// the snapshot reports failure.
    /// </summary>
    private const string GitSnapshotScript = """
const { spawnSync } = require('node:child_process');
const maxBuffer = 16 * 1024 * 1024;
const encoded = value => Buffer.isBuffer(value) ? value.toString('base64') : '';
const run = (args, timeoutMs) => {
  const result = spawnSync('git', args, { encoding: null, timeout: timeoutMs, maxBuffer });
  const timedOut = result.error && result.error.code === 'ETIMEDOUT';
  return {
    ok: result.status === 0,
    exitCode: Number.isInteger(result.status) ? result.status : -1,
    stdoutBase64: encoded(result.stdout),
    stderrBase64: encoded(result.stderr),
    timedOut: !!timedOut,
    cancelled: false,
    error: result.error ? String(result.error.message || result.error) : (result.status === 0 ? null : 'git_failed'),
  };
};
const decode = value => Buffer.from(value.stdoutBase64 || '', 'base64').toString('utf8');
const prefixResult = run(['rev-parse', '--show-prefix'], 5000);
const relativePath = (path, prefix) => {
  const normalized = String(path || '').replace(/\\/g, '/');
  const cleanPrefix = String(prefix || '').replace(/\\/g, '/').replace(/^\/+|\/+$/g, '');
  return cleanPrefix && normalized.startsWith(cleanPrefix + '/')
    ? normalized.slice(cleanPrefix.length + 1)
    : normalized;
};
const relativeStatus = (command, prefix) => {
  if (!command.ok || !prefix) return command;
  const stdout = decode(command).split('\0').map(entry => {
    if (!entry || entry.startsWith('## ')) return entry;
    if (entry.length >= 3 && entry[2] === ' ') {
      return entry.slice(0, 3) + relativePath(entry.slice(3), prefix);
    }
    return relativePath(entry, prefix);
  }).join('\0');
  return { ...command, stdoutBase64: Buffer.from(stdout, 'utf8').toString('base64') };
};
const prefix = prefixResult.ok ? decode(prefixResult).trim() : '';
const status = prefixResult.ok
  ? relativeStatus(run(['status', '--porcelain=v1', '-z', '--branch', '--untracked-files=all', '--', '.'], 10000), prefix)
  : prefixResult;
const numstat = run(['diff', '--relative', '--numstat', '-z', 'HEAD', '--', '.'], 10000);
const branches = run(['branch', '--format=%(refname:short)%00%(HEAD)'], 10000);
const log = run(['log', '-n', '100', '--pretty=format:%H%x00%h%x00%s%x00%an%x00%ar%x00'], 10000);
const untrackedNumstat = {};
if (status.ok) {
  const safe = path => !!path
    && !path.startsWith('/')
    && !/^[A-Za-z]:/.test(path)
    && !path.split(/[\\/]/).includes('..');
  const paths = decode(status)
    .split('\0')
    .filter(entry => entry.startsWith('?? ') && entry.length > 3)
    .map(entry => entry.slice(3))
    .filter(safe)
    .slice(0, 100);
  for (const path of paths) {
    const diff = run(['diff', '--no-index', '--numstat', '-z', '--', '/dev/null', path], 5000);
    if (diff.stdoutBase64) untrackedNumstat[path] = diff.stdoutBase64;
  }
}
process.stdout.write(JSON.stringify({ status, numstat, branches, log, untrackedNumstat }));
""";

    /// <summary>
    /// Convenience overload that keeps the boundary enforced, so validated paths must resolve
    /// inside workingDirectory.
    /// </summary>
    public static IDisposable Install(RpcHandlerManager rpc, string workingDirectory, ILogger logger) =>
        Install(rpc, workingDirectory, allowOutsideWorkingDirectory: false, logger);

    /// <summary>
    /// Adds the boundary choice; with no change callback, file-system events go to the no-op sink
    /// the full overload installs.
    /// </summary>
    public static IDisposable Install(RpcHandlerManager rpc, string workingDirectory, bool allowOutsideWorkingDirectory, ILogger logger) =>
        Install(rpc, workingDirectory, allowOutsideWorkingDirectory, logger, null);

    /// <summary>
    /// Adds the file-change callback; PTY events go to a no-op sink.
    /// </summary>
    public static IDisposable Install(RpcHandlerManager rpc, string workingDirectory, bool allowOutsideWorkingDirectory, ILogger logger, Action<FileSystemChangeEvent>? onFileSystemChange) =>
        Install(rpc, workingDirectory, allowOutsideWorkingDirectory, logger, onFileSystemChange, null);

    /// <summary>
    /// Full overload. A non-null sandbox replaces the host executor for every command-running
    /// handler, is also handed to pty.start, and reaches git.operation as a flag;
    /// gitOperationAuthority is passed through unchanged.
    /// </summary>
    public static IDisposable Install(RpcHandlerManager rpc, string workingDirectory, bool allowOutsideWorkingDirectory, ILogger logger, Action<FileSystemChangeEvent>? onFileSystemChange, Action<PtyEvent>? onPtyEvent, ISandboxCommandExecutor? sandbox = null, GitOperationAuthority? gitOperationAuthority = null)
    {
        ArgumentNullException.ThrowIfNull(rpc);
        ArgumentNullException.ThrowIfNull(workingDirectory);
        ArgumentNullException.ThrowIfNull(logger);
        // Derived once and captured by every handler closure, so all handlers of one installation
        // share the same boundary rule.
        bool enforceBoundary = !allowOutsideWorkingDirectory;
        // Both hubs are created per installation and owned by the returned lifetime; null
        // callbacks become no-ops so the hubs can invoke them unconditionally.
        var fileWatchHub = new FileSystemWatchHub(workingDirectory, enforceBoundary, onFileSystemChange ?? (_ => { }), logger);
        var ptyHub = new PtyHub(logger, onPtyEvent ?? (_ => { }));
        // The cast gives the two ?? operands a common type, which requires ISandboxCommandExecutor
        // to convert to IShellCommandExecutor.
        var shellCommandExecutor = sandbox ?? (IShellCommandExecutor)HostShellCommandExecutor.Instance;

        // bash takes either Command, run by the platform shell, or Argv, run directly, but never
        // both; see HandleBashAsync.
        rpc.RegisterHandler<BashRequest, BashResponse>(
            "bash",
            (req, ct) => HandleBashAsync(req, workingDirectory, enforceBoundary, shellCommandExecutor, logger, ct));

        // command.run reuses the bash path and adds a wall-clock duration measured here, which
        // includes path validation as well as process time.
        rpc.RegisterHandler<CommandRunRequest, CommandRunResponse>(
            "command.run",
            async (req, ct) =>
            {
                var started = System.Diagnostics.Stopwatch.StartNew();
                var response = await HandleBashAsync(req.ToBashRequest(), workingDirectory, enforceBoundary, shellCommandExecutor, logger, ct).ConfigureAwait(false);
                return CommandRunResponse.From(response, started.ElapsedMilliseconds);
            });

        rpc.RegisterHandler<ReadFileRequest, ReadFileResponse>(
            "readFile",
            (req, ct) => HandleReadFileAsync(req, workingDirectory, enforceBoundary, logger, ct));

        // Registered with the same handler and the same boundary flag as readFile, so both names
        // behave identically in this installation.
        rpc.RegisterHandler<ReadFileRequest, ReadFileResponse>(
            "readFileUnsafe",
            (req, ct) => HandleReadFileAsync(req, workingDirectory, enforceBoundary, logger, ct));

        rpc.RegisterHandler<WriteFileRequest, WriteFileResponse>(
            "writeFile",
            (req, ct) => HandleWriteFileAsync(req, workingDirectory, enforceBoundary, logger, ct));

        rpc.RegisterHandler<ListDirectoryRequest, ListDirectoryResponse>(
            "listDirectory",
            (req, ct) => HandleListDirectoryAsync(req, workingDirectory, enforceBoundary, logger, ct));

        rpc.RegisterHandler<CreateDirectoryRequest, CreateDirectoryResponse>(
            "createDirectory",
            (req, ct) => HandleCreateDirectoryAsync(req, workingDirectory, enforceBoundary, logger, ct));

        rpc.RegisterHandler<DeletePathRequest, DeletePathResponse>(
            "deletePath",
            (req, ct) => HandleDeletePathAsync(req, workingDirectory, enforceBoundary, logger, ct));

        rpc.RegisterHandler<RenamePathRequest, RenamePathResponse>(
            "renamePath",
            (req, ct) => HandleRenamePathAsync(req, workingDirectory, enforceBoundary, logger, ct));

        rpc.RegisterHandler<CopyPathRequest, CopyPathResponse>(
            "copyPath",
            (req, ct) => HandleCopyPathAsync(req, workingDirectory, enforceBoundary, logger, ct));

        rpc.RegisterHandler<StatPathRequest, StatPathResponse>(
            "statPath",
            (req, ct) => HandleStatPathAsync(req, workingDirectory, enforceBoundary, logger, ct));

        rpc.RegisterHandler<GetDirectoryTreeRequest, GetDirectoryTreeResponse>(
            "getDirectoryTree",
            (req, ct) => HandleDirectoryTreeAsync(req, workingDirectory, enforceBoundary, logger, ct));

        // Only the working directory is validated; req.Args reach rg unchanged.
        rpc.RegisterHandler<RipgrepRequest, RipgrepResponse>(
            "ripgrep",
            (req, ct) => HandleRipgrepAsync(req, workingDirectory, enforceBoundary, shellCommandExecutor, logger, ct));

        rpc.RegisterHandler<GitStatusRequest, GitStatusResponse>(
            "git.status",
            (req, ct) => HandleGitStatusAsync(req, workingDirectory, enforceBoundary, shellCommandExecutor, logger, ct));

        rpc.RegisterHandler<GitDiffRequest, GitDiffResponse>(
            "git.diff",
            (req, ct) => HandleGitDiffAsync(req, workingDirectory, enforceBoundary, shellCommandExecutor, logger, ct));

        // The sandbox argument is reduced to a flag telling GitOperationRpc whether commands run
        // sandboxed.
        rpc.RegisterHandler<GitOperationRequest, GitOperationResponse>(
            "git.operation",
            (req, ct) => GitOperationRpc.HandleAsync(req, workingDirectory, enforceBoundary, shellCommandExecutor, gitOperationAuthority, sandbox is not null, logger, ct));

        // Watch and unwatch are synchronous on the hub and ignore the cancellation token.
        rpc.RegisterHandler<FileWatchRequest, FileWatchResponse>(
            "fs.watch",
            (req, _) => Task.FromResult(fileWatchHub.Watch(req)));

        rpc.RegisterHandler<FileUnwatchRequest, FileUnwatchResponse>(
            "fs.unwatch",
            (req, _) => Task.FromResult(fileWatchHub.Unwatch(req)));

        // pty.start is the only PTY call that receives the working directory, boundary and
        // sandbox; write, resize, kill and cleanup go straight to the hub.
        rpc.RegisterHandler<PtyStartRequest, PtyStartResponse>(
            "pty.start",
            (req, ct) => ptyHub.StartAsync(req, workingDirectory, enforceBoundary, ct, sandbox));

        rpc.RegisterHandler<PtyWriteRequest, PtyAckResponse>(
            "pty.write",
            (req, ct) => ptyHub.WriteAsync(req, ct));

        rpc.RegisterHandler<PtyResizeRequest, PtyAckResponse>(
            "pty.resize",
            (req, ct) => ptyHub.ResizeAsync(req, ct));

        rpc.RegisterHandler<PtyKillRequest, PtyAckResponse>(
            "pty.kill",
            (req, ct) => ptyHub.KillAsync(req, ct));

        rpc.RegisterHandler<PtyCleanupRequest, PtyCleanupResponse>(
            "pty.cleanup",
            (req, ct) => ptyHub.CleanupAsync(req, ct));

        // Uses neither the working directory nor the boundary; it goes through a static service
        // with no per-installation state.
        rpc.RegisterHandler<Net.NetProxyFetchRequest, Net.NetProxyFetchResponse>(
            "net.proxy.fetch",
            (req, ct) => Net.NetProxyService.FetchAsync(req, ct));

        // Disposing this releases the hubs only; the registrations made above are not removed by
        // it.
        return new CommonRpcHandlerLifetime(fileWatchHub, ptyHub);
    }

    /// <summary>
    /// Disposes the two hubs at most once, even when Dispose is called repeatedly or from several
    /// threads.
    /// </summary>
    private sealed class CommonRpcHandlerLifetime : IDisposable
    {
        private readonly FileSystemWatchHub _fileWatchHub;
        private readonly PtyHub _ptyHub;
        /// <summary>
        /// 0 while live, 1 once disposed; changed only through Interlocked.Exchange.
        /// </summary>
        private int _disposed;

        public CommonRpcHandlerLifetime(FileSystemWatchHub fileWatchHub, PtyHub ptyHub)
        {
            _fileWatchHub = fileWatchHub;
            _ptyHub = ptyHub;
        }

        public void Dispose()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and goes on to
            // dispose.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // File watchers are disposed before PTYs; if this call throws, the PTY hub is left
            // undisposed and, with the flag already set, a second Dispose does nothing.
            _fileWatchHub.Dispose();
            _ptyHub.Dispose();
        }
    }

    /// <summary>
    /// Resolves the working directory, then runs either the argv form or the shell-command form and
    /// folds the result, timeout, cancellation or exception into a BashResponse. A Cwd of "/" or
    /// empty means the installation's working directory, not the filesystem root.
    /// </summary>
    private static async Task<BashResponse> HandleBashAsync(
        BashRequest req,
        string workingDirectory,
        bool enforceBoundary,
        IShellCommandExecutor shellCommandExecutor,
        ILogger logger,
        CancellationToken ct)
    {
        string? cwd;
        // "/" is excluded here so it is never validated as a real path; it is mapped to
        // workingDirectory below.
        if (!string.IsNullOrEmpty(req.Cwd) && req.Cwd != "/")
        {
            var cwdResult = PathSecurity.Validate(req.Cwd, workingDirectory, enforceBoundary);
            if (!cwdResult.IsValid)
            {
                return new BashResponse(false, Error: cwdResult.Error);
            }
            // Keeps the resolved form so the executor receives the validated path, not the text
            // the client sent.
            req = req with { Cwd = cwdResult.ResolvedPath };
        }

        // Example: Cwd null, "" or "/" gives workingDirectory; Cwd "sub" gives whatever
        // PathSecurity resolved it to above.
        cwd = req.Cwd == "/" || string.IsNullOrWhiteSpace(req.Cwd)
            ? workingDirectory
            : req.Cwd;
        // The timeout is in milliseconds and defaults to 30 seconds when the client sends none.
        TimeSpan timeout = TimeSpan.FromMilliseconds(req.Timeout ?? 30_000);
        // Blank arguments are dropped and the rest trimmed, so [" ls ", "", "-a"] becomes ["ls",
        // "-a"]; an argv that is entirely blank counts as absent.
        var argv = req.Argv?
            .Where(argument => !string.IsNullOrWhiteSpace(argument))
            .Select(argument => argument.Trim())
            .ToArray();

        // Argv and Command are mutually exclusive; a non-blank value for both is rejected before
        // anything runs.
        if (argv is { Length: > 0 } && !string.IsNullOrWhiteSpace(req.Command))
        {
            return new BashResponse(false, Error: "command_and_argv_exclusive");
        }

        // argv[0] is the program and the rest its arguments, so no shell parsing or dialect check
        // applies on this path.
        if (argv is { Length: > 0 })
        {
            try
            {
                var argvResult = await shellCommandExecutor.ExecuteCommandAsync(
                    argv[0],
                    argv.Skip(1).ToArray(),
                    cwd,
                    timeout,
                    ct).ConfigureAwait(false);
                return ToBashResponse(argvResult, timeout);
            }
            catch (Exception ex)
            {
                // Any exception here, cancellation included, becomes a failure with the exception
                // message; this form has no separate cancelled response.
                logger.LogDebug(ex, "bash argv RPC failed.");
                return new BashResponse(false, Error: ex.Message);
            }
        }

        // Reached only when argv was null or entirely blank.
        if (string.IsNullOrWhiteSpace(req.Command))
        {
            return new BashResponse(false, Error: "command_required");
        }

        // The default dialect follows the host OS: cmd on Windows, posix elsewhere.
        string shellDialect = string.IsNullOrWhiteSpace(req.ShellDialect)
            ? OperatingSystem.IsWindows() ? "cmd" : "posix"
            : req.ShellDialect.Trim();
        // Only the dialect native to the host is accepted, posix off Windows and cmd on Windows;
        // any other value, or the other platform's dialect, gives unsupported_dialect.
        if (shellDialect is not "posix" and not "cmd")
        {
            return new BashResponse(false, Error: "unsupported_dialect");
        }
        if (OperatingSystem.IsWindows() && shellDialect is "posix")
        {
            return new BashResponse(false, Error: "unsupported_dialect");
        }
        if (!OperatingSystem.IsWindows() && shellDialect is "cmd")
        {
            return new BashResponse(false, Error: "unsupported_dialect");
        }

        try
        {
            // The dialect is only checked, not passed on; the executor decides which shell runs
            // the command.
            ShellCommandResult result = await shellCommandExecutor.ExecuteShellCommandAsync(
                req.Command,
                cwd,
                timeout,
                ct).ConfigureAwait(false);
            return ToBashResponse(result, timeout);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through this call's token gets the cancelled response
            // with exit code -1; an OperationCanceledException from another source falls to the
            // generic catch.
            return new BashResponse(false, default, default, -1, "Command cancelled; process tree killed.", null, true, true);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "bash RPC failed.");
            // Other failures carry the message in both Error and Stderr with exit code 1, so
            // clients reading either field see it.
            return new BashResponse(false, Error: ex.Message, ExitCode: 1, Stderr: ex.Message);
        }
    }

    /// <summary>
    /// Success needs exit code 0 and neither timeout nor cancellation. Example: a 30000 ms timeout
    /// yields "Command timed out after 30000 ms; process tree killed.". The final field is TimedOut
    /// OR Cancelled.
    /// </summary>
    private static BashResponse ToBashResponse(ShellCommandResult result, TimeSpan timeout) =>
        new(result.ExitCode == 0 && !result.TimedOut && !result.Cancelled,
            result.Stdout,
            result.Stderr,
            result.ExitCode,
            result.TimedOut ? $"Command timed out after {(int)timeout.TotalMilliseconds} ms; process tree killed." :
            result.Cancelled ? "Command cancelled; process tree killed." : null,
            result.TimedOut,
            result.Cancelled,
            result.TimedOut || result.Cancelled);

    /// <summary>
    /// Reads the whole file and returns it base64-encoded with its byte length and last write time
    /// in Unix milliseconds. Both branches differ only in the boundary argument handed to
    /// PathSecurity.Validate, which is the installation's enforceBoundary.
    /// </summary>
    private static async Task<ReadFileResponse> HandleReadFileAsync(
        ReadFileRequest req,
        string workingDirectory,
        bool scoped,
        ILogger logger,
        CancellationToken ct)
    {
        string resolved;
        if (scoped)
        {
            var v = PathSecurity.Validate(req.Path, workingDirectory, true);
            if (!v.IsValid) return new ReadFileResponse(false, Error: v.Error);
            resolved = v.ResolvedPath!;
        }
        else
        {
            var userResult = PathSecurity.Validate(req.Path, workingDirectory, false);
            if (!userResult.IsValid) return new ReadFileResponse(false, Error: userResult.Error);
            resolved = userResult.ResolvedPath!;
        }

        try
        {
            // The entire file is loaded at once, and its base64 text is about four thirds of its
            // byte size.
            byte[] bytes = await File.ReadAllBytesAsync(resolved, ct).ConfigureAwait(false);
            return new ReadFileResponse(
                Success: true,
                Content: Convert.ToBase64String(bytes),
                Size: bytes.Length,
                ModifiedAt: new DateTimeOffset(File.GetLastWriteTimeUtc(resolved)).ToUnixTimeMilliseconds());
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "readFile RPC failed for {Path}.", resolved);
            return new ReadFileResponse(false, Error: ex.Message);
        }
    }

    /// <summary>
    /// Writes base64 content to a validated path, creating parent directories, with an optional
    /// optimistic check against ExpectedHash. Returns the lowercase hex SHA-256 of the written
    /// bytes, which a client can send back as ExpectedHash on its next write.
    /// </summary>
    private static async Task<WriteFileResponse> HandleWriteFileAsync(
        WriteFileRequest req,
        string workingDirectory,
        bool enforceBoundary,
        ILogger logger,
        CancellationToken ct)
    {
        var pathResult = PathSecurity.Validate(req.Path, workingDirectory, enforceBoundary);
        if (!pathResult.IsValid) return new WriteFileResponse(false, Error: pathResult.Error);

        string resolved = pathResult.ResolvedPath!;
        try
        {
            // A null ExpectedHash skips the check; a zero-length one requires that no file exists
            // yet; any other value must equal the current content's SHA-256, compared
            // case-insensitively.
            if (req.ExpectedHash is { } expected)
            {
                if (expected.Length == 0)
                {
                    if (File.Exists(resolved))
                    {
                        return new WriteFileResponse(false, Error: "File already exists but was expected to be new");
                    }
                }
                else
                {
                    if (File.Exists(resolved))
                    {
                        // The existing file is read in full and hashed into the same lowercase hex
                        // form that the response returns as Hash.
                        var existingBytes = await File.ReadAllBytesAsync(resolved, ct).ConfigureAwait(false);
                        string existingHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(existingBytes))
                            .ToLowerInvariant();
                        if (!string.Equals(existingHash, expected, StringComparison.OrdinalIgnoreCase))
                        {
                            return new WriteFileResponse(false, Error: $"File hash mismatch. Expected: {expected}, Actual: {existingHash}");
                        }
                    }
                    else
                    {
                        return new WriteFileResponse(false, Error: "File does not exist but hash was provided");
                    }
                }
            }

            // Decoding happens after the hash check and before any directory is created, so
            // invalid base64 throws FormatException, caught below, without touching the disk.
            byte[] bytes = Convert.FromBase64String(req.Content);
            string? parent = Path.GetDirectoryName(resolved);
            if (!string.IsNullOrEmpty(parent))
            {
                // CreateDirectory does nothing for an existing directory, so writes into new
                // nested folders succeed.
                Directory.CreateDirectory(parent);
            }

            // WriteAllBytesAsync replaces the whole content of an existing file.
            await File.WriteAllBytesAsync(resolved, bytes, ct).ConfigureAwait(false);
            // The hash comes from the bytes in memory, not from rereading the file.
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
            return new WriteFileResponse(
                Success: true,
                Hash: hash,
                ModifiedAt: new DateTimeOffset(File.GetLastWriteTimeUtc(resolved)).ToUnixTimeMilliseconds(),
                Size: bytes.Length);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "writeFile RPC failed for {Path}.", resolved);
            return new WriteFileResponse(false, Error: ex.Message);
        }
    }

    /// <summary>
    /// Lists the immediate entries of a validated directory, directories first, then by name. Runs
    /// synchronously and returns an already completed task.
    /// </summary>
    private static Task<ListDirectoryResponse> HandleListDirectoryAsync(
        ListDirectoryRequest req,
        string workingDirectory,
        bool enforceBoundary,
        ILogger logger,
        CancellationToken ct)
    {
        var dirResult = PathSecurity.Validate(req.Path, workingDirectory, enforceBoundary);
        if (!dirResult.IsValid)
        {
            return Task.FromResult(new ListDirectoryResponse(false, null, dirResult.Error));
        }
        string resolved = dirResult.ResolvedPath!;

        try
        {
            var entries = new List<DirectoryEntry>();
            foreach (string entry in Directory.EnumerateFileSystemEntries(resolved))
            {
                ct.ThrowIfCancellationRequested();
                // FileInfo is built for every entry; for a directory FileInfo.Exists is false, so
                // directories are listed with Modified null while the Directory attribute still
                // marks their type.
                var info = new FileInfo(entry);
                bool isDir = (info.Attributes & FileAttributes.Directory) != 0;
                entries.Add(new DirectoryEntry(
                    Name: Path.GetFileName(entry),
                    Path: entry,
                    Type: isDir ? "directory" : (info.Exists ? "file" : "other"),
                    Size: isDir ? null : info.Length,
                    Modified: info.Exists ? new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds() : null));
            }

            // Directories come first; within each group names compare ordinally, so "Zeta" sorts
            // before "alpha".
            entries.Sort((a, b) =>
            {
                if (a.Type == "directory" && b.Type != "directory") return -1;
                if (a.Type != "directory" && b.Type == "directory") return 1;
                return string.CompareOrdinal(a.Name, b.Name);
            });
            return Task.FromResult(new ListDirectoryResponse(true, entries));
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "listDirectory RPC failed for {Path}.", resolved);
            return Task.FromResult(new ListDirectoryResponse(false, null, ex.Message));
        }
    }

    /// <summary>
    /// Checks maxDepth and the path, then builds a tree rooted at the resolved path; maxDepth 0
    /// returns only the root node, with Children null.
    /// </summary>
    private static Task<GetDirectoryTreeResponse> HandleDirectoryTreeAsync(
        GetDirectoryTreeRequest req,
        string workingDirectory,
        bool enforceBoundary,
        ILogger logger,
        CancellationToken ct)
    {
        if (req.MaxDepth < 0)
        {
            return Task.FromResult(new GetDirectoryTreeResponse(false, null, "maxDepth must be non-negative"));
        }

        var dirResult = PathSecurity.Validate(req.Path, workingDirectory, enforceBoundary);
        if (!dirResult.IsValid)
        {
            return Task.FromResult(new GetDirectoryTreeResponse(false, null, dirResult.Error));
        }
        string resolved = dirResult.ResolvedPath!;

        try
        {
            // Path.GetFileName of "/" is empty, so the root is named "/" explicitly.
            string name = resolved == "/" ? "/" : Path.GetFileName(resolved);
            TreeNode? tree = BuildTree(resolved, name, 0, req.MaxDepth, ct);
            
            if (tree is null)
            {
                // BuildTree returns null when the root is missing or its information cannot be
                // read.
                return Task.FromResult(new GetDirectoryTreeResponse(false, null, "Failed to access the specified path"));
            }
            
            return Task.FromResult(new GetDirectoryTreeResponse(true, tree));
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "getDirectoryTree RPC failed for {Path}.", resolved);
            return Task.FromResult(new GetDirectoryTreeResponse(false, null, ex.Message));
        }
    }

    /// <summary>
    /// Recursive depth-first build. Entries that vanish or whose info throws return null and are
    /// left out; symlinked children are skipped, so links are never followed. Example with maxDepth
    /// 1: the root at depth 0 lists its entries, and each child at depth 1 equals maxDepth and is
    /// returned without Children.
    /// </summary>
    private static TreeNode? BuildTree(string path, string name, int currentDepth, int maxDepth, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        
        System.IO.FileSystemInfo info;
        try
        {
            info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            // Returning null lets the parent drop entries that disappeared between enumeration and
            // inspection.
            if (!info.Exists) return null;
        }
        catch
        {
            return null;
        }

        long modifiedAt = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds();
        bool isDir = info is DirectoryInfo;
        
        var currentNode = new TreeNode(
            Name: name,
            Path: path,
            Type: isDir ? "directory" : "file",
            Size: isDir ? null : ((FileInfo)info).Length,
            Modified: modifiedAt,
            Children: null);

        // Files and nodes at the depth limit keep Children null, which differs from an empty
        // directory, whose Children is an empty list.
        if (!isDir || currentDepth >= maxDepth)
        {
            return currentNode;
        }

        var children = new List<TreeNode>();
        List<string> entries;
        try
        {
            entries = Directory.EnumerateFileSystemEntries(path).ToList();
        }
        catch (Exception ex) when (currentDepth > 0 && ex is UnauthorizedAccessException or IOException)
        {
            // An unreadable subfolder is listed without children; an unreadable root still fails.
            entries = new List<string>();
        }

        foreach (string entry in entries)
        {
            // An entry whose link status cannot be read is skipped instead of failing the whole
            // tree.
            try
            {
                var entryInfo = new FileInfo(entry);
                if (entryInfo.LinkTarget != null) continue; // Prevent following symlinks
            }
            catch { continue; }

            // Recursion depth is bounded by the request's maxDepth, not by the filesystem.
            var childNode = BuildTree(entry, Path.GetFileName(entry), currentDepth + 1, maxDepth, ct);
            if (childNode != null)
            {
                children.Add(childNode);
            }
        }

        // Same ordering as listDirectory: directories first, then ordinal by name.
        children.Sort((a, b) =>
        {
            if (a.Type == "directory" && b.Type != "directory") return -1;
            if (a.Type != "directory" && b.Type == "directory") return 1;
            return string.CompareOrdinal(a.Name, b.Name);
        });

        // The with expression keeps the node's other fields and attaches the sorted children.
        return currentNode with { Children = children };
    }

    /// <summary>
    /// Runs rg with the client's arguments in a validated directory under a 30-second timeout.
    /// Success means only that rg finished; its exit code, 1 when nothing matched, is passed
    /// through for the client to interpret.
    /// </summary>
    private static async Task<RipgrepResponse> HandleRipgrepAsync(
        RipgrepRequest req,
        string workingDirectory,
        bool enforceBoundary,
        IShellCommandExecutor shellCommandExecutor,
        ILogger logger,
        CancellationToken ct)
    {
        string? effectiveCwd = req.Cwd;
        if (!string.IsNullOrEmpty(effectiveCwd))
        {
            var cwdResult = PathSecurity.Validate(effectiveCwd, workingDirectory, enforceBoundary);
            if (!cwdResult.IsValid)
            {
                return new RipgrepResponse(false, Error: cwdResult.Error);
            }
            effectiveCwd = cwdResult.ResolvedPath;
        }
        else
        {
            effectiveCwd = workingDirectory;
        }

        // effectiveCwd is normally set by this point; the fallback covers a valid result whose
        // ResolvedPath is null.
        string resolvedCwd = effectiveCwd ?? workingDirectory;
        try
        {
            var result = await shellCommandExecutor.ExecuteCommandAsync("rg", req.Args ?? Array.Empty<string>(), resolvedCwd, TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
            bool success = !result.TimedOut && !result.Cancelled;
            return new RipgrepResponse(success, result.ExitCode, result.Stdout, result.Stderr, result.TimedOut ? "ripgrep timed out" : null);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "ripgrep RPC failed.");
            return new RipgrepResponse(false, Error: ex.Message);
        }
    }

    /// <summary>
    /// Creates one new directory directly under a validated parent. The name must be a single
    /// segment: not blank, "." or "..", with no separator or invalid file-name character. Example:
    /// "docs" is accepted, while "a/b" and ".." give invalid_directory_name.
    /// </summary>
    private static Task<CreateDirectoryResponse> HandleCreateDirectoryAsync(
        CreateDirectoryRequest req,
        string workingDirectory,
        bool enforceBoundary,
        ILogger logger,
        CancellationToken ct)
    {
        // The cancellation check sits outside the try, so it propagates as an exception instead of
        // an error payload; the same holds in the delete, rename, copy and stat handlers.
        ct.ThrowIfCancellationRequested();
        string? name = req.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name) ||
            name == "." ||
            name == ".." ||
            name.Contains('/') ||
            name.Contains('\\') ||
            !string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal) ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return Task.FromResult(new CreateDirectoryResponse(false, null, "invalid_directory_name"));
        }

        var parentResult = PathSecurity.Validate(req.ParentPath, workingDirectory, enforceBoundary);
        if (!parentResult.IsValid || string.IsNullOrWhiteSpace(parentResult.ResolvedPath))
        {
            return Task.FromResult(new CreateDirectoryResponse(false, null, parentResult.Error));
        }

        // The combined path is validated again so the boundary check applies to the final target,
        // not only to the parent.
        var targetResult = PathSecurity.Validate(Path.Combine(parentResult.ResolvedPath, name), workingDirectory, enforceBoundary);
        if (!targetResult.IsValid || string.IsNullOrWhiteSpace(targetResult.ResolvedPath))
        {
            return Task.FromResult(new CreateDirectoryResponse(false, null, targetResult.Error));
        }

        try
        {
            // An existing file or directory with that name is refused, whereas
            // Directory.CreateDirectory alone would accept an existing directory.
            if (File.Exists(targetResult.ResolvedPath) || Directory.Exists(targetResult.ResolvedPath))
            {
                return Task.FromResult(new CreateDirectoryResponse(false, null, "path_already_exists"));
            }
            Directory.CreateDirectory(targetResult.ResolvedPath);
            return Task.FromResult(new CreateDirectoryResponse(true, targetResult.ResolvedPath, null));
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "createDirectory RPC failed for {Path}.", targetResult.ResolvedPath);
            return Task.FromResult(new CreateDirectoryResponse(false, null, ex.Message));
        }
    }

    /// <summary>
    /// Deletes a file, or a directory with all its contents, at a validated path.
    /// </summary>
    private static Task<DeletePathResponse> HandleDeletePathAsync(
        DeletePathRequest req,
        string workingDirectory,
        bool enforceBoundary,
        ILogger logger,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var pathResult = PathSecurity.Validate(req.Path, workingDirectory, enforceBoundary);
        if (!pathResult.IsValid || string.IsNullOrWhiteSpace(pathResult.ResolvedPath))
        {
            // Falls back to path_invalid when validation fails without error text or resolves to a
            // blank path.
            return Task.FromResult(new DeletePathResponse(false, null, pathResult.Error ?? "path_invalid"));
        }

        try
        {
            // Directories are checked first; the recursive delete removes the whole subtree.
            if (Directory.Exists(pathResult.ResolvedPath))
            {
                Directory.Delete(pathResult.ResolvedPath, recursive: true);
            }
            else if (File.Exists(pathResult.ResolvedPath))
            {
                File.Delete(pathResult.ResolvedPath);
            }
            else
            {
                return Task.FromResult(new DeletePathResponse(false, null, "path_not_found"));
            }

            return Task.FromResult(new DeletePathResponse(true, pathResult.ResolvedPath, null));
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "deletePath RPC failed for {Path}.", pathResult.ResolvedPath);
            return Task.FromResult(new DeletePathResponse(false, null, ex.Message));
        }
    }

    /// <summary>
    /// Moves a file or directory to a new validated path. Both paths are validated before either is
    /// used, and the source error is reported first when both fail. An existing destination is
    /// refused rather than overwritten.
    /// </summary>
    private static Task<RenamePathResponse> HandleRenamePathAsync(
        RenamePathRequest req,
        string workingDirectory,
        bool enforceBoundary,
        ILogger logger,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var fromResult = PathSecurity.Validate(req.FromPath, workingDirectory, enforceBoundary);
        var toResult = PathSecurity.Validate(req.ToPath, workingDirectory, enforceBoundary);
        if (!fromResult.IsValid || string.IsNullOrWhiteSpace(fromResult.ResolvedPath))
        {
            return Task.FromResult(new RenamePathResponse(false, null, fromResult.Error ?? "path_invalid"));
        }

        if (!toResult.IsValid || string.IsNullOrWhiteSpace(toResult.ResolvedPath))
        {
            return Task.FromResult(new RenamePathResponse(false, null, toResult.Error ?? "path_invalid"));
        }

        try
        {
            if (File.Exists(toResult.ResolvedPath) || Directory.Exists(toResult.ResolvedPath))
            {
                return Task.FromResult(new RenamePathResponse(false, null, "path_already_exists"));
            }
            // Directory.Move and File.Move do not create a missing destination parent, so that
            // case throws and is returned as the exception message.
            if (Directory.Exists(fromResult.ResolvedPath))
            {
                Directory.Move(fromResult.ResolvedPath, toResult.ResolvedPath);
            }
            else if (File.Exists(fromResult.ResolvedPath))
            {
                File.Move(fromResult.ResolvedPath, toResult.ResolvedPath);
            }
            else
            {
                return Task.FromResult(new RenamePathResponse(false, null, "path_not_found"));
            }

            return Task.FromResult(new RenamePathResponse(true, toResult.ResolvedPath, null));
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "renamePath RPC failed for {From} -> {To}.", fromResult.ResolvedPath, toResult.ResolvedPath);
            return Task.FromResult(new RenamePathResponse(false, null, ex.Message));
        }
    }

    /// <summary>
    /// Copies a file or an entire directory tree to a destination that must not exist yet; unlike
    /// rename, a file copy first creates the destination's parent directories.
    /// </summary>
    private static Task<CopyPathResponse> HandleCopyPathAsync(
        CopyPathRequest req,
        string workingDirectory,
        bool enforceBoundary,
        ILogger logger,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var fromResult = PathSecurity.Validate(req.FromPath, workingDirectory, enforceBoundary);
        var toResult = PathSecurity.Validate(req.ToPath, workingDirectory, enforceBoundary);
        if (!fromResult.IsValid || string.IsNullOrWhiteSpace(fromResult.ResolvedPath))
        {
            return Task.FromResult(new CopyPathResponse(false, null, fromResult.Error ?? "path_invalid"));
        }

        if (!toResult.IsValid || string.IsNullOrWhiteSpace(toResult.ResolvedPath))
        {
            return Task.FromResult(new CopyPathResponse(false, null, toResult.Error ?? "path_invalid"));
        }

        try
        {
            if (File.Exists(toResult.ResolvedPath) || Directory.Exists(toResult.ResolvedPath))
            {
                return Task.FromResult(new CopyPathResponse(false, null, "path_already_exists"));
            }
            if (Directory.Exists(fromResult.ResolvedPath))
            {
                CopyDirectory(fromResult.ResolvedPath, toResult.ResolvedPath);
            }
            else if (File.Exists(fromResult.ResolvedPath))
            {
                string? parent = Path.GetDirectoryName(toResult.ResolvedPath);
                if (!string.IsNullOrWhiteSpace(parent))
                {
                    Directory.CreateDirectory(parent);
                }
                File.Copy(fromResult.ResolvedPath, toResult.ResolvedPath);
            }
            else
            {
                return Task.FromResult(new CopyPathResponse(false, null, "path_not_found"));
            }

            return Task.FromResult(new CopyPathResponse(true, toResult.ResolvedPath, null));
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "copyPath RPC failed for {From} -> {To}.", fromResult.ResolvedPath, toResult.ResolvedPath);
            return Task.FromResult(new CopyPathResponse(false, null, ex.Message));
        }
    }

    /// <summary>
    /// Recursive copy: each level's files first, then its subdirectories. File.Copy does not
    /// overwrite, so a failure partway leaves the files already copied in place.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.EnumerateFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }
        foreach (string directory in Directory.EnumerateDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }

    /// <summary>
    /// Reports kind, size and last write time for a validated path; directories carry no size.
    /// </summary>
    private static Task<StatPathResponse> HandleStatPathAsync(
        StatPathRequest req,
        string workingDirectory,
        bool enforceBoundary,
        ILogger logger,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var pathResult = PathSecurity.Validate(req.Path, workingDirectory, enforceBoundary);
        if (!pathResult.IsValid || string.IsNullOrWhiteSpace(pathResult.ResolvedPath))
        {
            return Task.FromResult(new StatPathResponse(false, Error: pathResult.Error ?? "path_invalid"));
        }

        try
        {
            if (Directory.Exists(pathResult.ResolvedPath))
            {
                var dirInfo = new DirectoryInfo(pathResult.ResolvedPath);
                return Task.FromResult(new StatPathResponse(
                    Success: true,
                    Path: pathResult.ResolvedPath,
                    Kind: "directory",
                    Size: null,
                    ModifiedAt: new DateTimeOffset(dirInfo.LastWriteTimeUtc).ToUnixTimeMilliseconds()));
            }
            else if (File.Exists(pathResult.ResolvedPath))
            {
                var fileInfo = new FileInfo(pathResult.ResolvedPath);
                return Task.FromResult(new StatPathResponse(
                    Success: true,
                    Path: pathResult.ResolvedPath,
                    Kind: "file",
                    Size: fileInfo.Length,
                    ModifiedAt: new DateTimeOffset(fileInfo.LastWriteTimeUtc).ToUnixTimeMilliseconds()));
            }
            else
            {
                return Task.FromResult(new StatPathResponse(false, Error: "path_not_found"));
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "statPath RPC failed for {Path}.", pathResult.ResolvedPath);
            return Task.FromResult(new StatPathResponse(false, Error: ex.Message));
        }
    }

    /// <summary>
    /// Runs the Node snapshot script in a validated directory, where an empty Cwd means the working
    /// directory itself. Validation failures and exceptions both yield a failed response with the
    /// final flag false.
    /// </summary>
    private static async Task<GitStatusResponse> HandleGitStatusAsync(
        GitStatusRequest req,
        string workingDirectory,
        bool enforceBoundary,
        IShellCommandExecutor shellCommandExecutor,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var cwd = PathSecurity.Validate(string.IsNullOrWhiteSpace(req.Cwd) ? workingDirectory : req.Cwd, workingDirectory, enforceBoundary);
        if (!cwd.IsValid || string.IsNullOrWhiteSpace(cwd.ResolvedPath))
        {
            return new GitStatusResponse(false, null, null, null, null, null, cwd.Error, false);
        }
        try
        {
            return await RunGitSnapshotAsync(cwd.ResolvedPath, shellCommandExecutor, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "git.status RPC failed.");
            return new GitStatusResponse(false, null, null, null, null, null, ex.Message, false);
        }
    }

    /// <summary>
    /// Returns the patch for one file, against HEAD or, for untracked and newly added files,
    /// against /dev/null. It runs git status on the pathspec to choose the form, then git diff,
    /// checking each run for cancellation, timeout, exit code and output limits. A successful empty
    /// diff returns null content.
    /// </summary>
    private static async Task<GitDiffResponse> HandleGitDiffAsync(GitDiffRequest req, string workingDirectory, bool enforceBoundary, IShellCommandExecutor shellCommandExecutor, ILogger logger, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(req.Path))
        {
            return new GitDiffResponse(false, null, "path_required");
        }
        var cwd = PathSecurity.Validate(string.IsNullOrWhiteSpace(req.Cwd) ? workingDirectory : req.Cwd, workingDirectory, enforceBoundary);
        if (!cwd.IsValid || string.IsNullOrWhiteSpace(cwd.ResolvedPath))
        {
            return new GitDiffResponse(false, null, cwd.Error);
        }
        // The file is validated against the resolved cwd, so relative paths are taken from there
        // rather than from the working directory.
        var validatedPath = PathSecurity.Validate(req.Path, cwd.ResolvedPath, enforceBoundary);
        if (!validatedPath.IsValid || string.IsNullOrWhiteSpace(validatedPath.ResolvedPath))
        {
            return new GitDiffResponse(false, null, validatedPath.Error);
        }

        try
        {
            string path = validatedPath.ResolvedPath;
            // Directories are refused because the response carries a single file's patch.
            if (Directory.Exists(path))
            {
                return new GitDiffResponse(false, null, "file_path_required");
            }
            string repositoryRoot = cwd.ResolvedPath;
            // Example: repositoryRoot /repo and path /repo/src/a.cs give pathSpec "src/a.cs"; a
            // path outside the cwd gets a ".." prefix and is rejected below even when the boundary
            // is not enforced.
            string pathSpec = Path.GetRelativePath(repositoryRoot, path);
            if (OperatingSystem.IsWindows())
            {
                // Git pathspecs use forward slashes, so Windows separators are converted.
                pathSpec = pathSpec.Replace('\\', '/');
            }
            if (pathSpec == ".." || pathSpec.StartsWith("../", StringComparison.Ordinal) || pathSpec.StartsWith("..\\", StringComparison.Ordinal))
            {
                return new GitDiffResponse(false, null, "path_outside_working_directory");
            }

            // --literal-pathspecs stops git from treating characters such as * or : in the path as
            // pattern magic; --no-optional-locks and core.fsmonitor=false keep this read-only
            // query from taking the optional index lock or using the filesystem monitor.
            ShellCommandResult statusResult = await shellCommandExecutor.ExecuteCommandAsync(
                "git",
                ["--no-pager", "--no-optional-locks", "--literal-pathspecs", "-c", "core.fsmonitor=false", "status", "--porcelain=v1", "-z", "--untracked-files=all", "--", pathSpec],
                repositoryRoot,
                GitDiffTimeout,
                cancellationToken).ConfigureAwait(false);
            var statusError = GetGitDiffCommandError(statusResult, acceptExitCodeOne: false);
            if (statusError is not null)
            {
                return new GitDiffResponse(false, null, statusError);
            }
            // Output the executor cut short cannot be parsed reliably, so a truncated status is
            // reported as over the limit.
            if (IsCapturedOutputTruncated(statusResult.Stdout) || IsCapturedOutputTruncated(statusResult.Stderr))
            {
                return new GitDiffResponse(false, null, "git_diff_output_limit_exceeded");
            }
            // Porcelain v1 entries start with two status columns; "?? " marks untracked and "A" in
            // the first column a staged addition. Only the first entry is inspected. Example: "??
            // new.txt" or "A  new.txt" is an addition, " M a.cs" diffs against HEAD.
            bool isAddition = statusResult.Stdout.StartsWith("?? ", StringComparison.Ordinal)
                || (statusResult.Stdout.Length >= 2 && statusResult.Stdout[0] == 'A');
            // The file must exist on disk because the --no-index diff reads it directly.
            if (isAddition && !File.Exists(path))
            {
                return new GitDiffResponse(false, null, "file_path_required");
            }

            // Additions use --no-index against /dev/null so the whole file shows as added; other
            // files diff the work tree against HEAD with --relative so patch paths are relative to
            // the cwd. Both forms disable external diff drivers, textconv and colour, and
            // suppressBlankEmpty=false keeps the leading space on empty context lines.
            string[] arguments = isAddition
                ? ["--no-pager", "--no-optional-locks", "--literal-pathspecs", "-c", "core.fsmonitor=false", "-c", "diff.suppressBlankEmpty=false", "diff", "--patch", "--no-index", "--no-color", "--src-prefix=a/", "--dst-prefix=b/", "--no-ext-diff", "--no-textconv", "--", "/dev/null", pathSpec]
                : ["--no-pager", "--no-optional-locks", "--literal-pathspecs", "-c", "core.fsmonitor=false", "-c", "diff.suppressBlankEmpty=false", "diff", "--patch", "--relative", "--no-color", "--no-ext-diff", "--src-prefix=a/", "--dst-prefix=b/", "--no-textconv", "HEAD", "--", pathSpec];
            ShellCommandResult diffResult = await shellCommandExecutor.ExecuteCommandAsync(
                "git",
                arguments,
                repositoryRoot,
                GitDiffTimeout,
                cancellationToken).ConfigureAwait(false);
            // git diff --no-index exits 1 when the inputs differ, so exit 1 is accepted for
            // additions as long as stdout begins a patch.
            var diffError = GetGitDiffCommandError(diffResult, acceptExitCodeOne: isAddition);
            if (diffError is not null)
            {
                return new GitDiffResponse(false, null, diffError);
            }
            // Both streams are checked for truncation, and a complete patch longer than
            // MaxGitDiffCharacters is refused rather than cut.
            if (IsCapturedOutputTruncated(diffResult.Stdout)
                || IsCapturedOutputTruncated(diffResult.Stderr)
                || diffResult.Stdout.Length > MaxGitDiffCharacters)
            {
                return new GitDiffResponse(false, null, "git_diff_output_limit_exceeded");
            }
            return new GitDiffResponse(true, string.IsNullOrEmpty(diffResult.Stdout) ? null : diffResult.Stdout, null);
        }
        catch (OperationCanceledException)
        {
            // An OperationCanceledException thrown by the executor maps to the same "cancelled"
            // error as a Cancelled result.
            return new GitDiffResponse(false, null, "cancelled");
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "git.diff RPC failed for {Path}.", validatedPath.ResolvedPath);
            return new GitDiffResponse(false, null, ex.Message);
        }
    }

    /// <summary>
    /// Returns null when a git result is usable, otherwise an error string: "cancelled",
    /// "timed_out", the trimmed stderr up to 4096 characters, or git_failed_exit_N when stderr is
    /// blank. Example: exit 128 with empty stderr gives "git_failed_exit_128".
    /// </summary>
    private static string? GetGitDiffCommandError(ShellCommandResult result, bool acceptExitCodeOne)
    {
        if (result.Cancelled)
        {
            return "cancelled";
        }
        if (result.TimedOut)
        {
            return "timed_out";
        }
        string stderr = result.Stderr.Trim();
        if (result.ExitCode == 0 ||
            (acceptExitCodeOne && result.ExitCode == 1 && result.Stdout.StartsWith("diff --git ", StringComparison.Ordinal)))
        {
            return null;
        }
        if (stderr.Length > 4096)
        {
            stderr = stderr[..4096];
        }
        return string.IsNullOrWhiteSpace(stderr) ? $"git_failed_exit_{result.ExitCode}" : stderr;
    }

    /// <summary>
    /// Detects output the executor shortened: the string must be at least the limit long and,
    /// ignoring trailing whitespace, end with " MiB]" while containing the marker. The limit is
    /// 524,288 characters on native Android and 33,554,432 elsewhere; anything shorter is taken as
    /// complete without searching.
    /// </summary>
    private static bool IsCapturedOutputTruncated(string value)
    {
        int limit = RuntimeHostPlatform.IsNativeAndroid
            ? 524_288
            : 33_554_432;
        if (value.Length < limit)
        {
            return false;
        }
        string normalized = value.TrimEnd();
        return normalized.EndsWith(" MiB]", StringComparison.Ordinal)
            && normalized.LastIndexOf(CommandOutputTruncatedMarker, StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Runs the script with node -e under a 30-second timeout, deserializes its JSON and decodes
    /// each base64 field to UTF-8 text. Missing numstat, branches or log stay null, and a missing
    /// untracked map becomes empty. When the status command failed, the response keeps the decoded
    /// parts but drops the untracked map and reports the status error.
    /// </summary>
    private static async Task<GitStatusResponse> RunGitSnapshotAsync(
        string cwd,
        IShellCommandExecutor shellCommandExecutor,
        CancellationToken cancellationToken)
    {
        ShellCommandResult result;
        try
        {
            result = await shellCommandExecutor.ExecuteCommandAsync(
                "node",
                ["-e", GitSnapshotScript],
                cwd,
                TimeSpan.FromSeconds(30),
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new GitStatusResponse(false, null, null, null, null, null, "cancelled", false);
        }

        // The executor can report timeout or cancellation in its result instead of throwing, so
        // both are handled here as well as in the catch above.
        if (result.TimedOut || result.Cancelled)
        {
            return new GitStatusResponse(false, null, null, null, null, null, result.Cancelled ? "cancelled" : "timed_out", false);
        }
        // A nonzero exit from the node process itself, such as a script error, is reported with
        // its trimmed stderr.
        if (result.ExitCode != 0)
        {
            return new GitStatusResponse(false, null, null, null, null, null,
                string.IsNullOrWhiteSpace(result.Stderr) ? "git_snapshot_failed" : result.Stderr.Trim(), false);
        }

        try
        {
            // Case-insensitive matching lets the script's camelCase keys bind to the records'
            // PascalCase properties.
            var encoded = System.Text.Json.JsonSerializer.Deserialize<EncodedGitSnapshot>(result.Stdout, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Status is the only required part; without it the snapshot counts as invalid.
            if (encoded?.Status is null)
            {
                return new GitStatusResponse(false, null, null, null, null, null, "git_snapshot_invalid", false);
            }

            GitCommandResult status = DecodeGitCommand(encoded.Status);
            GitCommandResult? numstat = encoded.Numstat is null ? null : DecodeGitCommand(encoded.Numstat);
            GitCommandResult? branches = encoded.Branches is null ? null : DecodeGitCommand(encoded.Branches);
            GitCommandResult? log = encoded.Log is null ? null : DecodeGitCommand(encoded.Log);
            // The ordinal comparer keeps paths that differ only in case as separate keys.
            var untracked = (encoded.UntrackedNumstat ?? new Dictionary<string, string>())
                .ToDictionary(pair => pair.Key, pair => DecodeBase64Utf8(pair.Value), StringComparer.Ordinal);
            // Only a successful status sets the final flag and includes the untracked numstat map.
            return status.Ok
                ? new GitStatusResponse(true, status, numstat, untracked, branches, log, null, true)
                : new GitStatusResponse(false, status, numstat, null, branches, log, status.Error, false);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException)
        {
            // FormatException covers malformed base64 in any field; both cases append the parser's
            // message to the prefix.
            return new GitStatusResponse(false, null, null, null, null, null, "git_snapshot_invalid: " + ex.Message, false);
        }
    }

    /// <summary>
    /// Matches the object the script's run helper returns; the defaults let the JSON omit the flag
    /// and error fields.
    /// </summary>
    private sealed record EncodedGitCommand(
        bool Ok,
        int ExitCode,
        string StdoutBase64,
        string StderrBase64,
        bool TimedOut = false,
        bool Cancelled = false,
        string? Error = null);

    /// <summary>
    /// Top-level shape of the script's JSON; UntrackedNumstat maps a relative path to its base64
    /// numstat output.
    /// </summary>
    private sealed record EncodedGitSnapshot(
        EncodedGitCommand Status,
        EncodedGitCommand? Numstat,
        EncodedGitCommand? Branches,
        EncodedGitCommand? Log,
        IReadOnlyDictionary<string, string>? UntrackedNumstat);

    /// <summary>
    /// Turns one encoded command into the wire GitCommandResult with both streams as UTF-8 text.
    /// </summary>
    private static GitCommandResult DecodeGitCommand(EncodedGitCommand command) =>
        new(command.Ok, command.ExitCode, DecodeBase64Utf8(command.StdoutBase64), DecodeBase64Utf8(command.StderrBase64),
            command.TimedOut, command.Cancelled, command.Error);

    /// <summary>
    /// Null or empty gives an empty string; invalid base64 throws FormatException, caught in
    /// RunGitSnapshotAsync, and invalid UTF-8 bytes are replaced rather than rejected.
    /// </summary>
    private static string DecodeBase64Utf8(string value) =>
        string.IsNullOrEmpty(value) ? string.Empty : System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
}
