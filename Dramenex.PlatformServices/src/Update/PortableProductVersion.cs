/*
 * Returns the version string from a product.json descriptor in a fully qualified directory, or
 * null when any check fails. It first checks the file system (directory and file exist, neither is
 * a reparse point, size is within bounds), then reads the whole file as text and parses it as
 * JSON. Last, it checks the id and version fields. Any exception along the way also yields null,
 * so callers never see a throw.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.PlatformServices.Update;

internal static class PortableProductVersion
{
    /// <summary>
    /// Upper size limit for product.json, 1 MiB (1,048,576 bytes); empty files are also rejected.
    /// </summary>
    private const int MaxDescriptorBytes = 1024 * 1024;

    internal static string? TryRead(string root)
    {
        try
        {
            // Relative paths are rejected so the result does not depend on the process's current
            // directory.
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
                return null;
            var directory = new DirectoryInfo(root);
            var descriptor = new FileInfo(Path.Combine(root, "product.json"));
            // A reparse point on either the directory or the descriptor causes rejection, so the
            // file is read only when neither is a link or junction.
            if (!directory.Exists || (directory.Attributes & FileAttributes.ReparsePoint) != 0
                || !descriptor.Exists
                || (descriptor.Attributes & FileAttributes.ReparsePoint) != 0
                || descriptor.Length <= 0
                || descriptor.Length > MaxDescriptorBytes)
                return null;

            using var stream = descriptor.Open(FileMode.Open, FileAccess.Read,
                FileShare.Read);
            using var reader = new StreamReader(stream, Encoding.UTF8,
                detectEncodingFromByteOrderMarks: true);
            // Decoding never yields more UTF-16 chars than the file has bytes, so one spare slot
            // is enough room for the whole text.
            var buffer = new char[(int)descriptor.Length + 1];
            var count = reader.ReadBlock(buffer, 0, buffer.Length);
            // Any character still unread after the buffer is filled means the content is longer
            // than expected, and the descriptor is rejected.
            if (reader.Peek() != -1)
                return null;
            // MaxDepth 32 makes deeper JSON nesting throw, which the catch below turns into null.
            using var document = JsonDocument.Parse(new string(buffer, 0, count), new JsonDocumentOptions
            {
                MaxDepth = 32,
            });
            var rootElement = document.RootElement;
            if (rootElement.ValueKind != JsonValueKind.Object
                || !rootElement.TryGetProperty("id", out var id)
                || id.ValueKind != JsonValueKind.String
                || !rootElement.TryGetProperty("version", out var version)
                || version.ValueKind != JsonValueKind.String)
                return null;
            var productId = id.GetString();
            var productVersion = version.GetString();
            // The id must be exactly "dramenex" or start with "dramenex-". The version needs three
            // numeric parts without leading zeros plus an optional suffix, so "1.2.3-beta" passes
            // and "01.2.3" fails.
            return productId is null || productId.Length > 64
                || (productId != "dramenex" && !productId.StartsWith("dramenex-", StringComparison.Ordinal))
                || productVersion is null || productVersion.Length > 128
                || !Regex.IsMatch(productVersion,
                    "^(?:0|[1-9]\\d*)(?:\\.(?:0|[1-9]\\d*)){2}(?:[-+][0-9A-Za-z.-]+)?$",
                    RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))
                ? null
                : productVersion;
        }
        catch
        {
            // This also covers a regex match that runs past its 100 ms timeout, which throws
            // rather than returning false.
            return null;
        }
    }
}
