using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Win32 calls behind the native-service named pipe: its security descriptor, creation, and the
/// check that the connected client runs in the assigned AppContainer. Callers run these on Windows only.
/// </summary>
internal static class NativePipeMethods
{
    private const int SeKernelObject = 6;
    private const uint DaclSecurityInformation = 4;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int TokenAppContainerSid = 31;

    [StructLayout(LayoutKind.Sequential)]
    internal struct SecurityAttributes
    {
        public int Length;
        public nint SecurityDescriptor;
        public int InheritHandle;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
        string stringSecurityDescriptor, uint revision, out nint securityDescriptor, out uint size);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertSecurityDescriptorToStringSecurityDescriptorW(
        nint securityDescriptor, uint revision, uint information, out nint text, out uint length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafePipeHandle CreateNamedPipeW(
        string name, uint openMode, uint pipeMode, uint maxInstances, uint outBufferSize,
        uint inBufferSize, uint defaultTimeout, ref SecurityAttributes securityAttributes);

    [DllImport("kernel32.dll")]
    internal static extern nint LocalFree(nint memory);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern uint GetSecurityInfo(
        SafeHandle handle, int objectType, uint information, out nint owner, out nint group,
        out nint dacl, out nint sacl, out nint securityDescriptor);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        SafeAccessTokenHandle token, int informationClass, nint information, int length, out int returnLength);

    /// <summary>Reads back the DACL actually applied to the pipe handle, as SDDL.</summary>
    internal static string ReadDacl(SafePipeHandle handle)
    {
        uint error = GetSecurityInfo(handle, SeKernelObject, DaclSecurityInformation,
            out _, out _, out _, out _, out nint descriptor);
        if (error != 0) throw new Win32Exception((int)error, "Could not read the native-service pipe DACL.");
        try
        {
            if (!ConvertSecurityDescriptorToStringSecurityDescriptorW(descriptor, 1, DaclSecurityInformation, out nint text, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not render the native-service pipe DACL.");
            try { return Marshal.PtrToStringUni(text) ?? string.Empty; }
            finally { LocalFree(text); }
        }
        finally { LocalFree(descriptor); }
    }

    /// <summary>
    /// True when the pipe's client process token carries the expected AppContainer SID. With no
    /// expected SID there is no AppContainer to compare, and the binding key alone authenticates.
    /// </summary>
    internal static bool IsExpectedAppContainerClient(SafePipeHandle pipe, SecurityIdentifier? expected)
    {
        if (expected is null) return true;
        if (!GetNamedPipeClientProcessId(pipe, out uint processId)) return false;
        using SafeProcessHandle process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process.IsInvalid || !OpenProcessToken(process, TokenQuery, out SafeAccessTokenHandle token)) return false;
        using (token)
        {
            GetTokenInformation(token, TokenAppContainerSid, 0, 0, out int length);
            if (length <= 0) return false;
            nint buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(token, TokenAppContainerSid, buffer, length, out _)) return false;
                nint sid = Marshal.ReadIntPtr(buffer);
                return sid != 0 && new SecurityIdentifier(sid).Equals(expected);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }
}
