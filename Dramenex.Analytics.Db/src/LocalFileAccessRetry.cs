namespace Dramenex.Analytics.Db;

/// <summary>
/// Tells a file held open by another process (a retryable sharing or lock violation) from other
/// I/O failures.
/// </summary>
public static class LocalFileAccessRetry
{
    private const int ErrorSharingViolation = 32;
    private const int ErrorLockViolation = 33;

    public static bool IsSharingFailure(IOException failure)
    {
        // The low 16 bits of HResult carry the Win32 error code.
        var code = failure.HResult & 0xFFFF;
        return code is ErrorSharingViolation or ErrorLockViolation;
    }
}
