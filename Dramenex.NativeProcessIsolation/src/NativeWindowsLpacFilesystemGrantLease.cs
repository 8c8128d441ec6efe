namespace Dramenex.NativeProcessIsolation;

/// <summary>The filesystem grants held for one LPAC scope, named by their facts.</summary>
internal sealed class NativeWindowsLpacFilesystemGrantLease(NativeWindowsLpacFilesystemGrantFacts facts)
{
    internal NativeWindowsLpacFilesystemGrantFacts Facts { get; } = facts;
}
