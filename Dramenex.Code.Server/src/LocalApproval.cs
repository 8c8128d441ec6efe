using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Dramenex.Code.Server;

internal sealed class LlmAccountStatusNotFoundException : Exception
{
}

internal sealed class LlmAccountStatusChangedException : Exception
{
}

internal sealed class LlmAccountStatusPrincipalNotAuthorizedException : Exception
{
}

/// <summary>
/// The per-user secret used to sign local approvals.
/// It lives in the user's home directory.
/// </summary>
/// <remarks>
/// On POSIX the file's permission bits are the admission control: any process
/// that can run as this user can read the file, and one that cannot can read
/// nothing. On Windows the file is created owner-only through its ACL.
/// </remarks>
public sealed class LocalApprovalKey
{
    /// <summary>
    /// Changing this name means existing keys are no longer found, and LoadOrCreate writes a new
    /// one, which invalidates every proof made with the old key.
    /// </summary>
    public const string FileName = "mcp-local-approval.key";
    /// <summary>
    /// 32 random bytes, stored as 64 lowercase hex characters followed by a newline.
    /// </summary>
    private const int KeyLength = 32;
    private readonly byte[] _key;

    private LocalApprovalKey(byte[] key) => _key = key;

    public static string PathFor(string homeDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDirectory);
        return Path.Combine(homeDirectory, FileName);
    }

    public static LocalApprovalKey LoadOrCreate(string homeDirectory)
    {
        Directory.CreateDirectory(homeDirectory);
        var path = PathFor(homeDirectory);
        // The existence check can race with another start; the CreateNew mode in TryCreate settles
        // that race.
        if (!File.Exists(path))
        {
            TryCreate(path);
        }

        // Read runs even on a file this call just wrote, so the permission and format checks apply
        // to every key that gets used.
        return Read(path);
    }

    /// <summary>
    /// Never creates a key. An absent file gives null, but a file that is present and broadly
    /// readable or malformed still throws.
    /// </summary>
    public static LocalApprovalKey? TryLoad(string homeDirectory)
    {
        var path = PathFor(homeDirectory);
        return File.Exists(path) ? Read(path) : null;
    }

    /// <summary>HMAC over the exact bytes the caller sends, so no party has
    /// to agree on a serialiser.</summary>
    internal byte[] Mac(string message)
        => HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(message));

    private static void TryCreate(string path)
    {
        var line = Convert.ToHexString(RandomNumberGenerator.GetBytes(KeyLength)).ToLowerInvariant() + Environment.NewLine;

        if (OperatingSystem.IsWindows())
        {
            // The process umask is not applicable on Windows, so the ACL
            // is set to the current user alone before any byte is written.
            CreateOwnerOnlyWindows(path, Encoding.ASCII.GetBytes(line));
            return;
        }

        // CreateNew never overwrites an existing key, and the mode is set as the file is created,
        // so the file never exists with wider bits.
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        };
        try
        {
            using var stream = new FileStream(path, options);
            stream.Write(Encoding.ASCII.GetBytes(line));
            // Forces the bytes to disk so a crash right after creation cannot leave an empty or
            // partial file, which Read would reject.
            stream.Flush(flushToDisk: true);
        }
        catch (IOException) when (File.Exists(path))
        {
            // Two concurrent starts raced; the loser adopts the key the
            // winner wrote rather than failing.
        }
    }

    [SupportedOSPlatform("windows")]
    private static void CreateOwnerOnlyWindows(string path, byte[] contents)
    {
        var user = WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException("The current Windows user has no SID.");
        var security = new FileSecurity();
        // Drops inherited entries, so only the explicit rule for the current user applies.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow));
        try
        {
            // The ACL is passed to the create call itself, so no moment exists in which the file
            // has the directory's default permissions.
            using var stream = new FileInfo(path).Create(FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.WriteThrough, security);
            stream.Write(contents);
            stream.Flush(flushToDisk: true);
        }
        catch (IOException) when (File.Exists(path))
        {
            // Concurrent start: adopt the key the winner wrote.
        }
    }

    /// <summary>
    /// Rejects a key another user or principal can read back: it must be owned
    /// by this user or an administrator, and not be accessible to anyone
    /// broader than this user.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void RequireOwnerOnlyWindows(string path)
    {
        var security = new FileInfo(path).GetAccessControl();
        var user = WindowsIdentity.GetCurrent().User!;
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        // Only the current user or the built-in Administrators group may own the key.
        if (owner is null || (owner != user && owner != administrators))
        {
            throw new InvalidOperationException("The local approval key is owned by another user; refusing to use it.");
        }

        // Both explicit and inherited rules are scanned. Deny rules and identities that do not
        // resolve to a SID are skipped, and only Allow rules for a broad group reject.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow || rule.IdentityReference is not SecurityIdentifier sid)
            {
                continue;
            }

            if (IsBroad(sid))
            {
                throw new InvalidOperationException("The local approval key is accessible to other users; refusing to use it.");
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool IsBroad(SecurityIdentifier sid)
        => sid.IsWellKnown(WellKnownSidType.WorldSid)
            || sid.IsWellKnown(WellKnownSidType.BuiltinUsersSid)
            || sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid)
            || sid.IsWellKnown(WellKnownSidType.NetworkSid)
            || sid.IsWellKnown(WellKnownSidType.InteractiveSid);

    private static LocalApprovalKey Read(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            RequireOwnerOnlyWindows(path);
        }
        else
        {
            var mode = File.GetUnixFileMode(path);
            // Any group or other bit rejects, even execute: 0640 fails, while 0600 and 0400 pass.
            var broad = UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;
            if ((mode & broad) != 0)
            {
                throw new InvalidOperationException("The local approval key is accessible to other users; refusing to use it.");
            }
        }

        // Trim removes the newline that TryCreate writes. Uppercase hex is also accepted.
        var text = File.ReadAllText(path, Encoding.ASCII).Trim();
        if (text.Length != KeyLength * 2 || !text.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("The local approval key is not 32 bytes of hexadecimal.");
        }

        return new LocalApprovalKey(Convert.FromHexString(text));
    }
}
