using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Measures each configured toolchain: the SHA-256 of its executable and listed files, a digest
/// over those measurements, and the version its executable prints for its version arguments.
/// </summary>
public sealed class ExecutionMeasuredToolchainInventory : IExecutionMeasuredToolchainInventory
{
    private readonly IOptions<ExecutionMeasuredToolchainInventoryOptions> _options;

    public ExecutionMeasuredToolchainInventory(IOptions<ExecutionMeasuredToolchainInventoryOptions> options) => _options = options;

    public async Task<IReadOnlyList<ExecutionMeasuredToolchainMeasurement>> MeasureAsync(CancellationToken cancellationToken)
    {
        var measurements = new List<ExecutionMeasuredToolchainMeasurement>();
        foreach (var entry in _options.Value.Toolchains)
        {
            var root = Path.GetFullPath(entry.ToolchainDirectory);
            var executable = Path.GetFullPath(Path.Combine(root, entry.ExecutableRelativePath));
            // With no listed files only the executable is measured. The last record argument tells
            // the two cases apart.
            var relativePaths = entry.MeasuredRelativePaths.Count > 0 ? entry.MeasuredRelativePaths : [entry.ExecutableRelativePath];
            var files = new List<ExecutionMeasuredToolchainFileMeasurement>();
            // Ordinal sorting makes the content digest independent of the order the paths are
            // configured in.
            foreach (var relative in relativePaths.Order(StringComparer.Ordinal))
            {
                var path = Path.GetFullPath(Path.Combine(root, relative));
                await using var stream = File.OpenRead(path);
                var digest = "sha256:" + Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
                // Backslashes become slashes so the same tree gives the same digest on Windows and
                // Unix. The length is the opened file's length.
                files.Add(new ExecutionMeasuredToolchainFileMeasurement(relative.Replace('\\', '/'), stream.Length, digest));
            }
            // One line per file, "path<TAB>length<TAB>digest", joined by newlines, e.g.
            // "bin/tool\t1024\tsha256:<64 hex>".
            var contentDigest = Digest(string.Join('\n', files.Select(file => $"{file.RelativePath}\t{file.Length}\t{file.Digest}")));
            // This runs the toolchain's executable with the configured arguments.
            var versionOutput = await ProbeVersionAsync(executable, entry.VersionArguments, cancellationToken).ConfigureAwait(false);
            measurements.Add(new ExecutionMeasuredToolchainMeasurement(
                entry.Id,
                entry.Version ?? string.Empty,
                entry.LogicalExecutable ?? Path.GetFileName(executable),
                executable,
                root,
                files,
                contentDigest,
                Digest(versionOutput),
                versionOutput.Trim(),
                entry.ExpectedContentDigest ?? string.Empty,
                entry.MeasuredRelativePaths.Count > 0));
        }
        return measurements;
    }

    private static async Task<string> ProbeVersionAsync(string executable, IReadOnlyList<string> arguments, CancellationToken ct)
    {
        var start = new ProcessStartInfo(executable) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("toolchain_version_probe_failed");
        // Only standard output forms the version text, and the exit code is not consulted.
        var output = await process.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        return output;
    }

    /// <summary>
    /// The result is "sha256:" followed by 64 lowercase hex characters.
    /// </summary>
    internal static string Digest(string value) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
