/*
 * Verifies a native CLIProxy executable that ships inside the Android package, using environment
 * variables for its library directory, executable path and expected SHA-256 digest. The
 * availability check requires the native-target flag, a valid path and a well-formed digest.
 * VerifyAsync reads the same variables and passes them to VerifyPackageAsync, which checks them
 * again, hashes the file and compares the result with the expected digest. Nothing is downloaded;
 * a mismatch throws.
 */
using System.Security.Cryptography;

namespace Dramenex.Daemon.ManagedDependencies;

/// <summary>Verifies the APK-packaged native CLIProxy companion without downloading a replacement.</summary>
public static class AndroidCliProxyInstallation
{
    public const string SourceCommit="9bdde54b59d1af70ae0534a0ef61b2c3361a1257";
    public static bool IsNativeTarget=>Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_NATIVE_TARGET")=="1";
    public static bool IsAvailable=>IsNativeTarget&&IsValidPath(Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_NATIVE_LIBRARY_DIR"),Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_CLIPROXY_EXECUTABLE"))&&IsDigest(Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_CLIPROXY_SHA256"));
    /// <summary>
    /// The executable must be exactly the directory plus "libglixo_cliproxy.so" after full-path
    /// normalization, compared ordinally. For directory "/a/lib", only
    /// "/a/lib/libglixo_cliproxy.so" passes. The file must exist and must not be a reparse point
    /// such as a symlink.
    /// </summary>
    internal static bool IsValidPath(string? directory,string? executable)=>!string.IsNullOrWhiteSpace(directory)&&!string.IsNullOrWhiteSpace(executable)&&Path.IsPathFullyQualified(directory)&&Path.IsPathFullyQualified(executable)&&string.Equals(Path.GetFullPath(executable),Path.Combine(Path.GetFullPath(directory),"libglixo_cliproxy.so"),StringComparison.Ordinal)&&File.Exists(executable)&&(File.GetAttributes(executable)&FileAttributes.ReparsePoint)==0;
    /// <summary>
    /// Accepts only 64 lowercase hex digits, so an uppercase digest is rejected.
    /// </summary>
    private static bool IsDigest(string? value)=>value is{Length:64}&&value.All(character=>character is>='0' and<='9' or>='a' and<='f');
    internal static async Task<CliProxyInstallation> VerifyAsync(CancellationToken cancellationToken)
    {
        if(!IsAvailable)throw new PlatformNotSupportedException("This Android companion does not include CLIProxy. Update Dramenex Android Service.");
        var executable=Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_CLIPROXY_EXECUTABLE");
        var expected=Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_CLIPROXY_SHA256");
        return await VerifyPackageAsync(Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_NATIVE_LIBRARY_DIR"),executable,expected,cancellationToken);
    }
    internal static async Task<CliProxyInstallation> VerifyPackageAsync(string? nativeDirectory,string? executable,string? expected,CancellationToken cancellationToken)
    {
        // The checks are repeated so that direct callers passing explicit values get the same
        // guarantees.
        if(!IsValidPath(nativeDirectory,executable)||!IsDigest(expected))throw new InvalidDataException("Packaged CLIProxy path or identity is invalid.");
        await using var input=File.OpenRead(executable!);
        var actual=Convert.ToHexString(await SHA256.HashDataAsync(input,cancellationToken)).ToLowerInvariant();
        // Both hex strings decode to 32 bytes, and FixedTimeEquals compares them without exiting
        // early at the first differing byte.
        if(!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(actual),Convert.FromHexString(expected!)))throw new InvalidDataException("Packaged CLIProxy failed SHA-256 verification.");
        return new("7.3.17",executable!,"android-apk",expected!,"libglixo_cliproxy.so",expected!);
    }
}
