using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.LiteRt.Models;

/// <summary>
/// The installed LiteRT models under <c>&lt;home&gt;/models/litert</c>: one <c>&lt;id&gt;.litertlm</c> file
/// each, accepted only when its length and SHA-256 match the catalog's pin. A verified file gets
/// a <c>&lt;id&gt;.receipt.json</c>, so it is hashed again only after it changes.
/// </summary>
public sealed class LocalLiteRtModelStore
{
    private const int ReceiptSchemaVersion = 1;

    private readonly ILocalLiteRtModelCatalog _catalog;

    public LocalLiteRtModelStore(string homeDirectory, ILocalLiteRtModelCatalog? catalog = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDirectory);
        ModelDirectory = Path.Combine(Path.GetFullPath(homeDirectory), "models", "litert");
        _catalog = catalog ?? new LocalLiteRtModelCatalog();
    }

    public string ModelDirectory { get; }

    public ILocalLiteRtModelCatalog Catalog => _catalog;

    public string GetModelPath(string modelId) => Path.Combine(ModelDirectory, modelId + ".litertlm");

    /// <summary>
    /// The model file when it is installed and matches its pin, else null. A definition passed in
    /// is used in place of the catalog's.
    /// </summary>
    public async Task<LocalLiteRtModelFile?> GetVerifiedModelAsync(
        string modelId,
        LocalLiteRtModelDefinition? definition,
        CancellationToken cancellationToken)
    {
        if (definition is null && !_catalog.TryGet(modelId, out definition!)) return null;
        var path = GetModelPath(definition.Id);
        var file = new FileInfo(path);
        if (!file.Exists || file.Length != definition.ByteLength) return null;

        var receiptPath = Path.Combine(ModelDirectory, definition.Id + ".receipt.json");
        var receipt = await ReadReceiptAsync(receiptPath, cancellationToken).ConfigureAwait(false);
        if (receipt is not null &&
            receipt.SchemaVersion == ReceiptSchemaVersion &&
            receipt.ModelId == definition.Id &&
            receipt.ByteLength == file.Length &&
            receipt.LastWriteTimeUtcTicks == file.LastWriteTimeUtc.Ticks &&
            string.Equals(receipt.Sha256, definition.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return new LocalLiteRtModelFile(definition.Id, path, file.Length, receipt.Sha256);
        }

        string sha256;
        await using (var stream = File.OpenRead(path))
            sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        if (!string.Equals(sha256, definition.Sha256, StringComparison.OrdinalIgnoreCase)) return null;

        receipt = new LocalLiteRtModelReceipt(ReceiptSchemaVersion, definition.Id, file.Length, sha256, DateTimeOffset.UtcNow, file.LastWriteTimeUtc.Ticks);
        await File.WriteAllTextAsync(receiptPath, JsonSerializer.Serialize(receipt), cancellationToken).ConfigureAwait(false);
        return new LocalLiteRtModelFile(definition.Id, path, file.Length, sha256);
    }

    private static async Task<LocalLiteRtModelReceipt?> ReadReceiptAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<LocalLiteRtModelReceipt>(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
