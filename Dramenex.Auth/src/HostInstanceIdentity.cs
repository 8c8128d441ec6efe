using System.Security.Cryptography;

namespace Dramenex.Auth;

/// <summary>
/// The durable identity of one Dramenex host installation: "hst_" and 32 lowercase hex digits,
/// created once and kept in the home directory.
/// </summary>
public static class HostInstanceIdentity
{
    private const string FileName = "host-instance-id";

    /// <summary>20 to 80 characters: "hst_" then ASCII letters, digits, '-' or '_'.</summary>
    public static bool IsValid(string? value) =>
        value is { Length: >= 20 and <= 80 } &&
        value.StartsWith("hst_", StringComparison.Ordinal) &&
        value.Skip(4).All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    public static async Task<string> GetOrCreateAsync(string homeDirectory, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDirectory);
        var path = Path.Combine(homeDirectory, FileName);
        if (File.Exists(path))
        {
            var stored = (await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)).Trim();
            if (IsValid(stored)) return stored;
        }
        Directory.CreateDirectory(homeDirectory);
        var created = "hst_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(staging, created, cancellationToken).ConfigureAwait(false);
        try
        {
            // A concurrent creator may have won; its identity is kept.
            File.Move(staging, path, overwrite: false);
            return created;
        }
        catch (IOException) when (File.Exists(path))
        {
            File.Delete(staging);
            var stored = (await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)).Trim();
            return IsValid(stored) ? stored : throw new InvalidOperationException("The host instance identity file is invalid.");
        }
    }
}
