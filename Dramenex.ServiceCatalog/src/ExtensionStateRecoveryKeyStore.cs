using System.Security.Cryptography;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// The per-user 32-byte key that signs extension-state registries, kept as 64 hex characters in a
/// file only its owner can read. Disposing clears the key from memory.
/// </summary>
public sealed class ExtensionStateRecoveryKeyStore : IDisposable
{
    private readonly byte[] _key;

    private ExtensionStateRecoveryKeyStore(byte[] key) => _key = key;

    public ReadOnlyMemory<byte> Key => _key;

    /// <summary>DRAMENEX_HOME_DIR, else ~/.dramenex, holds the key file.</summary>
    public static string DefaultPath()
    {
        var home = Environment.GetEnvironmentVariable("DRAMENEX_HOME_DIR");
        if (string.IsNullOrWhiteSpace(home))
            home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dramenex");
        return Path.Combine(home, "extension-state-recovery.key");
    }

    public static ExtensionStateRecoveryKeyStore OpenOrCreate(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (!File.Exists(path))
        {
            try
            {
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using var writer = new StreamWriter(path, options);
                writer.Write(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another process created it first; its key is the one read below.
            }
        }
        var text = File.ReadAllText(path).Trim();
        if (text.Length != 64) throw new InvalidDataException("The extension-state recovery key is malformed.");
        return new ExtensionStateRecoveryKeyStore(Convert.FromHexString(text));
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(_key);
}
