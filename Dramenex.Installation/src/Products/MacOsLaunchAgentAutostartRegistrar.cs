/*
 * Registers and removes a per-user launchd job that runs the product executable. Register checks
 * the paths, the executable's hash and the server origin, then builds the property list. It
 * refuses to overwrite an on-disk agent with different values or to adopt a loaded job that does
 * not match. It writes the file through a temporary file and a move, and can bootstrap the job and
 * check it again with a second print. Unregister boots out a loaded job only when it matches the
 * agent file on disk, and deletes that file only once the job is gone. Every launchctl call goes
 * through the injected runner, and the uid delegate is called afresh each time the domain string
 * is built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dramenex.PlatformServices;

namespace Dramenex.Installation.Products;

/// <summary>Registers the product-root cell as a per-user macOS login job.</summary>
public sealed class MacOsLaunchAgentAutostartRegistrar : IDurableAutostartRegistrar
{
    public const string Label = "io.dramenex.cell";
    public const string AgentFileName = "io.dramenex.cell.plist";
    /// <summary>
    /// Process runner for every launchctl call; the parameterless constructor passes RunProcess,
    /// and tests can pass a stub.
    /// </summary>
    private readonly Func<ProcessStartInfo, ProcessExecutionResult> _run;
    private readonly string _agentDirectory;
    /// <summary>
    /// Called on every use of Domain or Service and in both root checks, so one Register call may
    /// invoke it several times.
    /// </summary>
    private readonly Func<uint> _uid;
    private readonly bool _supported;

    /// <summary>
    /// Register and Unregister check IsSupported before calling the uid delegate, so on non-macOS
    /// hosts the default constructor never reaches this libc import.
    /// </summary>
    [DllImport("libc", EntryPoint = "geteuid")] private static extern uint GetEffectiveUid();

    public MacOsLaunchAgentAutostartRegistrar() : this(RunProcess,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents"),
        GetEffectiveUid, OperatingSystem.IsMacOS()) { }

    public MacOsLaunchAgentAutostartRegistrar(Func<ProcessStartInfo, ProcessExecutionResult> run,
        string agentDirectory, Func<uint> uid, bool isSupported)
    {
        _run = run;
        // A relative directory is resolved against the current directory at construction time;
        // EnsureRegularLocation later walks the parents of this absolute path.
        _agentDirectory = Path.GetFullPath(agentDirectory);
        _uid = uid;
        _supported = isSupported;
    }

    public bool IsSupported => _supported;
    public string AgentPath => Path.Combine(_agentDirectory, AgentFileName);
    /// <summary>
    /// For uid 501, Domain is "gui/501" and Service is "gui/501/io.dramenex.cell".
    /// </summary>
    private string Domain => $"gui/{_uid()}";
    private string Service => Domain + "/" + Label;

    public DurableAutostartResult Register(string installDir, string dramenexExe,
        string displayName, string homeDir, string? serverUrl = null)
        => RegisterWithStartMode(installDir, dramenexExe, displayName, homeDir, serverUrl, true);

    public DurableAutostartResult RegisterWithStartMode(string installDir, string dramenexExe,
        string displayName, string homeDir, string? serverUrl, bool startNow)
    {
        if (!IsSupported)
            return DurableAutostartResult.NotSupported("launchd autostart is only available on macOS.");
        // A uid of 0 would target root's gui domain, so it is refused before any file or launchctl
        // work.
        if (_uid() == 0)
            return DurableAutostartResult.Fail("The cell LaunchAgent must belong to a logged-in user.");

        try
        {
            installDir = MacOsCellLaunchAgent.CleanPath(installDir);
            dramenexExe = MacOsCellLaunchAgent.CleanPath(dramenexExe);
            // A null home throws here; the outer catch turns it into a Fail result that carries
            // this message.
            homeDir = MacOsCellLaunchAgent.CleanPath(homeDir ?? throw new ArgumentException(
                "A private product home is required."));
            // The registered executable must be named dramenex and be byte-identical (SHA-256) to
            // installDir/dramenex. A same-named copy elsewhere is still accepted.
            var canonical = Path.Combine(installDir, "dramenex");
            MacOsCellLaunchAgent.RequireRegularPath(installDir);
            MacOsCellLaunchAgent.RequireRegularPath(dramenexExe);
            MacOsCellLaunchAgent.RequireRegularPath(canonical);
            // Both hashes are 32-byte SHA-256 digests, so FixedTimeEquals compares full digests
            // and returns true only when the files' contents hash the same.
            if (Path.GetFileName(dramenexExe) != "dramenex"
                || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    HashFile(dramenexExe), HashFile(canonical)))
                return DurableAutostartResult.Fail(
                    "The LaunchAgent executable must match the canonical product-root dramenex artifact.");
            if (!MacOsCellLaunchAgent.IsPrivateOrigin(serverUrl))
                return DurableAutostartResult.Fail(
                    "The cell requires its exact private loopback HTTP origin.");

            // The property list is built before anything is written, so a failure while building
            // it leaves the disk unchanged.
            var plist = MacOsCellLaunchAgent.BuildPropertyList(
                installDir, dramenexExe, homeDir, serverUrl);
            EnsureRegularLocation();
            var owned = File.Exists(AgentPath)
                ? MacOsCellLaunchAgent.ReadAgent(AgentPath) : null;
            // An existing agent file that differs in install directory, executable, home or origin
            // is never overwritten.
            if (owned != null && !MacOsCellLaunchAgent.Matches(
                owned, installDir, dramenexExe, homeDir, serverUrl))
                return DurableAutostartResult.Fail(
                    "Preserve the existing LaunchAgent with different ownership or configuration.");

            // Exit code 0 means the label is loaded. That is accepted only when a matching agent
            // file exists and the loaded job matches too, and then nothing is rewritten or
            // restarted.
            var print = Launchctl("print", Service);
            if (print.ExitCode == 0)
            {
                if (owned == null || !MacOsCellLaunchAgent.LoadedJobMatches(
                    print.StandardOutput, installDir, dramenexExe, homeDir, serverUrl))
                    return DurableAutostartResult.Fail(
                        "The loaded cell label belongs to a different job; it was left running.");
                return DurableAutostartResult.Ok(
                    "The installed cell already has per-user launchd supervision.", Label, AgentPath);
            }
            // Apart from 0, only 113 lets registration go on; Unregister likewise treats 113 as
            // "not loaded".
            if (print.ExitCode != 113)
                return DurableAutostartResult.Fail("Could not inspect the user launchd domain.",
                    print.StandardError);

            Directory.CreateDirectory(_agentDirectory);
            Directory.CreateDirectory(Path.Combine(homeDir, "logs"));
            // A random N-format GUID gives a unique temporary name in the same directory, so the
            // final step is a rename within the LaunchAgents directory.
            var pending = AgentPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(pending, plist, new UTF8Encoding(false));
                if (OperatingSystem.IsMacOS())
                    File.SetUnixFileMode(pending, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                File.Move(pending, AgentPath, true);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
            // Register always passes true; with false, the file is saved for the next login and
            // launchctl is not called again.
            if (!startNow)
                return DurableAutostartResult.Ok(
                    "Cell LaunchAgent saved for the next login; the current cell was not duplicated.",
                    Label, AgentPath);

            var boot = Launchctl("bootstrap", Domain, AgentPath);
            if (boot.ExitCode != 0)
                return DurableAutostartResult.Fail(
                    "The cell LaunchAgent could not start.", boot.StandardError);
            // A second print confirms that the job launchd actually loaded matches the requested
            // configuration.
            var loaded = Launchctl("print", Service);
            if (loaded.ExitCode != 0 || !MacOsCellLaunchAgent.LoadedJobMatches(
                loaded.StandardOutput, installDir, dramenexExe, homeDir, serverUrl))
                return DurableAutostartResult.Fail(
                    "The loaded cell LaunchAgent did not match its registered configuration.");
            return DurableAutostartResult.Ok(
                "Registered the cell with per-user launchd supervision.", Label, AgentPath);
        }
        catch (Exception ex) { return DurableAutostartResult.Fail(
            "Could not register the cell LaunchAgent.", ex.Message); }
    }

    public DurableAutostartResult Unregister(string displayName)
    {
        if (!IsSupported)
            return DurableAutostartResult.NotSupported("launchd autostart is only available on macOS.");
        if (_uid() == 0)
            return DurableAutostartResult.Fail("Refusing the root launchd domain.");
        try
        {
            EnsureRegularLocation();
            // Print runs before the file check so that a loaded job with no agent file can be
            // reported and left running.
            var print = Launchctl("print", Service);
            if (!File.Exists(AgentPath))
                return print.ExitCode == 113
                    ? DurableAutostartResult.Ok("No cell LaunchAgent is registered.", Label, AgentPath)
                    : DurableAutostartResult.Fail(
                        "No owned registration file exists; the loaded job was left running.");
            // The values in the agent file on disk are the reference the loaded job must match
            // before it may be booted out.
            var owned = MacOsCellLaunchAgent.ReadAgent(AgentPath);
            if (print.ExitCode == 0)
            {
                if (!MacOsCellLaunchAgent.LoadedJobMatches(print.StandardOutput,
                    owned.InstallDirectory, owned.Executable, owned.Home, owned.Origin))
                    return DurableAutostartResult.Fail(
                        "The loaded label differs from the owned cell registration; it was left running.");
                // Both the bootout and a follow-up print returning 113 are needed; otherwise the
                // file is kept so a later attempt can still prove ownership.
                if (Launchctl("bootout", Service).ExitCode != 0
                    || Launchctl("print", Service).ExitCode != 113)
                    return DurableAutostartResult.Fail(
                        "Could not stop the owned cell LaunchAgent; its file is preserved.");
            }
            else if (print.ExitCode != 113)
                return DurableAutostartResult.Fail(
                    "Could not inspect the user launchd domain; its file is preserved.");

            // Reached only when the job was never loaded (113) or was booted out and confirmed
            // gone.
            File.Delete(AgentPath);
            return DurableAutostartResult.Ok(
                "Removed the owned cell LaunchAgent.", Label, AgentPath);
        }
        catch (Exception ex) { return DurableAutostartResult.Fail(
            "Could not remove the cell LaunchAgent.", ex.Message); }
    }

    /// <summary>
    /// Walks from the agent directory up to the filesystem root and throws IOException if any
    /// ancestor, or the agent file itself, is a link; callers turn that into a Fail result.
    /// </summary>
    private void EnsureRegularLocation()
    {
        for (var directory = new DirectoryInfo(_agentDirectory);
            directory is not null; directory = directory.Parent)
            if (directory.LinkTarget is not null)
                throw new IOException("Preserve the redirected LaunchAgents directory.");
        if (new FileInfo(AgentPath).LinkTarget is not null)
            throw new IOException("Preserve the linked LaunchAgent file.");
    }

    private static byte[] HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return SHA256.HashData(stream);
    }

    private ProcessExecutionResult Launchctl(params string[] args)
    {
        // Each element of args becomes a separate argument through ArgumentList, so no shell
        // quoting is involved.
        var psi = new ProcessStartInfo("/bin/launchctl")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        return _run(psi);
    }

    private static ProcessExecutionResult RunProcess(ProcessStartInfo psi)
    {
        using var process = Process.Start(psi) ?? throw new IOException("Could not start launchctl.");
        // Both streams start reading before the wait, so a full output pipe cannot stall the child
        // while WaitForExit blocks.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // After 15 seconds the process is killed and 124 is returned; that is neither 0 nor 113,
        // so every caller treats it as a failure.
        if (!process.WaitForExit(15_000))
        {
            process.Kill();
            process.WaitForExit();
            return new ProcessExecutionResult(124, string.Empty, "launchctl timed out.");
        }
        return new ProcessExecutionResult(process.ExitCode,
            output.GetAwaiter().GetResult(), error.GetAwaiter().GetResult());
    }
}
