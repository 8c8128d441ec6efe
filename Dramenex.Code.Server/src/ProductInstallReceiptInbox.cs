using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Code.Server;

/// <summary>
/// Pending product install handoffs, one JSON file per receipt id under
/// &lt;home&gt;/product-install-receipts/pending.
/// </summary>
internal static class ProductInstallReceiptInbox
{
    /// <summary>A handoff larger than this is refused unread.</summary>
    public const int MaximumEnvelopeBytes = 256 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) } };

    /// <summary>
    /// 1 to 128 ASCII letters, digits, '-' or '_', so an id is always a plain file name.
    /// </summary>
    public static bool IsReceiptId(string? receiptId) =>
        !string.IsNullOrEmpty(receiptId) && receiptId.Length <= 128 &&
        receiptId.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public static string PendingDirectory(string home) =>
        Path.Combine(Path.GetFullPath(home), "product-install-receipts", "pending");

    /// <summary>Null when no handoff waits under this id.</summary>
    public static async Task<byte[]?> ReadPendingAsync(string receiptId, string home, CancellationToken cancellationToken = default)
    {
        var path = PathFor(receiptId, home);
        var file = new FileInfo(path);
        if (!file.Exists) return null;
        if (file.Length > MaximumEnvelopeBytes) throw new InvalidOperationException("receipt_too_large");
        return await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The envelope must name the same receipt id and carry a directory, an operation and a manifest.
    /// </summary>
    public static PendingProductInstallReceiptEnvelope Deserialize(byte[] serialized, string receiptId)
    {
        ArgumentNullException.ThrowIfNull(serialized);
        var envelope = JsonSerializer.Deserialize<PendingProductInstallReceiptEnvelope>(serialized, Json)
            ?? throw new InvalidDataException("receipt_envelope_empty");
        if (!string.Equals(envelope.ReceiptId, receiptId, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(envelope.InstallationDirectory) ||
            string.IsNullOrWhiteSpace(envelope.Operation) ||
            envelope.Manifest is null)
        {
            throw new InvalidDataException("receipt_envelope_invalid");
        }
        return envelope;
    }

    public static void RemovePending(string receiptId, string home) => File.Delete(PathFor(receiptId, home));

    private static string PathFor(string receiptId, string home)
    {
        if (!IsReceiptId(receiptId)) throw new InvalidOperationException("receipt_id_invalid");
        return Path.Combine(PendingDirectory(home), receiptId + ".json");
    }
}
