/*
 * Places a staged deployment package on a target machine in one of two ways: it zips the package
 * and posts it to the target daemon's loopback HTTP API, or it moves the staging directory onto
 * the target root on the local file system. Install, start, stop, uninstall, health and log
 * requests are posted to the same API with a bearer credential. Log fetches fall back to reading
 * the tail of a local file when the daemon gives nothing. Before any directory is moved or
 * deleted, its path is checked to stay under the deployment base and to cross no reparse point.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

public sealed class HttpModuleTargetDeploymentTransport(HttpClient? httpClient = null, int maxLogBytes = 8192) : IModuleTargetDeploymentTransport
{
    /// <summary>
    /// The cap is 24 MiB (25,165,824 bytes) for the zip before base64 encoding, and base64 makes
    /// the request body about a third larger again.
    /// </summary>
    private const int MaximumCompressedPackageBytes = 24 * 1024 * 1024;
    /// <summary>
    /// This client is built only when none is passed in, and its 10-second timeout then covers
    /// every daemon call, including the package upload.
    /// </summary>
    private readonly HttpClient _httpClient = httpClient ?? new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };
    /// <summary>
    /// The log tail size has a floor of 1024 bytes, so passing 100 gives 1024 while the default
    /// 8192 is kept.
    /// </summary>
    private readonly int _maxLogBytes = Math.Max(1024, maxLogBytes);

    public async Task<ModuleTargetDeploymentTransportResult> PushPackageAsync(
        ModuleTargetDeploymentPackage package,
        ModuleTargetMachineDeploymentTarget target,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(package);

        // Both roots are validated before the route is chosen, so neither branch can act on a path
        // that resolves outside DeploymentBase.
        EnsureInsideDeploymentBase(package.DeploymentBase, package.TargetRoot);
        EnsureInsideDeploymentBase(package.DeploymentBase, package.StagingRoot);
        if (ShouldPushThroughDaemon(package, target))
        {
            var result = await PushPackageThroughDaemonAsync(package, target, ct).ConfigureAwait(false);
            if (result.Ok)
            {
                // The paths are checked again after the awaited upload, right before the delete
                // and the move, because the file system may have changed while the request was
                // running.
                EnsureInsideDeploymentBase(package.DeploymentBase, package.StagingRoot);
                TryDeleteDirectory(package.DeploymentBase, package.TargetRoot);
                EnsureInsideDeploymentBase(package.DeploymentBase, package.StagingRoot);
                EnsureInsideDeploymentBase(package.DeploymentBase, package.TargetRoot);
                // After a successful upload the staged directory also replaces the local target
                // root.
                Directory.Move(package.StagingRoot, package.TargetRoot);
            }
            else
            {
                // A failed upload discards only the staging copy and leaves any existing target
                // root as it was.
                TryDeleteDirectory(package.DeploymentBase, package.StagingRoot);
            }

            return result;
        }

        EnsureInsideDeploymentBase(package.DeploymentBase, package.StagingRoot);
        // Any previous target root is removed first, because Directory.Move fails when the
        // destination already exists.
        TryDeleteDirectory(package.DeploymentBase, package.TargetRoot);
        EnsureInsideDeploymentBase(package.DeploymentBase, package.StagingRoot);
        EnsureInsideDeploymentBase(package.DeploymentBase, package.TargetRoot);
        Directory.Move(package.StagingRoot, package.TargetRoot);

        return new(true, $"Package transported to {package.TargetRoot}.");
    }

    public Task<ModuleTargetDeploymentDaemonResult?> InstallAsync(
        ModuleTargetMachineDeploymentTarget target,
        string descriptorPath,
        CancellationToken ct = default) => PostDaemonAsync(target, descriptorPath, "install", ct);

    public Task<ModuleTargetDeploymentDaemonResult?> StartAsync(
        ModuleTargetMachineDeploymentTarget target,
        string descriptorPath,
        CancellationToken ct = default) => PostDaemonAsync(target, descriptorPath, "start", ct);

    public Task<ModuleTargetDeploymentDaemonResult?> StopAsync(
        ModuleTargetMachineDeploymentTarget target,
        string descriptorPath,
        CancellationToken ct = default) => PostDaemonAsync(target, descriptorPath, "stop", ct);

    public Task<ModuleTargetDeploymentDaemonResult?> UninstallAsync(
        ModuleTargetMachineDeploymentTarget target,
        string descriptorPath,
        CancellationToken ct = default) => PostDaemonAsync(target, descriptorPath, "uninstall", ct);

    public Task<ModuleTargetDeploymentDaemonResult?> HealthAsync(
        ModuleTargetMachineDeploymentTarget target,
        string descriptorPath,
        CancellationToken ct = default) => PostDaemonAsync(target, descriptorPath, "health", ct);

    public async Task<ModuleTargetDeploymentLogs?> FetchLogsAsync(
        ModuleTargetMachineDeploymentTarget target,
        string descriptorPath,
        string logPath,
        CancellationToken ct = default)
    {
        var daemonLogs = await FetchDaemonLogsAsync(target, descriptorPath, ct).ConfigureAwait(false);
        if (daemonLogs is not null)
        {
            return daemonLogs;
        }

        // The file fallback is used only for an existing, fully qualified path; a blank or
        // relative path returns null.
        if (string.IsNullOrWhiteSpace(logPath) || !Path.IsPathFullyQualified(logPath) || !File.Exists(logPath))
        {
            return null;
        }

        // FileShare.ReadWrite lets the log be read while another process still holds it open for
        // writing.
        await using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // For example, a 20,000-byte file with an 8192 limit reads its last 8192 bytes, while a
        // 3,000-byte file is read whole.
        var bytesToRead = (int)Math.Min(stream.Length, _maxLogBytes);
        if (bytesToRead <= 0)
        {
            return new("", false, DateTimeOffset.UtcNow);
        }

        // When the tail starts after the beginning of the file, no byte-order mark is seen, so the
        // reader uses its default UTF-8 decoding.
        stream.Seek(-bytesToRead, SeekOrigin.End);
        using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true);
        var text = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
        // Truncated is true only when bytes before the tail were skipped.
        return new(text, stream.Length > bytesToRead, DateTimeOffset.UtcNow);
    }

    private async Task<ModuleTargetDeploymentLogs?> FetchDaemonLogsAsync(
        ModuleTargetMachineDeploymentTarget target,
        string descriptorPath,
        CancellationToken ct)
    {
        var port = ResolveDaemonLoopbackApiPort(target);
        // A null, zero or negative port, or a daemon marked unresponsive, returns null so that
        // FetchLogsAsync falls back to the file; an unknown (null) responsiveness still tries the
        // daemon.
        if (port is null or <= 0 || target.DaemonResponsive == false)
        {
            return null;
        }

        using var request = CreateDaemonRequest(
            target,
            $"http://127.0.0.1:{port}/extensions/deployments/logs",
            new ModuleTargetDeploymentDaemonRequest(descriptorPath));
        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        // A non-success status throws HttpRequestException and does not fall back to the local
        // file.
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<ModuleTargetDeploymentLogsResponse>(ControlPlaneJson.Options, ct)
            .ConfigureAwait(false);
        // A body with Ok set to false is treated the same as no daemon, which sends the caller to
        // the file fallback.
        if (result is null || !result.Ok)
        {
            return null;
        }

        return new(result.Text ?? "", result.Truncated, result.FetchedAt ?? DateTimeOffset.UtcNow);
    }

    private async Task<ModuleTargetDeploymentTransportResult> PushPackageThroughDaemonAsync(
        ModuleTargetDeploymentPackage package,
        ModuleTargetMachineDeploymentTarget target,
        CancellationToken ct)
    {
        // This throws when no port is known, unlike PostDaemonAsync; ShouldPushThroughDaemon has
        // already ruled out null and non-positive ports before this is called.
        var port = ResolveDaemonLoopbackApiPort(target) ?? throw new InvalidOperationException("No target Daemon Loopback API port is known.");
        var descriptor = await ReadDescriptorAsync(package.DescriptorPath, ct).ConfigureAwait(false);
        // The working directory is sent relative to the package, so an absolute path or one
        // outside the package becomes empty.
        var workingDirectory = PackageRelativePathOrEmpty(descriptor.PackageDirectory, descriptor.WorkingDirectory);
        // The bounded stream makes CreateFromDirectory throw as soon as the archive passes the
        // size cap, instead of letting memory grow.
        using var zipStream = new BoundedMemoryStream(MaximumCompressedPackageBytes);
        // With includeBaseDirectory false, the zip entries are named relative to the package
        // directory itself.
        ZipFile.CreateFromDirectory(package.PackageDirectory, zipStream, CompressionLevel.Fastest, includeBaseDirectory: false);
        var request = new ModuleTargetDeploymentPushRequest(
            descriptor.ModuleId,
            descriptor.Name,
            descriptor.Version,
            descriptor.ComponentId,
            target.MachineId,
            descriptor.Runtime,
            descriptor.Command,
            descriptor.Args,
            workingDirectory,
            descriptor.HealthPath,
            descriptor.Requires,
            descriptor.Capabilities,
            descriptor.SourceInstallDirectory,
            descriptor.SourceDescriptorPath,
            Convert.ToBase64String(zipStream.ToArray()));
        using var httpRequest = CreateDaemonRequest(
            target,
            $"http://127.0.0.1:{port}/extensions/deployments/push",
            request);
        using var response = await _httpClient.SendAsync(httpRequest, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // An empty or null JSON body is turned into a failed result, so callers never receive null
        // here.
        var result = await response.Content.ReadFromJsonAsync<ModuleTargetDeploymentDaemonResult>(ControlPlaneJson.Options, ct)
            .ConfigureAwait(false) ?? new ModuleTargetDeploymentDaemonResult(false, "failed", "Target daemon returned an empty push response.");
        // A blank message from the daemon is replaced with a default success text, whatever the Ok
        // value is.
        return new(
            result.Ok,
            string.IsNullOrWhiteSpace(result.Message) ? "Target package uploaded." : result.Message,
            result.DescriptorPath,
            result.PackageDirectory);
    }

    private async Task<ModuleTargetDeploymentDaemonResult?> PostDaemonAsync(
        ModuleTargetMachineDeploymentTarget target,
        string descriptorPath,
        string operation,
        CancellationToken ct)
    {
        var port = ResolveDaemonLoopbackApiPort(target);
        // A null return means no request was sent, which callers can tell apart from a daemon that
        // replied with a failure.
        if (port is null or <= 0 || target.DaemonResponsive == false)
        {
            return null;
        }

        using var request = CreateDaemonRequest(
            target,
            $"http://127.0.0.1:{port}/extensions/deployments/{operation}",
            new ModuleTargetDeploymentDaemonRequest(descriptorPath));
        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A non-success status has already thrown above; only a null body reaches this fallback
        // result.
        return await response.Content.ReadFromJsonAsync<ModuleTargetDeploymentDaemonResult>(ControlPlaneJson.Options, ct)
            .ConfigureAwait(false) ?? new ModuleTargetDeploymentDaemonResult(false, "failed", "Target daemon returned an empty deployment response.");
    }

    private static int? ResolveDaemonLoopbackApiPort(ModuleTargetMachineDeploymentTarget target)
        => target.DaemonLoopbackApiPort;

    private static HttpRequestMessage CreateDaemonRequest<T>(ModuleTargetMachineDeploymentTarget target, string url, T payload)
    {
        // A missing credential throws before any request is built, so no unauthenticated call is
        // ever sent.
        var credential = target.DaemonLoopbackCredential ?? throw new InvalidOperationException(
            "Target Daemon Loopback API credential is unavailable; refusing an unauthenticated deployment request.");
        return new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(payload, options: ControlPlaneJson.Options),
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", credential.BearerToken) },
        };
    }

    /// <summary>
    /// The daemon push is used when a usable port is known, the daemon is not marked unresponsive,
    /// and the target root does not lie under the target home's extensions/deployments folder as
    /// seen locally. For example, with home /srv/dx, a target root of
    /// /srv/dx/extensions/deployments/m1 is moved locally, while /opt/other/m1 goes through the
    /// daemon.
    /// </summary>
    private static bool ShouldPushThroughDaemon(ModuleTargetDeploymentPackage package, ModuleTargetMachineDeploymentTarget target)
    {
        var port = ResolveDaemonLoopbackApiPort(target);
        if (port is null or <= 0 || target.DaemonResponsive == false)
        {
            return false;
        }

        // When the home directory is blank or does not exist locally, it cannot be a shared
        // location, so the package is pushed through the daemon.
        if (string.IsNullOrWhiteSpace(target.DramenexHomeDir) || !Directory.Exists(target.DramenexHomeDir))
        {
            return true;
        }

        var sharedDeploymentRoot = Path.Combine(Path.GetFullPath(target.DramenexHomeDir), "extensions", "deployments");
        return !IsInsideDirectory(sharedDeploymentRoot, package.TargetRoot);
    }

    private static async Task<ModuleTargetDeploymentDescriptor> ReadDescriptorAsync(string descriptorPath, CancellationToken ct)
    {
        await using var stream = File.OpenRead(descriptorPath);
        return await System.Text.Json.JsonSerializer
            .DeserializeAsync<ModuleTargetDeploymentDescriptor>(stream, ControlPlaneJson.Options, ct)
            .ConfigureAwait(false) ?? throw new InvalidOperationException("Target deployment descriptor could not be read.");
    }

    private static string PackageRelativePathOrEmpty(string packageDirectory, string workingDirectory)
    {
        // A working directory that is blank, relative, or outside the package collapses to empty.
        if (string.IsNullOrWhiteSpace(workingDirectory) || !Path.IsPathFullyQualified(workingDirectory) || !IsInsideDirectory(packageDirectory, workingDirectory))
        {
            return "";
        }

        var relative = Path.GetRelativePath(packageDirectory, workingDirectory);
        // Path.GetRelativePath returns "." when the working directory is the package directory
        // itself, and that case is also sent as empty.
        return relative == "."
            ? ""
            : relative;
    }

    /// <summary>
    /// A MemoryStream that throws instead of growing past the given byte limit.
    /// </summary>
    private sealed class BoundedMemoryStream(int maximumBytes) : MemoryStream
    {
        private readonly int _maximumBytes = maximumBytes;

        private void EnsureWrite(int count)
        {
            // The check is written as Position > max - count so that adding Position and count
            // cannot overflow; with max 100, position 90 and count 20, 90 > 80 throws, while count
            // 10 passes.
            if (count < 0 || Position > _maximumBytes - count)
            {
                throw new InvalidOperationException("Target extension package exceeds the compressed-size limit.");
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            EnsureWrite(count);
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            EnsureWrite(buffer.Length);
            base.Write(buffer);
        }

        public override void WriteByte(byte value)
        {
            EnsureWrite(1);
            base.WriteByte(value);
        }

        /// <summary>
        /// Growing the stream through SetLength does not go through Write, so the limit is checked
        /// here as well.
        /// </summary>
        public override void SetLength(long value)
        {
            if (value > _maximumBytes)
            {
                throw new InvalidOperationException("Target extension package exceeds the compressed-size limit.");
            }

            base.SetLength(value);
        }
    }

    /// <summary>
    /// A path fails if it lexically leaves the base or if any existing component along the way is a
    /// reparse point.
    /// </summary>
    private static void EnsureInsideDeploymentBase(string deploymentBase, string path)
    {
        if (!IsInsideDirectory(deploymentBase, path))
        {
            throw new InvalidOperationException("Target deployment path escaped the deployment root.");
        }

        EnsurePathContainsNoReparse(deploymentBase, path);
    }

    private static bool IsInsideDirectory(string root, string path)
    {
        // The trailing separator stops sibling prefixes from matching: /a/dep matches /a/dep/x and
        // /a/dep itself, but not /a/deploy. The comparison ignores case on every platform.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var normalizedPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return normalizedPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDeleteDirectory(string deploymentBase, string directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        // The checks run only after the existence test, so deleting a directory that is not there
        // is a no-op.
        EnsureInsideDeploymentBase(deploymentBase, directory);
        EnsureTreeContainsNoReparse(directory);
        Directory.Delete(directory, recursive: true);
    }

    private static void EnsurePathContainsNoReparse(string root, string path)
    {
        // Check metadata-only path prefixes so handling a tree never follows a junction/symlink.
        var fullRoot = Path.GetFullPath(root);
        // The root itself is checked first, then each component below it, one at a time.
        if ((Directory.Exists(fullRoot) || File.Exists(fullRoot)) && (File.GetAttributes(fullRoot) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException("Target deployment root is a reparse point.");
        }

        var current = fullRoot;
        foreach (var component in Path.GetRelativePath(fullRoot, Path.GetFullPath(path)).Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries))
        {
            // A component that does not exist yet is skipped, so a target root that has not been
            // created still passes.
            current = Path.Combine(current, component);
            if ((Directory.Exists(current) || File.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("Target deployment path contains a reparse point.");
            }
        }
    }

    private static void EnsureTreeContainsNoReparse(string root)
    {
        // Walk the tree without following reparse directories; each entry is checked before
        // being traversed further, so a Directory.Delete cannot cross a link.
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        while (pending.TryPop(out var directory))
        {
            // The root is checked here, and every child is checked before it is pushed, so no
            // linked directory is ever enumerated.
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("Target deployment tree contains a reparse point.");
            }

            foreach (var entry in directory.EnumerateFileSystemInfos())
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException("Target deployment tree contains a reparse point.");
                }
                // Files are only checked for the reparse flag, and only directories are queued for
                // a further walk.
                if (entry is DirectoryInfo child)
                {
                    pending.Push(child);
                }
            }
        }
    }
}
