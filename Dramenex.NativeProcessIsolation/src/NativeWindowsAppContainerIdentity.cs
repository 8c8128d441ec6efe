/*
 * Gives each binding id a Windows AppContainer identity whose profile name is derived from a hash
 * of the id, so the same id always maps to the same profile. ForBinding validates the id and
 * builds the name. It then creates the profile, or derives the SID from the name when creation
 * reports one particular result code. The raw SID pointer is kept so that Dispose can free it, and
 * MatchesBinding recomputes the name to test an id against an instance.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Dramenex.Contracts.Execution;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.NativeProcessIsolation;

[SupportedOSPlatform("windows")]
public sealed class NativeWindowsAppContainerIdentity : IDisposable
{
    private IntPtr _sid;
    private bool _disposed;

    /// <summary>
    /// Keeps the raw pointer returned by the Windows call for Dispose to free; Sid is built from
    /// that same pointer.
    /// </summary>
    private NativeWindowsAppContainerIdentity(string profileName, IntPtr sid)
    {
        ProfileName = profileName;
        _sid = sid;
        Sid = new SecurityIdentifier(sid);
    }

    public string ProfileName { get; }
    public SecurityIdentifier Sid { get; }
    public string SidString => Sid.Value;

    public static NativeWindowsAppContainerIdentity ForBinding(string bindingId)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException("Windows AppContainer isolation is not available on this platform."); }
        // Ids longer than 256 characters, or containing any control character, are rejected before
        // any Windows call is made.
        ArgumentException.ThrowIfNullOrWhiteSpace(bindingId);
        if (bindingId.Length > 256 || bindingId.Any(char.IsControl)) { throw new ArgumentException("Binding id is invalid.", nameof(bindingId)); }
        var profileName = ProfileNameForBinding(bindingId);
        // The profile is created with no capabilities, and the description text is the same for
        // every binding.
        var result = NativeMethods.CreateAppContainerProfile(profileName, profileName, "Dramenex native dependency service", IntPtr.Zero, 0, out var sid);
        // For this one result code, the SID is taken by deriving it from the same deterministic
        // name rather than from the creation call.
        if (result == unchecked((int)0x800700B7)) { result = NativeMethods.DeriveAppContainerSidFromAppContainerName(profileName, out sid); }
        // A negative result is turned into the matching .NET exception.
        if (result < 0 || sid == IntPtr.Zero) { System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(result); }
        return new NativeWindowsAppContainerIdentity(profileName, sid);
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 id, cut to 40 characters. Every name is
    /// "DramenexNative-" plus 40 hex digits, 55 characters in all.
    /// </summary>
    private static string ProfileNameForBinding(string bindingId) =>
        "DramenexNative-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bindingId))).ToLowerInvariant()[..40];

    /// <summary>
    /// Pure string comparison that rehashes the id and compares ordinally, so it makes no Windows
    /// call and still works after Dispose.
    /// </summary>
    internal bool MatchesBinding(string bindingId) =>
        string.Equals(ProfileName, ProfileNameForBinding(bindingId), StringComparison.Ordinal);

    public void Dispose()
    {
        if (_disposed) { return; }
        _disposed = true;
        // Zeroing the pointer makes a second Dispose harmless, and Sid and SidString stay readable
        // afterwards.
        if (_sid != IntPtr.Zero) { NativeMethods.FreeSid(_sid); _sid = IntPtr.Zero; }
    }

    private static class NativeMethods
    {
        /// <summary>
        /// The Unicode charset marshals the string parameters as UTF-16.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("userenv.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern int CreateAppContainerProfile(string appContainerName, string displayName, string description, IntPtr capabilities, uint capabilityCount, out IntPtr sid);

        [System.Runtime.InteropServices.DllImport("userenv.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern int DeriveAppContainerSidFromAppContainerName(string appContainerName, out IntPtr sid);

        [System.Runtime.InteropServices.DllImport("advapi32.dll")]
        internal static extern IntPtr FreeSid(IntPtr sid);
    }
}
