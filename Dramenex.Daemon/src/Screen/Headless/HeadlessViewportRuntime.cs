/*
 * Win32 interop declarations for creating a separate desktop, moving a thread onto it, and
 * launching a process with an optionally hidden window and standard handles redirected over
 * anonymous pipes. Win32Desktop covers desktop creation and thread binding; Win32Process covers
 * process creation, pipes, handle flags, waiting and termination. Every handle these calls return
 * belongs to the caller and has to be released with CloseDesktop or CloseHandle.
 */
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;

namespace Dramenex.Daemon.Screen.Headless;

internal static class Win32Desktop
{
    internal enum DesktopAccess : uint { All = 0x1FF }

    /// <summary>
    /// Returns a desktop handle, or zero on failure; SetLastError lets Marshal.GetLastWin32Error
    /// report the cause.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint CreateDesktop(
        string lpszDesktop,
        nint lpszDevice,
        nint pDevmode,
        int dwFlags,
        DesktopAccess dwDesiredAccess,
        nint lpsa);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool CloseDesktop(nint hDesktop);

    /// <summary>
    /// Reads the desktop assigned to a thread id, such as the one GetCurrentThreadId returns for
    /// the calling thread.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint GetThreadDesktop(uint dwThreadId);

    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentThreadId();

    /// <summary>
    /// Win32 rejects this for a thread that already owns windows or hooks.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetThreadDesktop(nint hDesktop);
}

internal static class Win32Process
{
    [Flags]
    internal enum CreateProcessFlags : uint { NewConsole = 0x00000010 }

    internal enum ShowWindowCommand : ushort { Hide = 0, ShowNormal = 1 }
    [Flags]
    internal enum StartupInfoFlags : uint { UseShowWindow = 0x00000001, UseStdHandles = 0x00000100 }

    /// <summary>
    /// Field order mirrors the native STARTUPINFOW layout under sequential marshaling; reordering
    /// or retyping a field shifts every offset after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct StartupInfo
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf&lt;StartupInfo&gt;() before CreateProcess.
        /// </summary>
        public int cb;
        public string lpReserved;
        /// <summary>
        /// Names the desktop the new process starts on, in station\desktop form.
        /// </summary>
        public string lpDesktop;
        public string lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
        /// <summary>
        /// wShowWindow takes effect only with UseShowWindow set, and the hStd handles only with
        /// UseStdHandles.
        /// </summary>
        public StartupInfoFlags dwFlags;
        public ShowWindowCommand wShowWindow;
        public ushort cbReserved2;
        public nint lpReserved2;
        public nint hStdInput, hStdOutput, hStdError;
    }

    internal struct ProcessInformation
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    internal struct SecurityAttributes
    {
        public int nLength;
        public nint lpSecurityDescriptor;
        /// <summary>
        /// Marshaled as a four-byte Win32 BOOL so the struct matches SECURITY_ATTRIBUTES.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool bInheritHandle;
    }

    /// <summary>
    /// The process and thread handles written to ProcessInformation have to be closed by the
    /// caller; bInheritHandles must be true for redirected pipe handles to reach the child.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool CreateProcess(
        string? lpApplicationName,
        string? lpCommandLine,
        nint lpProcessAttributes,
        nint lpThreadAttributes,
        bool bInheritHandles,
        CreateProcessFlags dwCreationFlags,
        nint lpEnvironment,
        string? lpCurrentDirectory,
        ref StartupInfo lpStartupInfo,
        out ProcessInformation lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint hObject);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CreatePipe(out nint hReadPipe, out nint hWritePipe, ref SecurityAttributes lpPipeAttributes, int nSize);

    /// <summary>
    /// Can clear the inherit flag on the parent's pipe end so the child holds only its own end.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetHandleInformation(nint hObject, uint dwMask, uint dwFlags);

    /// <summary>
    /// dwMilliseconds is unsigned, so an infinite wait is uint.MaxValue; the return value is the
    /// wait status code.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool TerminateProcess(nint hProcess, uint uExitCode);
}
