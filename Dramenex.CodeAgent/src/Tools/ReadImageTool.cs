/*
 * Loads an image from inside the session workspace, never allowing escape, and checks its size and
 * that its leading bytes match its extension. It then copies the bytes into a per-session folder
 * under the host home directory and registers that copy as an artifact on the context. It returns
 * a short JSON summary. The folder name is derived from the session id, and each call writes a
 * fresh snapshot and prunes older ones.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dramenex.CodeAgent.Tools;

public static class ReadImageTool
{
    public static ToolDefinition Build() => new()
    {
        Name = "code_read_image",
        Description = "View a genuine PNG, JPEG, or WebP image from the session workspace. Publishes an immutable copy as a current-turn image artifact using the original filename. Use for provided screenshots and image evidence; never substitute an image for an observation you did not make.",
        ParametersSchema = JsonSchemas.Parse("{\"type\":\"object\",\"required\":[\"path\"],\"additionalProperties\":false,\"properties\":{\"path\":{\"type\":\"string\",\"description\":\"Image path within the session workspace.\"}}}"),
        ReadOnly = true,
        TitleFactory = input => JsonSchemas.GetString(input, "path") ?? "image",
        Execute = ExecuteAsync,
    };

    /// <summary>
    /// 8 MiB, that is 8,388,608 bytes; it also keeps the checked int cast below within range.
    /// </summary>
    private const int MaxImageBytes = 8 * 1024 * 1024;

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext context)
    {
        string requested = JsonSchemas.GetString(input, "path")
            ?? throw new ArgumentException("Image path is required.");
        string resolved = WorkingDirectoryGuard.Resolve(
            context.WorkingDirectory, requested, allowEscape: false);
        await using var file = new FileStream(resolved, FileMode.Open, FileAccess.Read,
            FileShare.Read, bufferSize: 64 * 1024, FileOptions.Asynchronous);
        // The 12-byte minimum keeps the signature checks in range, since the WebP branch reads
        // bytes 8 through 11.
        if (file.Length is < 12 or > MaxImageBytes)
            throw new InvalidOperationException("Image exceeds the bounded size or is empty.");

        byte[] bytes = new byte[checked((int)file.Length)];
        await file.ReadExactlyAsync(bytes, context.CancellationToken).ConfigureAwait(false);
        string extension = Path.GetExtension(resolved).ToLowerInvariant();
        // Extension and content must agree. PNG bytes saved as ".jpg", or a ".gif" file, fall to
        // the default arm and throw.
        string mediaType = extension switch
        {
            ".png" when bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) => "image/png",
            ".jpg" or ".jpeg" when bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255 => "image/jpeg",
            ".webp" when bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) &&
                bytes.AsSpan(8, 4).SequenceEqual("WEBP"u8) => "image/webp",
            _ => throw new InvalidOperationException("Unsupported image or filename/media mismatch."),
        };
        // Publish through stable, session-confined host state rather than trusting
        // the caller-visible execution directory.
        string artifactRoot = context.DramenexHomeDir
            ?? throw new InvalidOperationException("Session image artifact storage is unavailable.");
        // A blank session id is rejected, so snapshots from different sessions never share the
        // root folder.
        if (string.IsNullOrWhiteSpace(context.SessionId))
            throw new InvalidOperationException("Session image artifact identity is unavailable.");
        // Hashing lets any session id text become a fixed 64-character lower-case hex folder name
        // with no path characters.
        string sessionKey = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(context.SessionId))).ToLowerInvariant();
        string artifactDirectory = Path.Combine(artifactRoot, "image-artifacts", sessionKey);
        Directory.CreateDirectory(artifactDirectory);

        // Keep each artifact reference independently consumable by using a fresh
        // snapshot name, and retain at most fifty entries without trusting
        // model-controlled file identities.  Snapshots older than seven days are removed.
        string snapshot = Path.Combine(
            artifactDirectory, $"image-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}{extension}");
        await File.WriteAllBytesAsync(snapshot, bytes, context.CancellationToken).ConfigureAwait(false);
        // Sorted newest first, so the snapshot just written stays among the first fifty kept.
        var snapshots = new DirectoryInfo(artifactDirectory).EnumerateFiles("image-*")
            .OrderByDescending(item => item.LastWriteTimeUtc).ToArray();
        // Deletes everything past the newest fifty plus anything older than seven days. Only
        // IOException is ignored during deletion; other exceptions propagate.
        foreach (var stale in snapshots.Skip(50).Concat(
            snapshots.Where(item => item.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7))))
        { try { stale.Delete(); } catch (IOException) { } }

        // The artifact points at the snapshot copy, not the workspace file, and keeps the
        // workspace file's name for display.
        context.Artifacts.Add(new CodeAgentToolArtifact(
            snapshot, mediaType, Path.GetFileName(resolved)));
        // For example
        // {"path":"shot.png","mediaType":"image/png","size":20480,"artifact":"provided-workspace-image"};
        // the image bytes themselves travel only through the artifact.
        return JsonSerializer.Serialize(new
        {
            path = Path.GetFileName(resolved), mediaType, size = bytes.Length,
            artifact = "provided-workspace-image",
        });
    }
}
