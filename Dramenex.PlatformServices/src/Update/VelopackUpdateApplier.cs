using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Dramenex.PlatformServices.Update;

/// <summary>
/// Dramenex's Velopack-backed <see cref="IUpdateApplier"/>. Pairs with
/// <see cref="VelopackUpdateFeed"/> to drive the full
/// download → apply cycle.
///
/// <para>On Windows the downloaded package is applied by a detached helper
/// run through Task Scheduler; on macOS it is handed to the Mac apply
/// authority; elsewhere Velopack's <c>ApplyUpdatesAndRestart</c> is used.</para>
/// </summary>
public sealed class VelopackUpdateApplier : IUpdateApplier
{
    private readonly Velopack.UpdateManager _manager;
    private readonly VelopackUpdateFeed _feed;
    private readonly Velopack.Locators.IVelopackLocator _locator;
    private readonly ILogger _log;

    /// <summary>
    /// Construct the applier. Requires the same
    /// <c>Velopack.UpdateManager</c> instance the sibling
    /// <see cref="VelopackUpdateFeed"/> was built with; the applier uses
    /// the update the feed's last check found.
    /// </summary>
    public VelopackUpdateApplier(
        Velopack.UpdateManager manager,
        VelopackUpdateFeed feed,
        Velopack.Locators.IVelopackLocator locator,
        ILogger<VelopackUpdateApplier>? logger = null)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _feed = feed ?? throw new ArgumentNullException(nameof(feed));
        _locator = locator ?? throw new ArgumentNullException(nameof(locator));
        _log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<VelopackUpdateApplier>.Instance;
    }

    /// <inheritdoc />
    public Task ApplyAsync(UpdateInfo update)
    {
        // Pending is the feed's last check result. Feed and applier must share it, and without a
        // check that found an update, apply throws.
        var pending = _feed.Pending
            ?? throw new InvalidOperationException(
                "No downloaded Velopack update to apply.");

        // Applying against a different version than the one that was
        // downloaded is never correct.
        if (pending.TargetFullRelease.Version.ToString() != update.Version)
        {
            throw new InvalidOperationException(
                "The offered update changed before apply.");
        }

        // On Windows, returning means the helper task was created and started, not that the
        // package is installed yet.
        if (OperatingSystem.IsWindows())
        {
            // A detached helper waits for this process to end, runs the
            // package apply, and restarts the app.
            if (TryApplyViaDetachedHelper(pending))
            {
                return Task.CompletedTask;
            }
            throw new InvalidOperationException("Could not create the detached Dramenex Code update task.");
        }
        if (OperatingSystem.IsMacOS())
        {
            // A null PackagesDir leaves only the file name, which then resolves against the
            // working directory.
            string package = Path.Combine(_locator.PackagesDir ?? "", pending.TargetFullRelease.FileName);
            if (!MacOsUpdateApply.TryStage(_locator, package, update.Version))
            {
                throw new InvalidOperationException("Could not hand the Mac update to its detached apply authority.");
            }
            return Task.CompletedTask;
        }

        _manager.ApplyUpdatesAndRestart(
            pending.TargetFullRelease,
            restartArgs: null);
        return Task.CompletedTask;
    }

    private bool TryApplyViaDetachedHelper(Velopack.UpdateInfo pending)
    {
        try
        {
            string? updateExe = _locator.UpdateExePath;
            string? packagesDir = _locator.PackagesDir;
            if (string.IsNullOrEmpty(updateExe) || string.IsNullOrEmpty(packagesDir))
            {
                return false;
            }
            string pkg = Path.Combine(packagesDir, pending.TargetFullRelease.FileName);
            if (!File.Exists(pkg))
            {
                return false;
            }

            return TryApplyPackageViaDetachedHelper(pkg, pending.TargetFullRelease.Version.ToString());
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not stage the detached update-apply helper.");
            return false;
        }
    }

    private bool TryApplyPackageViaDetachedHelper(string pkgPath, string targetVersion)
    {
        try
        {
            string? updateExe = _locator.UpdateExePath;
            if (string.IsNullOrEmpty(updateExe) || string.IsNullOrWhiteSpace(targetVersion) || !File.Exists(pkgPath))
            {
                return false;
            }

            // Runner, wrapper and log use fixed names in the temp directory, so each staging
            // overwrites the previous one's files.
            string runnerPath = Path.Combine(Path.GetTempPath(), "dramenex-update-apply.cmd");
            string? rootDirectory = Path.GetDirectoryName(updateExe);
            string appRoot = rootDirectory ?? "";
            // Success is decided by finding <version>{targetVersion}</version> in
            // current/sq.version after an apply attempt.
            string expectedVersionFile = string.IsNullOrEmpty(appRoot)
                ? ""
                : Path.Combine(appRoot, "current", "sq.version");
            string applyLogPath = Path.Combine(Path.GetTempPath(), "dramenex-update-apply.log");
            // Before replacing files, stop every installed process: an explicit
            // snapshot of the processes running from the app root now, plus a
            // dynamic executable-root sweep before each apply attempt.
            string processAtStart = CreateProcessKillCommands(applyLogPath, FindInstalledProcessIds(appRoot));
            string dynamicProcessKill = CreateDynamicProcessKillCommands(applyLogPath, appRoot);
            // A one-shot apply id is exported to the helper's environment during
            // the apply and cleared again before the restart.
            string applyId = Guid.NewGuid().ToString("N");
            string enableGuardian = CreateGuardianApplyEnvironmentCommand(applyId);
            string clearGuardian = CreateGuardianApplyEnvironmentCommand(null);
            string script =
                "@echo off\r\n" +
                // Read the rest of this UTF-8 runner in the UTF-8 codepage so non-ASCII paths stay intact.
                "chcp 65001 >nul\r\n" +
                $">\"{applyLogPath}\" echo Dramenex Code update {targetVersion} started at %date% %time%\r\n" +
                (string.IsNullOrEmpty(appRoot) ? "" : $"cd /d \"{appRoot}\"\r\n") +
                "ping 127.0.0.1 -n 2 >nul\r\n" +
                // Stop and remove the scheduled cell task so it cannot respawn
                // the daemon while files are replaced; best-effort.
                "schtasks /End /TN \"Dramenex Cell\" >nul 2>&1\r\n" +
                "schtasks /Delete /TN \"Dramenex Cell\" /F >nul 2>&1\r\n" +
                processAtStart +
                "ping 127.0.0.1 -n 8 >nul\r\n" +
                enableGuardian +
                "for /L %%i in (1,1,8) do (\r\n" +
                dynamicProcessKill +
                $"  \"{updateExe}\" --silent apply --package \"{pkgPath}\" --norestart >>\"{applyLogPath}\" 2>&1\r\n" +
                (string.IsNullOrEmpty(expectedVersionFile)
                    ? ""
                    : $"  findstr /C:\"<version>{targetVersion}</version>\" \"{expectedVersionFile}\" >nul 2>&1 && goto :updated\r\n") +
                "  ping 127.0.0.1 -n 6 >nul\r\n" +
                ")\r\n" +
                // A failed apply leaves the app stopped for an explicit
                // re-launch or repair instead of restarting the old bits.
                "goto :failed\r\n" +
                ":updated\r\n" +
                $">>\"{applyLogPath}\" echo Update {targetVersion} applied.\r\n" +
                "goto :restart\r\n" +
                ":failed\r\n" +
                $">>\"{applyLogPath}\" echo Update {targetVersion} failed; leaving the app stopped for explicit repair.\r\n" +
                "goto :cleanup\r\n" +
                ":restart\r\n" +
                clearGuardian +
                CreatePostApplyRestartCommands(updateExe, applyLogPath) +
                ":cleanup\r\n" +
                "schtasks /Delete /TN \"DramenexCodeUpdateApply\" /F >nul 2>&1\r\n" +
                // The runner deletes itself on exit.
                "(goto) 2>nul & del \"%~f0\"\r\n";
            // Runs before anything is written, so a script with broken ordering is never staged.
            // The throw is caught below and reported as false.
            ValidateDetachedApplyScript(script, applyId, updateExe);
            File.WriteAllText(runnerPath, script);

            // Hand the runner to Task Scheduler through a hidden VBS wrapper so
            // it outlives this process.
            string vbsPath = Path.Combine(Path.GetTempPath(), "dramenex-update-apply.vbs");
            // Window style 0 hides the console, and True makes wscript wait for cmd to exit.
            // Doubled quotes are VBScript's escape for a quote inside a string.
            string vbs =
                $"CreateObject(\"Wscript.Shell\").Run \"cmd /c \"\"{runnerPath}\"\"\", 0, True\r\n";
            // UTF-16 with a byte-order mark is read as Unicode by wscript.
            File.WriteAllText(vbsPath, vbs, System.Text.Encoding.Unicode);

            string taskName = "DramenexCodeUpdateApply";
            bool ok = TryCreateAndRunBatteryTolerantTask(taskName, vbsPath);

            if (!ok)
            {
                _log.LogError("Could not create the detached update task {TaskName}.", taskName);
                return false;
            }

            _log.LogWarning("Update apply for {Version} handed to detached helper (scheduled={Scheduled}).", targetVersion, ok);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not stage the detached update-apply helper.");
            return false;
        }
    }

    /// All running processes whose resolved executable lives under the given root —
    /// exact, version-agnostic identity check.
    internal static IReadOnlyCollection<int> FindInstalledProcessIds(string appRoot)
    {
        if (string.IsNullOrWhiteSpace(appRoot))
        {
            return Array.Empty<int>();
        }
        // The trailing separator keeps a sibling folder from matching. With root C:\Apps\Sel the
        // prefix is C:\Apps\Sel\, so C:\Apps\Dramenex\x.exe is not matched.
        string prefix = Path.GetFullPath(appRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var pids = new List<int>();
        foreach (var proc in Process.GetProcesses())
        {
            // Every Process from GetProcesses is disposed, whether it matched or not.
            using (proc)
            {
                try
                {
                    // MainModule throws for processes that exited or cannot be opened. Those are
                    // skipped, not treated as installed.
                    string? file = proc.MainModule?.FileName;
                    if (!string.IsNullOrEmpty(file) && Path.GetFullPath(file).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        pids.Add(proc.Id);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // exited or access denied — skip
                }
            }
        }
        return pids;
    }

    /// Render an explicit process-id kill list. Callers pass the exact root-matched
    /// process snapshot, never an image-name pattern.
    internal static string CreateProcessKillCommands(string logPath, IEnumerable<int> processIds)
        => string.Concat(processIds
            .Where(pid => pid > 0)
            .Distinct()
            .Select(pid => $"taskkill /f /pid {pid} /t >>\"{logPath}\" 2>&1\r\n"));

    /// Kill any process whose actual executable is under the root, including versions
    /// or auxiliaries introduced by the release currently being replaced.
    internal static string CreateDynamicProcessKillCommands(string logPath, string appRoot)
    {
        if (string.IsNullOrWhiteSpace(appRoot))
        {
            return "";
        }
        // Single quotes are doubled because the root is embedded in a PowerShell single-quoted
        // string. The trailing backslash added in the script has the same sibling-folder purpose
        // as in FindInstalledProcessIds.
        string root = Path.GetFullPath(appRoot).TrimEnd(Path.DirectorySeparatorChar).Replace("'", "''", StringComparison.Ordinal);
        string script = $"$root='{root}\\';Get-CimInstance Win32_Process | Where-Object {{ $_.ExecutablePath -and $_.ExecutablePath.StartsWith($root,[System.StringComparison]::OrdinalIgnoreCase) }} | ForEach-Object {{ Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue }}";
        return $"  powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"{script}\" >>\"{logPath}\" 2>&1\r\n";
    }

    /// Script line that sets the guardian apply id. An empty id clears the
    /// variable.
    internal static string CreateGuardianApplyEnvironmentCommand(string? applyId)
    {
        // Null or empty is allowed and renders set "DRAMENEX_GUARDIAN_APPLY_ID=", which clears the
        // variable in cmd. Any other id must be 32 hex characters.
        if (!string.IsNullOrEmpty(applyId) &&
            (applyId.Length != 32 || applyId.Any(c => !Uri.IsHexDigit(c))))
        {
            throw new ArgumentException("Guardian apply id must be 32 hexadecimal characters.", nameof(applyId));
        }
        return "set \"DRAMENEX_GUARDIAN_APPLY_ID=" + applyId + "\"\r\n";
    }

    internal static void ValidateDetachedApplyScript(string script, string applyId, string updateExe)
    {
        ArgumentNullException.ThrowIfNull(script);
        int enable = script.IndexOf(CreateGuardianApplyEnvironmentCommand(applyId), StringComparison.Ordinal);
        int apply = script.IndexOf($"\"{updateExe}\" --silent apply", StringComparison.Ordinal);
        int clear = script.IndexOf(CreateGuardianApplyEnvironmentCommand(null), StringComparison.Ordinal);
        // The restart line is cut before its ">>" redirection, so it matches whatever log path the
        // real script used.
        int restart = script.IndexOf(CreatePostApplyRestartCommands(updateExe, "").Split(">>", StringSplitOptions.None)[0].Trim(), StringComparison.Ordinal);

        // A dynamic sweep must precede every apply attempt.
        int dynamicSweep = script.IndexOf("Get-CimInstance Win32_Process", StringComparison.Ordinal);

        // Failure exits to :failed before restarting; the id is cleared
        // after the apply and before the single restart line.
        int failed = script.IndexOf(":failed\r\n", StringComparison.Ordinal);
        int failedEnd = failed < 0 ? -1 : script.IndexOf("goto :cleanup\r\n", failed, StringComparison.Ordinal);
        // Required order is enable < sweep < apply < clear < restart, with the :failed block
        // ending before the clear, so the failure path reaches :cleanup without passing the
        // restart. Each index is the first occurrence only.
        if (enable < 0 || dynamicSweep <= enable || apply <= dynamicSweep || clear <= apply ||
            restart <= clear || failed < 0 || failedEnd <= failed || failedEnd >= clear)
        {
            throw new InvalidOperationException("Detached update script does not preserve guardian witness, exact process sweep, failure stop, and single-restart ordering.");
        }
    }

    /// Restart the app through the updater once the apply has succeeded.
    internal static string CreatePostApplyRestartCommands(string updateExe, string logPath)
        => $"\"{updateExe}\" start \"Dramenex Code.exe\" >>\"{logPath}\" 2>&1\r\n";

    private bool RunHidden(string exe, params string[] args)
    {
        try
        {
            var startInfo = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            using var p = Process.Start(startInfo);
            if (p is null)
            {
                return false;
            }
            // Waits at most 8 s. A schtasks call still running then counts as failure but is left
            // running.
            p.WaitForExit(8000);
            return p.HasExited && p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private bool TryCreateAndRunBatteryTolerantTask(string taskName, string vbsPath)
    {
        try
        {
            string userId;
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                // Prefers the SID string and falls back to the account name when the user has no
                // SID.
                userId = identity.User?.Value ?? identity.Name;
            }
            if (string.IsNullOrWhiteSpace(userId))
            {
                return false;
            }
            string taskXml = CreateBatteryTolerantTaskXml(userId, vbsPath);
            string xmlPath = Path.Combine(Path.GetTempPath(), "dramenex-update-apply.task.xml");
            // Encoding.Unicode writes UTF-16 with a byte-order mark, matching the encoding
            // declared in the XML header.
            File.WriteAllText(xmlPath, taskXml, System.Text.Encoding.Unicode);
            // /F replaces an existing task of the same name. /Run is attempted only if /Create
            // succeeded.
            return RunHidden("schtasks.exe", "/Create", "/TN", taskName, "/XML", xmlPath, "/F") &&
                   RunHidden("schtasks.exe", "/Run", "/TN", taskName);
        }
        catch
        {
            return false;
        }
    }

    /// Battery-safe task XML: the task may start and keep running on battery
    /// power. The action runs the VBS wrapper through wscript.exe.
    internal static string CreateBatteryTolerantTaskXml(string userId, string vbsPath)
    {
        // Escapes XML special characters in the user id and path. Escape returns null only for
        // null input, so the fallback keeps the value.
        static string Esc(string value) => System.Security.SecurityElement.Escape(value) ?? value;
        // InteractiveToken runs in the user's logged-on session without elevation. IgnoreNew drops
        // a second start while one runs, and PT10M ends the helper after ten minutes.
        return
            "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
            "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
            "  <RegistrationInfo><Description>Applies a downloaded Dramenex Code update out-of-process.</Description></RegistrationInfo>\r\n" +
            "  <Principals><Principal id=\"Author\">\r\n" +
            "    <UserId>" + Esc(userId) + "</UserId>\r\n" +
            "    <LogonType>InteractiveToken</LogonType>\r\n" +
            "    <RunLevel>LeastPrivilege</RunLevel>\r\n" +
            "  </Principal></Principals>\r\n" +
            "  <Settings>\r\n" +
            "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n" +
            "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n" +
            "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
            "    <StartWhenAvailable>true</StartWhenAvailable>\r\n" +
            "    <RunOnlyIfIdle>false</RunOnlyIfIdle>\r\n" +
            "    <AllowStartOnDemand>true</AllowStartOnDemand>\r\n" +
            "    <Enabled>true</Enabled>\r\n" +
            "    <ExecutionTimeLimit>PT10M</ExecutionTimeLimit>\r\n" +
            "  </Settings>\r\n" +
            "  <Actions Context=\"Author\">\r\n" +
            "    <Exec>\r\n" +
            "      <Command>wscript.exe</Command>\r\n" +
            "      <Arguments>\"" + Esc(vbsPath) + "\"</Arguments>\r\n" +
            "    </Exec>\r\n" +
            "  </Actions>\r\n" +
            "</Task>\r\n";
    }

    /// <summary>Apply a pre-verified full package (retained-good) out of process.
    /// Detached apply is fire-and-forget and may never return.</summary>
    public Task<bool> ApplyPackageAsync(string retainedGoodPackagePath, string targetVersion)
    {
        if (string.IsNullOrWhiteSpace(retainedGoodPackagePath) || string.IsNullOrWhiteSpace(targetVersion))
        {
            return Task.FromResult(false);
        }
        if (OperatingSystem.IsWindows())
        {
            // Reuses the normal Windows helper, so success still means sq.version shows
            // targetVersion after the apply.
            return Task.FromResult(TryApplyPackageViaDetachedHelper(retainedGoodPackagePath, targetVersion));
        }
        if (OperatingSystem.IsMacOS())
        {
            // Hand the retained package to the Mac apply authority.
            return Task.FromResult(MacOsUpdateApply.TryStage(_locator, retainedGoodPackagePath, targetVersion));
        }
        // Other platforms have no out-of-process path for a retained package and always report
        // false.
        return Task.FromResult(false);
    }
}
