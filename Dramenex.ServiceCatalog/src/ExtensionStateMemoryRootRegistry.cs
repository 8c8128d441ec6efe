using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// The governed memory roots registered under one home directory, in
/// extension-state/memory-roots.json with an HMAC-SHA256 over its roots under the recovery key, so
/// an edited or foreign file is refused rather than trusted.
/// </summary>
public sealed class ExtensionStateMemoryRootRegistry : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter<ExtensionStateMemoryRootBindingKind>() },
    };
    private static readonly SemaphoreSlim WriteGate = new(1, 1);
    private readonly byte[] _key;
    private readonly string _path;

    public ExtensionStateMemoryRootRegistry(string homeDir, ReadOnlySpan<byte> key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        _key = key.ToArray();
        _path = Path.Combine(Path.GetFullPath(homeDir), "extension-state", "memory-roots.json");
    }

    public async Task<ExtensionStateMemoryRootRegistrySnapshot> ReadVerifiedSnapshotAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path)) return new ExtensionStateMemoryRootRegistrySnapshot([]);
        var file = JsonSerializer.Deserialize<RegistryFile>(await File.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false), Json)
            ?? throw new InvalidDataException("The memory root registry is empty.");
        var expected = Mac(file.Roots);
        if (file.Mac is null || !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(file.Mac), expected))
            throw new InvalidDataException("The memory root registry does not verify under this user's recovery key.");
        return new ExtensionStateMemoryRootRegistrySnapshot(file.Roots);
    }

    /// <summary>Adds the root under a new id; a path already registered is refused.</summary>
    public async Task<ExtensionStateMemoryRootEntry> RegisterAsync(
        ExtensionStateMemoryRootRegistration registration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(registration);
        await WriteGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var roots = (await ReadVerifiedSnapshotAsync(cancellationToken).ConfigureAwait(false)).Roots.ToList();
            if (roots.Any(root => string.Equals(root.CanonicalRootPath, registration.CanonicalRootPath, StringComparison.Ordinal)))
                throw new InvalidOperationException("The memory root is already registered.");
            var entry = new ExtensionStateMemoryRootEntry("mrt_" + Guid.NewGuid().ToString("N"), registration.AccountId,
                registration.BindingKind, registration.BindingId, registration.CanonicalRootPath);
            roots.Add(entry);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + "." + Environment.ProcessId + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new RegistryFile(roots, Convert.ToHexStringLower(Mac(roots))), Json),
                cancellationToken).ConfigureAwait(false);
            File.Move(temporary, _path, overwrite: true);
            return entry;
        }
        finally
        {
            WriteGate.Release();
        }
    }

    private byte[] Mac(IReadOnlyList<ExtensionStateMemoryRootEntry> roots) =>
        HMACSHA256.HashData(_key, JsonSerializer.SerializeToUtf8Bytes(roots, Json));

    public void Dispose() => CryptographicOperations.ZeroMemory(_key);

    private sealed record RegistryFile(
        [property: JsonPropertyName("roots")] IReadOnlyList<ExtensionStateMemoryRootEntry> Roots,
        [property: JsonPropertyName("mac")] string? Mac);
}
