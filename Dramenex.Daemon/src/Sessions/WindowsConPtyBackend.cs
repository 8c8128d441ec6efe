using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// A terminal on Windows through the pseudo console (ConPTY): the shell runs attached to a pseudo
/// console whose input and output are two anonymous pipes held by this backend.
/// </summary>
internal sealed class WindowsConPtyBackend : IPtyBackend
{
    /// <summary>
    /// Creation flag telling CreateProcessW that startup points at a StartupInfoEx with an
    /// attribute list.
    /// </summary>
    private const uint ExtendedStartupInfoPresent = 0x00080000;
    /// <summary>
    /// Attribute key under which the pseudo console handle goes into the attribute list.
    /// </summary>
    private static readonly IntPtr PseudoConsoleAttribute = (IntPtr)0x00020016;

    private readonly IntPtr _pseudoConsole;
    private readonly IntPtr _attributeList;
    private readonly FileStream _input;
    private readonly FileStream _output;
    private readonly Process _process;
    /// <summary>
    /// Serialises writes so pty.write data and the Ctrl-C sent by KillAsync never interleave in the
    /// pipe.
    /// </summary>
    private readonly SemaphoreSlim _inputGate = new(1, 1);
    private bool _disposed;

    private WindowsConPtyBackend(IntPtr pseudoConsole, IntPtr attributeList, FileStream input, FileStream output, Process process)
    {
        _pseudoConsole = pseudoConsole;
        _attributeList = attributeList;
        _input = input;
        _output = output;
        _process = process;
    }

    public int? Pid
    {
        // Pid and ExitCode report null instead of throwing when the Process object can no longer
        // answer.
        get { try { return _process.Id; } catch { return null; } }
    }

    public int? ExitCode
    {
        get { try { return _process.HasExited ? _process.ExitCode : null; } catch { return null; } }
    }

    public Stream Output => _output;

    public static WindowsConPtyBackend Start(string shell, IReadOnlyList<string> args, string cwd, int cols, int rows, ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("ConPTY terminals run on Windows only.");
        }

        // The console reads inputRead and writes outputWrite; this backend keeps inputWrite and
        // outputRead.
        if (!CreatePipe(out var inputRead, out var inputWrite, IntPtr.Zero, 0)
            || !CreatePipe(out var outputRead, out var outputWrite, IntPtr.Zero, 0))
        {
            throw new InvalidOperationException($"ConPTY pipes could not be created ({Marshal.GetLastWin32Error()}).");
        }

        // Sizes are narrowed to short, so cols and rows must stay within 1..32767.
        var result = CreatePseudoConsole(new Coord((short)cols, (short)rows), inputRead, outputWrite, 0, out var pseudoConsole);
        // The pseudo console holds its own duplicates of these two ends.
        inputRead.Dispose();
        outputWrite.Dispose();
        // The result is an HRESULT; 0 is success. Only the two ends this backend kept are left to
        // close.
        if (result != 0)
        {
            inputWrite.Dispose();
            outputRead.Dispose();
            throw new InvalidOperationException($"CreatePseudoConsole failed (0x{result:X8}).");
        }

        var size = IntPtr.Zero;
        // First call with no list only reports the needed byte size; its false return is expected.
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        var attributeList = Marshal.AllocHGlobal(size);
        try
        {
            if (!InitializeProcThreadAttributeList(attributeList, 1, 0, ref size)
                || !UpdateProcThreadAttribute(attributeList, 0, PseudoConsoleAttribute, pseudoConsole, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
            {
                throw new InvalidOperationException($"ConPTY attribute list failed ({Marshal.GetLastWin32Error()}).");
            }

            // cb must be the size of the extended struct for the creation flag to be honoured.
            var startup = new StartupInfoEx { StartupInfo = new StartupInfo { cb = Marshal.SizeOf<StartupInfoEx>() }, lpAttributeList = attributeList };
            // A StringBuilder because CreateProcessW needs a writable command-line buffer.
            var commandLine = new StringBuilder(Quote(shell));
            foreach (var arg in args)
            {
                commandLine.Append(' ').Append(Quote(arg));
            }

            // No handle inheritance: the shell reaches its console through the attribute, not
            // inherited pipes.
            if (!CreateProcessW(null, commandLine, IntPtr.Zero, IntPtr.Zero, false, ExtendedStartupInfoPresent, IntPtr.Zero, cwd, ref startup, out var info))
            {
                throw new InvalidOperationException($"The shell could not start in the pseudo console ({Marshal.GetLastWin32Error()}).");
            }

            // The raw handles are closed; the Process object fetched by pid does the tracking from
            // here on.
            CloseHandle(info.hThread);
            CloseHandle(info.hProcess);
            var process = Process.GetProcessById(info.dwProcessId);
            logger.LogDebug("ConPTY started pid {Pid} for shell {Shell}.", info.dwProcessId, shell);
            return new WindowsConPtyBackend(
                pseudoConsole,
                attributeList,
                new FileStream(inputWrite, FileAccess.Write),
                new FileStream(outputRead, FileAccess.Read),
                process);
        }
        catch
        {
            // Releases what this method created, in reverse order, then rethrows to the caller.
            DeleteProcThreadAttributeList(attributeList);
            Marshal.FreeHGlobal(attributeList);
            ClosePseudoConsole(pseudoConsole);
            inputWrite.Dispose();
            outputRead.Dispose();
            throw;
        }
    }

    public async Task WriteAsync(string data, CancellationToken ct)
    {
        // Encoded before waiting, so the gate is held only for the write and flush.
        var bytes = Encoding.UTF8.GetBytes(data);
        await _inputGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _input.WriteAsync(bytes, ct).ConfigureAwait(false);
            await _input.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _inputGate.Release();
        }
    }

    public void Resize(int cols, int rows) => ResizePseudoConsole(_pseudoConsole, new Coord((short)cols, (short)rows));

    public Task WaitForExitAsync(CancellationToken ct) => _process.WaitForExitAsync(ct);

    /// <summary>
    /// Only "SIGINT" (any case) gets the Ctrl-C path. Every other name kills the whole process
    /// tree.
    /// </summary>
    public async Task KillAsync(string signal, CancellationToken ct)
    {
        // SIGINT is Ctrl-C typed into the console; the shell gets 700 ms before the tree is killed.
        if (string.Equals(signal, "SIGINT", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                await WriteAsync("\u0003", ct).ConfigureAwait(false);
                // Cancellation of ct is not caught here and ends the kill without falling back.
                await _process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromMilliseconds(700), ct).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
            }
        }

        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch { }
        // Waits at most 2 s and ignores every failure, so returning does not prove the process has
        // exited.
        try { await _process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); } catch { }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The tree is killed before the console and pipes are released.
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch { }
        ClosePseudoConsole(_pseudoConsole);
        DeleteProcThreadAttributeList(_attributeList);
        Marshal.FreeHGlobal(_attributeList);
        _input.Dispose();
        _output.Dispose();
        _process.Dispose();
    }

    /// <summary>
    /// Left bare only when non-empty with no space, tab or quote; otherwise wrapped, with quotes
    /// escaped. C:\Program Files\x becomes "C:\Program Files\x", and a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string value) =>
        value.Length > 0 && value.IndexOfAny([' ', '\t', '"']) < 0
            ? value
            : "\"" + value.Replace("\\\"", "\\\\\"").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Matches the console COORD layout: X is columns, Y is rows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct Coord(short x, short y)
    {
        public readonly short X = x;
        public readonly short Y = y;
    }

    /// <summary>
    /// Field order and types mirror the native Unicode STARTUPINFO layout and must not be
    /// reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public IntPtr lpAttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle readPipe, out SafeFileHandle writePipe, IntPtr attributes, int size);

    /// <summary>
    /// Returns an HRESULT rather than setting the last error.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out IntPtr pseudoConsole);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(IntPtr pseudoConsole, Coord size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr pseudoConsole);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previousValue, IntPtr returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(
        string? applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        bool inheritHandles, uint creationFlags, IntPtr environment, string? currentDirectory,
        ref StartupInfoEx startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
