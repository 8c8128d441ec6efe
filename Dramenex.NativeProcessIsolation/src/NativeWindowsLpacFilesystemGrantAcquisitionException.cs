/*
 * Reports a filesystem grant acquisition whose rollback also failed. Both errors travel as one
 * AggregateException inner exception, and the lease left unresolved is kept alongside them.
 */
namespace Dramenex.NativeProcessIsolation;

internal sealed class NativeWindowsLpacFilesystemGrantAcquisitionException : IOException
{
    internal NativeWindowsLpacFilesystemGrantAcquisitionException(
        string message,
        Exception acquisitionError,
        Exception rollbackError,
        NativeWindowsLpacFilesystemGrantLease unresolvedLease)
        : base(message, new AggregateException(acquisitionError, rollbackError))
    {
        UnresolvedLease = unresolvedLease;
        // Scope and profile are copied from the lease facts here, so a null lease throws during
        // construction.
        ScopeId = unresolvedLease.Facts.ScopeId;
        ProfileName = unresolvedLease.Facts.ProfileName;
    }

    public string ScopeId { get; }
    public string ProfileName { get; }
    public NativeWindowsLpacFilesystemGrantLease UnresolvedLease { get; }
}
