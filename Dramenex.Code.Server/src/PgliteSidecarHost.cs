/*
 * Records which host launched a PGlite sidecar in a JSON owner lease file, and wraps the sidecar
 * process and its HTTP owner API. Each lease operation first takes an exclusive lock on a sibling
 * ".coord" file, then refuses to go on while any ".quarantine-*" sibling remains. Deletion renames
 * the lease to a unique quarantine name and re-reads it there. It deletes the file only if the
 * receipt equals the expected one; otherwise it moves the file back. The process classes wrap
 * System.Diagnostics.Process, and the HTTP client calls the sidecar's health and stop endpoints
 * with a bearer token.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Dramenex.PlatformServices;
using static Dramenex.PlatformServices.LanvedorCellCapabilities;
using Npgsql;

namespace Dramenex.Code.Server;

/// <summary>
/// Positional record, so == and != compare every member by value; the deletion checks rely on this
/// for a field-by-field match.
/// </summary>
internal sealed record PgliteOwnerLeaseReceipt(
    string Owner,
    string Mode,
    string PgliteDir,
    string ApiUrl,
    string LaunchNonce,
    int HostPid,
    DateTimeOffset HostStartedAt,
    int? ProcessPid,
    DateTimeOffset? ProcessStartedAt,
    string? OperationId = null,
    string? MaintenanceLeaseId = null);

internal static class PgliteOwnerLeaseFiles
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, so files
    /// written here read back with the same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Upper bound on how long AcquireCoordination keeps retrying a busy ".coord" file before its
    /// IOException escapes.
    /// </summary>
    private static readonly TimeSpan CoordinationTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Passes the launch nonce, host PID and host start time to the child through environment
    /// variables. The start time goes through the same JSON options as the lease file, so it is the
    /// same ISO 8601 text the receipt stores.
    /// </summary>
    public static void ConfigureLaunchIdentity(
        ProcessStartInfo startInfo,
        PgliteOwnerLeaseReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        ArgumentNullException.ThrowIfNull(receipt);

        startInfo.Environment["LANVEDOR_PGLITE_LAUNCH_NONCE"] = receipt.LaunchNonce;
        startInfo.Environment["LANVEDOR_PGLITE_HOST_PID"] = receipt.HostPid
            .ToString(CultureInfo.InvariantCulture);
        startInfo.Environment["LANVEDOR_PGLITE_HOST_STARTED_AT"] = JsonSerializer
            .SerializeToElement(receipt.HostStartedAt, JsonOptions)
            .GetString()!;
    }

    /// <summary>
    /// Returns null only when the file is absent. Link or directory entries, a JSON null and
    /// malformed JSON all throw. It takes no coordination lock, so callers that need a consistent
    /// view hold one first.
    /// </summary>
    public static PgliteOwnerLeaseReceipt? Read(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0
            || (attributes & FileAttributes.Directory) != 0)
        {
            throw new InvalidDataException("PGlite owner lease must be a regular file.");
        }

        // Sharing ReadWrite and Delete lets this read succeed while an owner still holds the
        // stream returned by Create.
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return JsonSerializer.Deserialize<PgliteOwnerLeaseReceipt>(
                   stream,
                   JsonOptions)
               ?? throw new InvalidDataException("PGlite owner lease is empty.");
    }

    /// <summary>
    /// CreateNew makes creation fail with IOException when a lease already exists, so only one
    /// caller can become owner. The returned stream belongs to the caller and stays open after the
    /// coordination lock is released. The caller can rewrite the receipt through Write, and while
    /// it is open other handles can only read.
    /// </summary>
    public static FileStream Create(string path, PgliteOwnerLeaseReceipt receipt)
    {
        var coordination = AcquireCoordination(path);
        // Disposing at method exit releases the lock on success and on every exception path.
        using var _ = coordination;

        ThrowIfQuarantinedLeaseExists(path);
        var stream = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.WriteThrough);
        try
        {
            Write(stream, receipt);
            return stream;
        }
        catch
        {
            try
            {
                try
                {
                    // Flushing the rest of a failed write can throw again; the handle still closes.
                    stream.Dispose();
                }
                finally
                {
                    // The coordination handle is still open and this call created the file with
                    // CreateNew, so a partly written receipt is removed without parsing it.
                    File.Delete(path);
                }
            }
            catch (Exception cleanupFailure)
                when (cleanupFailure is IOException
                          or UnauthorizedAccessException
                          or InvalidDataException)
            {
                // The stream creation failure remains the actionable diagnostic.
            }

            // Rethrows the original write failure, not any cleanup error.
            throw;
        }
    }

    /// <summary>
    /// Rewinds and truncates before serializing, so a shorter receipt leaves no bytes of a longer
    /// earlier one behind. It then appends a newline and flushes through to disk before returning.
    /// </summary>
    public static void Write(FileStream stream, PgliteOwnerLeaseReceipt receipt)
    {
        stream.Position = 0;
        stream.SetLength(0);
        JsonSerializer.Serialize(stream, receipt, JsonOptions);
        stream.WriteByte((byte)'\n');
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Matches on the launch nonce alone. The full receipt just read then becomes the exact value
    /// the quarantine step must see again, so a lease rewritten in between is kept.
    /// </summary>
    public static bool DeleteIfOwned(string path, string launchNonce)
    {
        var coordination = AcquireCoordination(path);
        using var _ = coordination;

        ThrowIfQuarantinedLeaseExists(path);
        var lease = Read(path);
        if (lease is null
            || !string.Equals(
                lease.LaunchNonce,
                launchNonce,
                StringComparison.Ordinal))
        {
            return false;
        }

        return DeleteIfExactUnderCoordination(path, lease);
    }

    /// <summary>
    /// The optional hook runs while the coordination lock is held. It runs only after the lease at
    /// the path has been confirmed equal to expected; otherwise the method returns false and the
    /// hook never runs. The quarantine step re-checks equality after the hook.
    /// </summary>
    public static bool DeleteIfExact(
        string path,
        PgliteOwnerLeaseReceipt expected,
        Action? beforeDelete = null)
    {
        var coordination = AcquireCoordination(path);
        using var _ = coordination;

        ThrowIfQuarantinedLeaseExists(path);
        if (beforeDelete is not null)
        {
            // Keep this required negative check outside production deletion so
            // it cannot become an unrelated post-read safety invariant.
            if (!LeaseAtPathMatches(path, expected))
            {
                return false;
            }

            beforeDelete();
        }

        return DeleteIfExactUnderCoordination(path, expected);
    }

    /// <summary>
    /// Read-only pre-check; it never renames or deletes anything.
    /// </summary>
    private static bool LeaseAtPathMatches(
        string path,
        PgliteOwnerLeaseReceipt expected)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        ValidateRegularFile(path);
        // An exclusive open fails with IOException while another handle, such as the owner's
        // stream from Create, has the file open. The exception propagates, so a held lease is not
        // treated as a match.
        using (new FileStream(
                   path,
                   FileMode.Open,
                   FileAccess.Read,
                   FileShare.None))
        {
            ValidateRegularFile(path);
        }

        return Read(path) == expected;
    }

    /// <summary>
    /// Example: "owner.json" is renamed to "owner.json.quarantine-" plus 32 hex digits. The renamed
    /// file is parsed and deleted only if it equals expected. On a mismatch or a parse failure it
    /// is moved back, so the file judged is exactly the one removed from the path.
    /// </summary>
    private static bool DeleteIfExactUnderCoordination(
        string path,
        PgliteOwnerLeaseReceipt expected)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        ValidateRegularFile(path);
        using (new FileStream(
                   path,
                   FileMode.Open,
                   FileAccess.Read,
                   FileShare.None))
        {
            ValidateRegularFile(path);
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var quarantine = Path.Combine(
            directory,
            Path.GetFileName(path) + ".quarantine-" + Guid.NewGuid().ToString("N"));
        // Move does not overwrite, and the fresh GUID keeps the target name unused.
        File.Move(path, quarantine);

        PgliteOwnerLeaseReceipt? moved;
        try
        {
            ValidateRegularFile(quarantine);
            using var movedStream = new FileStream(
                quarantine,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            moved = JsonSerializer
                .Deserialize<PgliteOwnerLeaseReceipt>(movedStream, JsonOptions)
                ?? throw new InvalidDataException("PGlite owner lease is empty.");
        }
        catch
        {
            // Put the unreadable receipt back before rethrowing its parse error.
            RestoreQuarantineIfPathIsFree(path, quarantine);
            throw;
        }

        if (moved != expected)
        {
            RestoreQuarantineIfPathIsFree(path, quarantine);
            return false;
        }

        File.Delete(quarantine);
        return true;
    }

    /// <summary>
    /// Moving back fails with IOException if something now occupies the original path. In that case
    /// the quarantine file stays in place, and ThrowIfQuarantinedLeaseExists blocks later Create
    /// and delete calls until it is reconciled. Other move failures propagate unwrapped.
    /// </summary>
    private static void RestoreQuarantineIfPathIsFree(
        string originalPath,
        string quarantinePath)
    {
        try
        {
            File.Move(quarantinePath, originalPath);
        }
        catch (IOException restoreFailure) when (File.Exists(originalPath))
        {
            throw new IOException(
                "PGlite owner lease changed during reconciliation; its inspected "
                + $"receipt was retained as '{quarantinePath}'.",
                restoreFailure);
        }
    }

    /// <summary>
    /// Example: "/data/owner.json" locks "/data/owner.json.coord". The file is opened with no
    /// sharing and returned; disposing it releases the lock. The file itself is never deleted. Only
    /// IOException is retried, so a rejected link or directory fails at once.
    /// </summary>
    private static FileStream AcquireCoordination(string leasePath)
    {
        var fullPath = Path.GetFullPath(leasePath);
        var directory = Path.GetDirectoryName(fullPath)
                        ?? throw new InvalidDataException(
                            "PGlite owner lease has no parent directory.");
        var coordinationPath = fullPath + ".coord";
        var deadline = DateTime.UtcNow + CoordinationTimeout;
        while (true)
        {
            try
            {
                var stream = new FileStream(
                    coordinationPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.WriteThrough);
                try
                {
                    // Checked after opening, because a plain open would follow a link to its
                    // target.
                    ValidateRegularFile(coordinationPath);
                    return stream;
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                // Retrying every 10 ms gives roughly a thousand attempts within the 10 second
                // window.
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// Any entry matching the wildcard counts, whether file or directory. A missing directory means
    /// nothing to reconcile.
    /// </summary>
    private static void ThrowIfQuarantinedLeaseExists(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);
        var pattern = Path.GetFileName(fullPath) + ".quarantine-*";
        if (Directory.Exists(directory)
            && Directory.EnumerateFileSystemEntries(directory, pattern).Any())
        {
            throw new InvalidDataException(
                "A quarantined PGlite owner lease requires reconciliation before ownership can be acquired.");
        }
    }

    /// <summary>
    /// Looks at the path's own attributes. .NET reports symbolic links as reparse points, so links
    /// are rejected along with directories.
    /// </summary>
    private static void ValidateRegularFile(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0
            || (attributes & FileAttributes.Directory) != 0)
        {
            throw new InvalidDataException(
                "PGlite owner lease metadata must be a regular file.");
        }
    }
}

/// <summary>
/// Start returns null when Process.Start does. GetById returns null when no process has that ID,
/// which Process.GetProcessById reports with ArgumentException.
/// </summary>
internal sealed class SystemCorePgliteProcessFactory : ICorePgliteProcessFactory
{
    public ICorePgliteProcessHandle? Start(ProcessStartInfo startInfo)
    {
        var process = Process.Start(startInfo);
        return process is null ? null : new SystemCorePgliteProcessHandle(process);
    }

    public ICorePgliteProcessHandle? GetById(int processId)
    {
        try
        {
            return new SystemCorePgliteProcessHandle(Process.GetProcessById(
                processId));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>
/// The handle owns the wrapped Process and disposes it in Dispose.
/// </summary>
internal sealed class SystemCorePgliteProcessHandle : ICorePgliteProcessHandle
{
    private readonly Process _process;

    public SystemCorePgliteProcessHandle(Process process)
    {
        _process = process;
    }

    public int Id => _process.Id;

    public bool HasExited => _process.HasExited;

    public int ExitCode => _process.ExitCode;

    public string ProcessName => _process.ProcessName;

    /// <summary>
    /// Process.StartTime is local time, so it is converted to UTC before it is compared with stored
    /// UTC values.
    /// </summary>
    public DateTime StartTimeUtc => _process.StartTime.ToUniversalTime();

    /// <summary>
    /// The stream readers work only if the start info redirected them.
    /// </summary>
    public TextReader StandardOutput => _process.StandardOutput;

    public TextReader StandardError => _process.StandardError;

    public Task WaitForExitAsync(CancellationToken cancellationToken)
    {
        return _process.WaitForExitAsync(cancellationToken);
    }

    public void Kill(bool entireProcessTree)
    {
        _process.Kill(entireProcessTree);
    }

    public void Dispose()
    {
        _process.Dispose();
    }
}

/// <summary>
/// Builds a new HttpClient for each call, with a 2 second timeout and the capability's bearer
/// token. Non-success statuses return false, while timeouts and transport errors surface as
/// exceptions.
/// </summary>
internal sealed class HttpCorePgliteOwnerClient : ICorePgliteOwnerClient
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(2);

    public async Task<bool> IsHealthyAsync(
        PgliteCapability capability,
        CancellationToken cancellationToken)
    {
        using var http = CreateClient(capability);
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            capability.ApiUrl + "/health");
        using var response = await http
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> RequestStopAsync(
        PgliteCapability capability,
        CancellationToken cancellationToken)
    {
        using var http = CreateClient(capability);
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            capability.ApiUrl + "/owner/stop");
        using var response = await http
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    private static HttpClient CreateClient(PgliteCapability capability)
    {
        var http = new HttpClient { Timeout = RequestTimeout };
        http.DefaultRequestHeaders.Authorization = new(
            "Bearer",
            capability.Token);
        return http;
    }
}
