using System.Diagnostics;
using System.Text;
using System.Xml;

namespace Dramenex.Installation.Products;

/// <summary>
/// Registers the Dramenex cell as a Windows Task Scheduler logon task (DESK-1).
///
/// A logon task is the supervisor that survives the backend dying: the Task Scheduler
/// runtime — not this process — owns the cell, and relaunches it if it exits (the task
/// is configured with restart-on-failure). A Task Scheduler task is outside the backend's
/// process tree, so killing the backend does not take the cell down with it.
///
/// What it registers and why the wrapper indirection is needed:
///
///   * <c>schtasks.exe /Create /XML &lt;file&gt; /TN "Dramenex Cell"</c> creates a per-user
///     logon task.
///   * The task's action is <c>wscript.exe &lt;data dir\dramenex-cell-task.vbs&gt;</c>. The
///     VBScript launcher has one property that <c>cmd.exe</c> does not: it can execute the
///     real wrapper without allocating a console at all. A direct <c>cmd.exe /c
///     dramenex-cell-autostart.cmd</c> action makes Windows allocate a visible console for the
///     logon task even when the wrapper immediately launches a background cell.
///   * That launcher in turn invokes a tiny Command Prompt
///     wrapper that sets the environment Task Scheduler cannot inherit
///     (<c>DRAMENEX_STACK_MANAGED_SPAWN=1</c>, <c>DRAMENEX_HOME_DIR</c>,
///     <c>ASPNETCORE_URLS</c>) and then runs <c>dramenex.exe cell</c> as a **child**
///     process. Keeping it a child (not detached / not <c>start</c>ed) is what lets Task
///     Scheduler track the cell and relaunch it on failure: when the cell exits non-zero
///     the scheduler re-runs the task after the configured interval.
///
/// All <c>schtasks.exe</c> invocations go through an injectable <c>runProcess</c> delegate so
/// the command construction and the XML payload are unit-testable without actually creating
/// a system task; the default delegate is the only place a real process is started.
/// </summary>
public sealed class WindowsTaskSchedulerAutostartRegistrar : IDurableAutostartRegistrar
{
  /// <summary>The Task Scheduler task name — the per-user cell task.</summary>
  public const string TaskName = "Dramenex Cell";

  /// <summary>The wrapper script the task runs (via wscript.exe). Generated at register time.</summary>
  public const string WrapperFileName = "dramenex-cell-autostart.cmd";
  public const string TaskLauncherFileName = "dramenex-cell-task.vbs";
  /// <summary>
  /// This Startup-folder file name is deleted on both Register and Unregister.
  /// </summary>
  internal const string LegacyStartupLauncherFileName = "Dramenex Cell.vbs";

  /// <summary>
  /// Every schtasks.exe call goes through this delegate; only DefaultRunProcess starts a real
  /// process.
  /// </summary>
  private readonly Func<ProcessStartInfo, ProcessExecutionResult> _runProcess;
  // Optional override of the per-user Startup folder. Only used by the unit tests, which
  // must redirect the Startup write away from the real %APPDATA% (see ResolveStartupDirectory).
  private readonly string? _startupDirectoryOverride;

  public WindowsTaskSchedulerAutostartRegistrar()
    : this(DefaultRunProcess)
  {
  }

  /// <param name="runProcess">Runs <c>schtasks.exe</c>; injected for testability.</param>
  /// <param name="startupDirectoryOverride">
  /// Test-only override of the per-user Startup folder the legacy-launcher cleanup
  /// targets. When null (production / normal use) the real Startup folder is resolved and
  /// nothing else changes.
  /// </param>
  public WindowsTaskSchedulerAutostartRegistrar(
    Func<ProcessStartInfo, ProcessExecutionResult> runProcess,
    string? startupDirectoryOverride = null)
  {
    _runProcess = runProcess;
    _startupDirectoryOverride = startupDirectoryOverride;
  }

  public bool IsSupported => OperatingSystem.IsWindows();

  public DurableAutostartResult Register(string installDir, string dramenexExe, string displayName, string? homeDir, string? serverUrl = null)
  {
    // These throw before the OS check, so blank arguments raise ArgumentException even where the
    // result would otherwise be NotSupported.
    ArgumentException.ThrowIfNullOrWhiteSpace(installDir);
    ArgumentException.ThrowIfNullOrWhiteSpace(dramenexExe);

    if (!IsSupported)
    {
      return DurableAutostartResult.NotSupported("Task Scheduler autostart is only available on Windows.");
    }

    try
    {
      // This runs before any file is written, so a failure leaves nothing new on disk. It also
      // means the task can never coexist with the Startup-folder launcher, which would
      // double-launch the cell.
      RemoveLegacyStartupLauncher();
    }
    catch (Exception ex)
    {
      return DurableAutostartResult.Fail("Could not remove the legacy per-user Startup launcher.", ex.Message);
    }

    // The wrapper lives in the stable data dir, not inside a versioned install. When
    // installDir is the durable "current" root, the data dir is its parent; otherwise
    // installDir itself is used.
    var dataDir = string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(installDir)), "current", StringComparison.OrdinalIgnoreCase)
      ? Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(installDir)) ?? installDir
      : installDir;
    // For example, an installDir of C:\Data\current\ puts both scripts in C:\Data, while
    // C:\Data\app puts them in C:\Data\app itself.
    var wrapperPath = Path.Combine(dataDir, WrapperFileName);
    var taskLauncherPath = Path.Combine(dataDir, TaskLauncherFileName);
    var wrapper = BuildWrapperScript(installDir, homeDir, serverUrl);

    try
    {
      // Written without a BOM, because cmd.exe would read BOM bytes as part of the first line.
      File.WriteAllText(wrapperPath, wrapper, new UTF8Encoding(false));
      // UTF-16 with a byte-order mark is read as Unicode by wscript.
      File.WriteAllText(taskLauncherPath, BuildTaskLauncherScript(wrapperPath), Encoding.Unicode);
    }
    catch (Exception ex)
    {
      return DurableAutostartResult.Fail("Could not write the cell autostart launchers.", ex.Message);
    }

    var xml = BuildTaskXml(taskLauncherPath, installDir);

    // schtasks.exe /Create /XML reads the task definition from a file. UnicodeEncoding
    // (UTF-16 LE) writes an explicit BOM — the declared UTF-16 encoding — which
    // schtasks parses correctly. The file is transient.
    string xmlPath;
    try
    {
      // A fresh GUID (32 hex digits with N) keeps concurrent registrations from overwriting each
      // other's staged XML.
      xmlPath = Path.Combine(Path.GetTempPath(), $"dramenex-cell-task-{Guid.NewGuid():N}.xml");
      File.WriteAllText(xmlPath, xml, new UnicodeEncoding(bigEndian: false, byteOrderMark: true));
    }
    catch (Exception ex)
    {
      return DurableAutostartResult.Fail("Could not stage Task Scheduler XML.", ex.Message);
    }

    // xmlPath is definitely assigned here because the staging catch returns, so the finally below
    // always has a real path to delete.
    try
    {
      var create = new ProcessStartInfo("schtasks.exe")
      {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };
      create.ArgumentList.Add("/Create");
      create.ArgumentList.Add("/XML");
      create.ArgumentList.Add(xmlPath);
      create.ArgumentList.Add("/TN");
      create.ArgumentList.Add(TaskName);
      // /F replaces an existing task of the same name so re-install is idempotent.
      create.ArgumentList.Add("/F");

      var result = _runProcess(create);
      if (result.ExitCode != 0)
      {
        return DurableAutostartResult.Fail("Task Scheduler registration failed.", Combine(result));
      }

      return DurableAutostartResult.Ok(
        $"Registered the Dramenex cell as a durable Task Scheduler task (restart-on-failure).",
        artifactName: TaskName,
        artifactPath: wrapperPath);
    }
    catch (Exception ex)
    {
      return DurableAutostartResult.Fail("Task Scheduler registration failed.", ex.Message);
    }
    finally
    {
      // Best-effort removal of the staged XML; the wrapper is a permanent install artifact.
      TryDelete(xmlPath);
    }
  }

  public DurableAutostartResult Unregister(string displayName)
  {
    if (!IsSupported)
    {
      return DurableAutostartResult.NotSupported("Task Scheduler autostart is only available on Windows.");
    }

    string? output = null;
    var removed = false;

    try
    {
      var delete = new ProcessStartInfo("schtasks.exe")
      {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };
      delete.ArgumentList.Add("/Delete");
      delete.ArgumentList.Add("/TN");
      delete.ArgumentList.Add(TaskName);
      delete.ArgumentList.Add("/F");

      var result = _runProcess(delete);
      // Any non-zero exit, or a schtasks start failure caught below, is reported as "not present",
      // with the output kept in detail. Only the Startup-folder cleanup can make Unregister return
      // Fail.
      removed = result.ExitCode == 0;
      output = Combine(result);
    }
    catch (Exception ex)
    {
      output = ex.Message;
    }

    try
    {
      RemoveLegacyStartupLauncher();
    }
    catch (Exception ex)
    {
      return DurableAutostartResult.Fail("Could not remove the legacy per-user Startup launcher.", ex.Message);
    }

    // The wrapper is left in the data dir; Unregister only removes the task itself.
    return DurableAutostartResult.Ok(
      removed ? $"Removed the {TaskName} Task Scheduler task." : $"{TaskName} Task Scheduler task was not present.",
      artifactName: TaskName,
      artifactPath: WrapperFileName,
      detail: output);
  }

  /// <summary>
  /// Builds the cell launcher. It deliberately runs <c>dramenex.exe cell</c> directly so that
  /// Task Scheduler launches the core itself (via the wrapper) and the task owns its
  /// lifecycle and restart.
  /// </summary>
  public static string BuildWrapperScript(string installDir, string? homeDir, string? serverUrl = null)
  {
    // Baked-in absolute paths. Task Scheduler/ProcessStartInfo do not inherit the
    // Desktop child env, so the core host's packaging env (DRAMENEX_INSTALL_DIR,
    // LANVEDOR_PGLITE_PACKAGE_DIR, DRAMENEX_NODE_PATH) must be set explicitly here.
    var root = Path.GetFullPath(installDir);
    var dramenexExe = Path.Combine(root, "dramenex.exe");
    var sb = new StringBuilder();
    sb.Append("@echo off\r\n");
    // Read the rest of this UTF-8 wrapper in the UTF-8 codepage so non-ASCII paths stay intact.
    sb.Append("chcp 65001 >nul\r\n");
    sb.Append("REM Dramenex cell autostart wrapper (DESK-1). Generated by the installer.\r\n");
    sb.Append("REM The configured OS autostart launcher is the single restart authority.\r\n");
    sb.Append("REM This script blocks in the FOREGROUND for the cell's lifetime so the\r\n");
    sb.Append("REM launcher can track + restart the cell process. Do NOT use `start` here.\r\n");
    sb.Append("set DRAMENEX_STACK_MANAGED_SPAWN=1\r\n");
    // The quoted set "NAME=value" form keeps characters such as &, parentheses and spaces in the
    // path literal, and excludes trailing whitespace from the value.
    sb.Append("set \"DRAMENEX_INSTALL_DIR=").Append(root).Append("\"\r\n");
    sb.Append("set \"LANVEDOR_PGLITE_PACKAGE_DIR=").Append(Path.Combine(root, "packages", "lanvedor-pglite")).Append("\"\r\n");
    sb.Append("set \"DRAMENEX_NODE_PATH=").Append(Path.Combine(root, "runtime", "node", "node.exe")).Append("\"\r\n");
    if (!string.IsNullOrWhiteSpace(homeDir))
    {
      sb.Append("set \"DRAMENEX_HOME_DIR=").Append(homeDir).Append("\"\r\n");
    }

    if (!string.IsNullOrWhiteSpace(serverUrl))
    {
      sb.Append("set \"ASPNETCORE_URLS=").Append(serverUrl).Append("\"\r\n");
    }

    // Child process, NOT detached: `start` mode would return immediately, the Task
    // Scheduler would see the task completed, and never relaunch on cell exit. A
    // foreground (block-in-place) child ties the task's lifetime to the cell's, which
    // is exactly what Restart-on-failure requires.
    sb.Append('"').Append(dramenexExe).Append("\" cell\r\n");
    // The cell's exit code passes back through the VBS launcher's WScript.Quit to the task result.
    // Restart-on-failure only fires when that code is non-zero, so the code must not be swallowed
    // here.
    sb.Append("exit /b %ERRORLEVEL%\r\n");
    return sb.ToString();
  }

  /// <summary>
  /// Runs the wrapper with no visible console and waits for it, passing the wrapper's
  /// exit code back as the task's result.
  /// </summary>
  public static string BuildTaskLauncherScript(string wrapperPath)
  {
    // VBScript escapes a quote inside a string literal by doubling it, so a path containing a
    // double quote such as a"b becomes a""b here. In the line below, the doubled quotes around the
    // path become single quotes once parsed. The command that actually runs is cmd.exe /d /c
    // "path", with /d skipping cmd AutoRun commands. Window style 0 hides the console, and True
    // makes Run wait and return the wrapper's exit code.
    var escapedPath = wrapperPath.Replace("\"", "\"\"");
    return "Set shell = CreateObject(\"WScript.Shell\")\r\n"
      + "exitCode = shell.Run(\"cmd.exe /d /c \"\"" + escapedPath + "\"\"\", 0, True)\r\n"
      + "WScript.Quit exitCode\r\n";
  }

  /// <summary>
  /// Task Scheduler intentionally resumes tasks whose logon occurred while the machine was
  /// offline. If the same logon also had a legacy per-user Startup VBS, the cell can be
  /// launched twice, so the old startup item is removed whenever the task is registered
  /// or unregistered.
  /// </summary>
  private void RemoveLegacyStartupLauncher()
  {
    // GetFolderPath returns an empty string when the folder cannot be resolved; nothing is deleted
    // in that case.
    var startupDir = ResolveStartupDirectory(_startupDirectoryOverride);
    if (string.IsNullOrWhiteSpace(startupDir))
    {
      return;
    }
    var startupPath = Path.Combine(startupDir, LegacyStartupLauncherFileName);
    if (File.Exists(startupPath))
    {
      File.Delete(startupPath);
    }
  }

  // Resolves the per-user Startup folder, or the test override when one is given.
  internal static string ResolveStartupDirectory(string? startupDirectoryOverride)
  {
    // A non-blank override always wins over the real Startup folder.
    if (!string.IsNullOrWhiteSpace(startupDirectoryOverride))
    {
      return startupDirectoryOverride;
    }
    return Environment.GetFolderPath(
      Environment.SpecialFolder.Startup,
      Environment.SpecialFolderOption.DoNotVerify);
  }

  /// <summary>
  /// A per-user, interactive-session logon task. It has no fixed Triggers start, uses
  /// InteractiveToken so it runs as the interactive user (never SYSTEM), and configures
  /// restart-on-failure (count + interval) so the scheduler relaunches the cell when its
  /// process exits non-zero.
  /// </summary>
  public static string BuildTaskXml(string taskLauncherPath, string? workingDirectory)
  {
    var userId = SafeUserId();
    // Because XmlWriter writes into a StringBuilder, the declaration says encoding="utf-16". That
    // matches the UTF-16 LE file Register stages, and the Encoding set here does not change the
    // string itself.
    var settings = new XmlWriterSettings
    {
      Indent = true,
      Encoding = new UnicodeEncoding(bigEndian: false, byteOrderMark: true),
      OmitXmlDeclaration = false,
    };

    var sb = new StringBuilder();
    using (var writer = XmlWriter.Create(sb, settings))
    {
      writer.WriteStartDocument();
      writer.WriteStartElement("Task", "http://schemas.microsoft.com/windows/2004/02/mit/task");
      writer.WriteAttributeString("version", "1.2");

      writer.WriteStartElement("RegistrationInfo");
      writer.WriteElementString("Author", userId);
      writer.WriteElementString("Description", "Dramenex durable cell (DESK-1): OS-supervised core, restart-on-failure.");
      writer.WriteEndElement();

      // LogonTrigger fires when the user logs on.
      writer.WriteStartElement("Triggers");
      writer.WriteStartElement("LogonTrigger");
      writer.WriteElementString("Enabled", "true");
      writer.WriteElementString("UserId", userId);
      writer.WriteEndElement();
      writer.WriteEndElement();

      // Interactive user only — never SYSTEM. Least-privilege: the cell runs as the
      // logged-on user, same as the Desktop child.
      writer.WriteStartElement("Principals");
      writer.WriteStartElement("Principal");
      // The id "Author" must match the Context attribute on Actions below, or the action has no
      // principal to run under.
      writer.WriteAttributeString("id", "Author");
      writer.WriteElementString("LogonType", "InteractiveToken");
      writer.WriteElementString("RunLevel", "LeastPrivilege");
      writer.WriteEndElement();
      writer.WriteEndElement();

      // Restart-on-failure: the scheduler relaunches the action if it exits
      // non-zero, after RestartInterval, up to RestartCount attempts. This is the durable
      // cell-survives-backend-death property DESK-1 pins.
      writer.WriteStartElement("Settings");
      writer.WriteElementString("AllowStartOnDemand", "true");
      writer.WriteStartElement("RestartOnFailure");
      // Both values are ISO 8601 durations and counts. With PT1M and 5, a failing cell is retried
      // up to five times, one minute apart, before the scheduler stops relaunching it.
      writer.WriteElementString("Interval", "PT1M");
      writer.WriteElementString("Count", "5");
      writer.WriteEndElement();
      // Keep any already-running cell untouched if Task Scheduler resumes the logon task
      // after an offline logon; starting a duplicate cell is harmful.
      writer.WriteElementString("MultipleInstancesPolicy", "IgnoreNew");
      writer.WriteElementString("DisallowStartIfOnBatteries", "false");
      writer.WriteElementString("StopIfGoingOnBatteries", "false");
      writer.WriteElementString("AllowHardTerminate", "true");
      // StartWhenAvailable is what lets a missed logon run later. IgnoreNew below keeps that late
      // run from starting a second cell.
      writer.WriteElementString("StartWhenAvailable", "true");
      writer.WriteElementString("RunOnlyIfNetworkAvailable", "false");
      // No time limit: the cell is a long-running supervised process, not a short job.
      writer.WriteElementString("ExecutionTimeLimit", "PT0S");
      writer.WriteElementString("Enabled", "true");
      // Hidden from the interactive Task Scheduler UI.
      writer.WriteElementString("Hidden", "true");
      // Priority must be 0-10; 7 is Task Scheduler's default.
      writer.WriteElementString("Priority", "7");
      writer.WriteElementString("RunOnlyIfIdle", "false");
      writer.WriteElementString("WakeToRun", "false");
      writer.WriteEndElement();

      writer.WriteStartElement("Actions");
      writer.WriteAttributeString("Context", "Author");
      writer.WriteStartElement("Exec");
      // An empty system directory falls back to the bare name, which Task Scheduler then resolves
      // through the search path.
      var systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
      var wscriptPath = string.IsNullOrWhiteSpace(systemDirectory)
        ? "wscript.exe"
        : Path.Combine(systemDirectory, "wscript.exe");
      // wscript.exe, not the generated cmd wrapper: Task Scheduler must not create a
      // visible conhost console for the logon task. The VBS launcher starts the normal
      // cmd wrapper hidden and remains this task instance's wait/exit-code boundary.
      writer.WriteElementString("Command", wscriptPath);
      // //B suppresses host dialogs, //NoLogo removes the banner.
      writer.WriteElementString("Arguments", $"//B //NoLogo \"{taskLauncherPath}\"");
      if (!string.IsNullOrWhiteSpace(workingDirectory))
      {
        writer.WriteElementString("WorkingDirectory", workingDirectory);
      }
      writer.WriteEndElement();
      writer.WriteEndElement();

      writer.WriteEndElement();
      writer.WriteEndDocument();
    }

    return sb.ToString();
  }

  private static string SafeUserId()
  {
    // The task's Author is the interactive account. Some CI/sandbox contexts throw on
    // domain lookup, so this falls back to a fixed name rather than failing.
    try
    {
      var domain = Environment.UserDomainName;
      var user = Environment.UserName;
      return string.IsNullOrWhiteSpace(domain) ? user : domain + "\\" + user;
    }
    catch
    {
      return "Dramenex";
    }
  }

  private static string Combine(ProcessExecutionResult result)
  {
    var parts = new List<string>();
    if (!string.IsNullOrWhiteSpace(result.StandardOutput))
    {
      parts.Add(result.StandardOutput.Trim());
    }

    if (!string.IsNullOrWhiteSpace(result.StandardError))
    {
      parts.Add(result.StandardError.Trim());
    }

    // The exit code is always present. For example, stdout " ok\n", empty stderr and exit 1 give
    // "ok | exit 1".
    parts.Add($"exit {result.ExitCode}");
    return string.Join(" | ", parts);
  }

  private static void TryDelete(string path)
  {
    try
    {
      if (File.Exists(path))
      {
        File.Delete(path);
      }
    }
    catch
    {
      // Cleanup is best-effort: the Task Scheduler task is the durable artifact. The
      // staged XML is transient (under %TEMP%) and a stale one only wastes space.
    }
  }

  private static ProcessExecutionResult DefaultRunProcess(ProcessStartInfo psi)
  {
    // Process.Start returns null when no new process was started. The exception thrown instead is
    // caught by every caller and reported as a failure.
    using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {psi.FileName}.");
    // Output is drained before WaitForExit so a child writing more than the pipe buffer does not
    // block waiting for a reader.
    var stdout = process.StandardOutput.ReadToEnd();
    var stderr = process.StandardError.ReadToEnd();
    process.WaitForExit();
    return new ProcessExecutionResult(process.ExitCode, stdout, stderr);
  }
}

/// <summary>
/// Registers the Dramenex cell as a Linux systemd --user service (DESK-1).
///
/// A user service is not a child of the Desktop or the backend, so restarting/killing the
/// backend no longer tears the cell down. The unit is configured with Restart=on-failure,
/// so a failing cell restarts after a delay.
///
/// Registration is idempotent: it rewrites ~/.config/systemd/user/dramenex-cell.service and
/// runs daemon-reload + enable (+ start). Re-running install simply refreshes the unit.
/// All process interactions go through an injectable runProcess delegate so the
/// systemctl construction is unit-testable without a real systemd.
/// </summary>
public sealed class SystemdUserAutostartRegistrar : IDurableAutostartRegistrar
{
  /// <summary>Unit file name.</summary>
  public const string UnitFileName = "dramenex-cell.service";

  private readonly Func<ProcessStartInfo, ProcessExecutionResult> _runProcess;
  // Optional override of the unit directory. When null, ~/.config/systemd/user is
  // resolved from $XDG_CONFIG_HOME (or the HOME fallback).
  private readonly string? _unitDirectoryOverride;
  // Test seam: force Linux vs not, since IsSupported otherwise reflects the host OS.
  private readonly bool? _isSupportedOverride;

  public SystemdUserAutostartRegistrar()
    : this(DefaultRunProcess)
  {
  }

  public SystemdUserAutostartRegistrar(
    Func<ProcessStartInfo, ProcessExecutionResult> runProcess,
    string? unitDirectoryOverride = null,
    bool? isSupportedOverride = null)
  {
    _runProcess = runProcess;
    _unitDirectoryOverride = unitDirectoryOverride;
    _isSupportedOverride = isSupportedOverride;
  }

  /// <summary>
  /// The override lets tests force either answer regardless of the host OS.
  /// </summary>
  public bool IsSupported => _isSupportedOverride ?? OperatingSystem.IsLinux();

  /// <summary>The effective unit directory the write targets, for proof harnesses.</summary>
  public string UnitDirectory => _unitDirectoryOverride ?? Path.Combine(
    Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } configHome
      ? configHome
      : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
    "systemd",
    "user");

  public DurableAutostartResult Register(string installDir, string dramenexExe, string displayName, string? homeDir, string? serverUrl = null)
  {
    return RegisterWithStartMode(installDir, dramenexExe, displayName, homeDir, serverUrl, startNow: true);
  }

  /// <summary>
  /// Registers the durable cell. When startNow is false (DESK-1 launch-on-login without
  /// launch-now), the unit is written and enable()d — not enable --now — so the cell
  /// comes up at the next login without disturbing the Desktop's detached child.
  /// </summary>
  public DurableAutostartResult RegisterWithStartMode(string installDir, string dramenexExe, string displayName, string? homeDir, string? serverUrl, bool startNow)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(installDir);
    ArgumentException.ThrowIfNullOrWhiteSpace(dramenexExe);

    if (!IsSupported)
    {
      return DurableAutostartResult.NotSupported("systemd --user autostart is only available on Linux.");
    }

    // When running from a FUSE-mounted AppImage, systemd must reference the
    // AppImage path itself, not a /tmp/.mount_* path. Write a stable wrapper
    // script beside the AppImage that sets the env and execs the AppImage
    // path directly.
    var appImagePath = ResolveStableAppImagePath(dramenexExe);
    string? wrapperPath = null;

    if (appImagePath is not null)
    {
      try
      {
        // GetDirectoryName returns null only for a root path; installDir is used then.
        wrapperPath = Path.Combine(Path.GetDirectoryName(appImagePath) ?? installDir, WrapperFileName);
        // File.WriteAllText writes UTF-8 without a BOM, so #! stays the first bytes of the file.
        File.WriteAllText(wrapperPath, BuildAppImageWrapperScript(appImagePath, homeDir, serverUrl));
        // systemd runs ExecStart directly, so the script needs the execute bit for its #!/bin/sh
        // line to apply.
        TryRun("chmod", "+x", wrapperPath);
      }
      catch (Exception ex)
      {
        return DurableAutostartResult.Fail("Could not write the AppImage cell autostart wrapper.", ex.Message);
      }
    }

    // When using AppImage (wrapper present), the wrapper script carries the launch
    // env; the unit does not need them. Otherwise write them into the unit, with the
    // install dir as both working directory and product root.
    string unitPath;
    try
    {
      var unitDir = UnitDirectory;
      Directory.CreateDirectory(unitDir);
      unitPath = Path.Combine(unitDir, UnitFileName);

      if (wrapperPath is not null)
      {
        // The wrapper already exports the environment and runs the AppImage, so the unit gets no
        // environment, working directory or product root of its own.
        File.WriteAllText(unitPath, BuildUnitFile(
          wrapperPath,
          homeDir: null, serverUrl: null,
          workingDirectory: null,
          productInstallDirectory: null));
      }
      else
      {
        File.WriteAllText(unitPath, BuildUnitFile(
          dramenexExe,
          homeDir,
          serverUrl,
          workingDirectory: installDir,
          productInstallDirectory: installDir));
      }
    }
    catch (Exception ex)
    {
      return DurableAutostartResult.Fail("Could not write the systemd --user unit.", ex.Message);
    }

    // The reload must come before enable so systemd acts on the unit just written rather than a
    // cached earlier definition.
    var reload = RunSystemctl("daemon-reload");
    if (reload.ExitCode != 0)
    {
      return DurableAutostartResult.Fail("systemctl --user daemon-reload failed.", Combine(reload));
    }

    // --now starts the unit, but a unit that is already running is not restarted. A rewritten unit
    // then only takes effect at its next start.
    var enable = startNow
      ? RunSystemctl("enable", "--now", UnitFileName)
      : RunSystemctl("enable", UnitFileName);
    if (enable.ExitCode != 0)
    {
      return DurableAutostartResult.Fail(startNow ? "systemctl --user enable --now failed." : "systemctl --user enable failed.", Combine(enable));
    }

    // Best-effort lingering: without it the systemd user instance (and this service)
    // stops at logout. Reported as a note, not a failure — autostart still works while
    // the user has a session.
    var linger = TryRun("loginctl", "enable-linger", Environment.UserName);
    var detail = linger is not null && linger.ExitCode == 0
      ? "login lingering enabled"
      : "login lingering not enabled (" + (linger is null ? "loginctl unavailable" : Combine(linger)) + ") — the cell stops at logout";

    return DurableAutostartResult.Ok(
      "Registered the Dramenex cell as a systemd --user service (restart-on-failure).",
      artifactName: UnitFileName,
      artifactPath: unitPath,
      detail: detail);
  }

  public DurableAutostartResult Unregister(string displayName)
  {
    if (!IsSupported)
    {
      return DurableAutostartResult.NotSupported("systemd --user autostart is only available on Linux.");
    }

    // Disable runs before the unit file is deleted, because systemctl reads the file's [Install]
    // section to know which enablement links to remove. --now also stops a running cell. The
    // result is only used for the message and detail; deletion goes ahead whatever it returns.
    var disable = RunSystemctl("disable", "--now", UnitFileName);

    // Remove the unit file so daemon-reload forgets it entirely.
    var unitPath = Path.Combine(UnitDirectory, UnitFileName);
    var removed = false;
    try
    {
      if (File.Exists(unitPath))
      {
        File.Delete(unitPath);
        removed = true;
      }
    }
    catch
    {
      // Unit removal after disable is best-effort; a leftover disabled unit is inert.
    }

    // This reload runs after deletion so systemd drops the unit; its result is not checked.
    RunSystemctl("daemon-reload");

    return DurableAutostartResult.Ok(
      (removed || disable.ExitCode == 0) ? "Removed the Dramenex cell systemd --user service." : "Dramenex cell systemd --user service was not present.",
      artifactName: UnitFileName,
      artifactPath: null,
      detail: Combine(disable));
  }

  /// <summary>
  /// Builds the systemd --user unit. Plain ASCII description/env so the file reads cleanly
  /// under `systemctl --user cat`; quoted absolute paths handle install dirs with spaces.
  /// </summary>
  public static string BuildUnitFile(string dramenexExe, string? homeDir, string? serverUrl = null, string? workingDirectory = null, string? productInstallDirectory = null)
  {
    var sb = new System.Text.StringBuilder();
    sb.Append("[Unit]\n");
    sb.Append("Description=Dramenex durable cell (DESK-1)\n");
    sb.Append("After=network.target\n");
    sb.Append("\n");
    sb.Append("[Service]\n");
    // With Type=simple, systemd counts the service as started as soon as the process forks, so the
    // cell must stay in the foreground for failures to be seen.
    sb.Append("Type=simple\n");
    sb.Append("Environment=DRAMENEX_STACK_MANAGED_SPAWN=1\n");
    if (!string.IsNullOrWhiteSpace(homeDir))
    {
      sb.Append("Environment=").Append(QuoteAssignment("DRAMENEX_HOME_DIR", homeDir)).Append("\n");
    }

    if (!string.IsNullOrWhiteSpace(serverUrl))
    {
      sb.Append("Environment=").Append(QuoteAssignment("ASPNETCORE_URLS", serverUrl)).Append("\n");
    }

    // Absolute product roots baked in so the bundled node + lanvedor-pglite are found —
    // a systemd --user service does not inherit env from a Desktop GUI launch.
    if (!string.IsNullOrWhiteSpace(productInstallDirectory))
    {
      // On Windows the path is kept as given, since GetFullPath would resolve a Unix-style path
      // such as /opt/x against the current drive.
      var root = OperatingSystem.IsWindows() ? productInstallDirectory : Path.GetFullPath(productInstallDirectory);
      // For example, /opt/dramenex/ becomes root /opt/dramenex with prefix /opt/dramenex/. A bare
      // / is left alone and its prefix stays /.
      root = root.Length > 1 ? root.TrimEnd('/') : root;
      var prefix = root.EndsWith('/') ? root : root + "/";
      sb.Append("Environment=").Append(QuoteAssignment("DRAMENEX_INSTALL_DIR", root)).Append("\n");
      sb.Append("Environment=").Append(QuoteAssignment("LANVEDOR_PGLITE_PACKAGE_DIR", prefix + "packages/lanvedor-pglite")).Append("\n");
      sb.Append("Environment=").Append(QuoteAssignment("DRAMENEX_NODE_PATH", prefix + "runtime/node/node")).Append("\n");
    }

    if (!string.IsNullOrWhiteSpace(workingDirectory))
    {
      sb.Append("WorkingDirectory=").Append(workingDirectory).Append("\n");
    }

    sb.Append("ExecStart=").Append(QuotePath(dramenexExe)).Append(" cell\n");
    // Restart-on-failure: systemd relaunches the cell when its process exits non-zero,
    // after a 15-second delay.
    sb.Append("Restart=on-failure\n");
    sb.Append("RestartSec=15\n");
    sb.Append("\n");
    sb.Append("[Install]\n");
    // WantedBy=default.target makes enable start the cell whenever the user's systemd instance
    // starts.
    sb.Append("WantedBy=default.target\n");
    return sb.ToString();
  }

  private static string QuoteAssignment(string key, string value)
  {
    // systemd accepts a double-quoted "KEY=value" with backslash escapes, so a"b becomes
    // "KEY=a\"b".
    return $"\"{key}={value.Replace("\"", "\\\"")}\"";
  }

  private static string QuotePath(string path)
  {
    // systemd ExecStart wants shell-style splitting, but quoting is required when the
    // path contains spaces (e.g. ~/My App/dramenex).
    if (!path.Contains(' ') && !path.Contains('"'))
    {
      return path;
    }
    return "\"" + path.Replace("\"", "\\\"") + "\"";
  }

  /// <summary>
  /// Returns $APPIMAGE if the backend runs from a FUSE mount and the backing AppImage
  /// file still exists. Returns null for non-AppImage runs (dev, unpacked ELF).
  /// </summary>
  private static string? ResolveStableAppImagePath(string dramenexExe)
  {
    var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
    if (string.IsNullOrWhiteSpace(appImage) || !File.Exists(appImage))
    {
      return null;
    }

    // If the backend path is inside a FUSE mount, prefer the stable AppImage path.
    if (Path.GetFullPath(dramenexExe).StartsWith("/tmp/.mount_", StringComparison.Ordinal))
    {
      return appImage;
    }

    return null;
  }

  /// <summary>
  /// File name of the AppImage wrapper script, a /bin/sh script (distro-agnostic).
  /// </summary>
  public const string WrapperFileName = "dramenex-cell-autostart.sh";

  public static string BuildAppImageWrapperScript(string appImagePath, string? homeDir, string? serverUrl)
  {
    var sb = new System.Text.StringBuilder();
    sb.Append("#!/bin/sh\n");
    sb.Append("# Dramenex cell autostart wrapper (DESK-1). Generated by the installer.\n");
    sb.Append("# Uses the persistent AppImage path; avoids volatile FUSE mount paths.\n");
    // With set -e, any failing line stops the script before exec, and systemd sees the non-zero
    // exit.
    sb.Append("set -e\n");
    sb.Append("export DRAMENEX_STACK_MANAGED_SPAWN=1\n");
    if (!string.IsNullOrWhiteSpace(homeDir))
    {
      sb.Append("export DRAMENEX_HOME_DIR=").Append(ShellQuote(homeDir)).Append("\n");
    }

    if (!string.IsNullOrWhiteSpace(serverUrl))
    {
      sb.Append("export ASPNETCORE_URLS=").Append(ShellQuote(serverUrl)).Append("\n");
    }

    // exec replaces the shell, so the AppImage process becomes the unit's main process and its
    // exit code drives Restart=on-failure. --appimage-extract-and-run runs without a FUSE mount,
    // so no /tmp/.mount_ path ends up in the process.
    sb.Append("exec ").Append(ShellQuote(appImagePath)).Append(" --appimage-extract-and-run dramenex cell\n");
    return sb.ToString();
  }

  private static string ShellQuote(string value)
  {
    // Single quotes disable all shell expansion. An embedded quote closes the string, adds an
    // escaped quote and reopens it, so it's becomes 'it'\''s'.
    return "'" + value.Replace("'", "'\\''") + "'";
  }

  private ProcessExecutionResult RunSystemctl(params string[] args)
  {
    var psi = new ProcessStartInfo("systemctl")
    {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
    };
    // Every call targets the per-user manager, never the system one.
    psi.ArgumentList.Add("--user");
    foreach (var arg in args)
    {
      psi.ArgumentList.Add(arg);
    }

    try
    {
      return _runProcess(psi);
    }
    catch (Exception ex)
    {
      // 127 follows the shell's "command not found" convention, so a systemctl that cannot be
      // launched reads as an ordinary failed result.
      return new ProcessExecutionResult(127, string.Empty, ex.Message);
    }
  }

  private ProcessExecutionResult? TryRun(string fileName, params string[] args)
  {
    var psi = new ProcessStartInfo(fileName)
    {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
    };
    foreach (var arg in args)
    {
      psi.ArgumentList.Add(arg);
    }

    try
    {
      return _runProcess(psi);
    }
    catch
    {
      // null means the process could not be started, distinct from a result with a non-zero exit.
      return null;
    }
  }

  private static string Combine(ProcessExecutionResult result)
  {
    var parts = new List<string>();
    if (!string.IsNullOrWhiteSpace(result.StandardOutput))
    {
      parts.Add(result.StandardOutput.Trim());
    }

    if (!string.IsNullOrWhiteSpace(result.StandardError))
    {
      parts.Add(result.StandardError.Trim());
    }

    parts.Add($"exit {result.ExitCode}");
    return string.Join(" | ", parts);
  }

  private static ProcessExecutionResult DefaultRunProcess(ProcessStartInfo psi)
  {
    using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {psi.FileName}.");
    var stdout = process.StandardOutput.ReadToEnd();
    var stderr = process.StandardError.ReadToEnd();
    process.WaitForExit();
    return new ProcessExecutionResult(process.ExitCode, stdout, stderr);
  }
}

/// <summary>The captured outcome of one child-process invocation used by an autostart registrar.</summary>
public sealed record ProcessExecutionResult(int ExitCode, string StandardOutput, string StandardError);

/// <summary>
/// Placeholder for OSes with no durable autostart path.
/// </summary>
public sealed class UnsupportedAutostartRegistrar : IDurableAutostartRegistrar
{
  /// <summary>
  /// Both calls always return NotSupported and never touch the file system.
  /// </summary>
  public bool IsSupported => false;

  public DurableAutostartResult Register(string installDir, string dramenexExe, string displayName, string? homeDir, string? serverUrl = null)
  {
    return DurableAutostartResult.NotSupported("Durable autostart is not implemented on this OS.");
  }

  public DurableAutostartResult Unregister(string displayName)
  {
    return DurableAutostartResult.NotSupported("Durable autostart is not implemented on this OS.");
  }
}
