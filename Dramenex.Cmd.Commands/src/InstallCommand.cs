/*
 * Builds the console command that turns its options into an install request, asks the planner for
 * a plan, prints that plan, then hands it to the runner with a progress reporter that echoes each
 * event. A planning exception is reported on standard error and returns exit code 1. A runner
 * failure prints its error and any recovery hint and also returns 1. Success returns 0. The
 * default install directory depends on the operating system.
 */
using System.CommandLine;
using System.Runtime.InteropServices;
using Dramenex.Installation;
using Dramenex.HostSupervisor;

namespace Dramenex.Cmd.Commands;

/// <summary>
/// <c>dramenex install</c> — console install / repair / update / uninstall. No UI is involved;
/// destructive actions require <c>--apply</c> (dry run otherwise).
/// </summary>
internal static class InstallCommand
{
    public static Command Build()
    {
        var cmd = new Command("install", "Plan and run a Dramenex install / repair / update / uninstall (console; no UI).");

        var modeOpt = new Option<InstallMode>("--mode")
        {
            Description = "Install action: Install (default), Repair, Update, or Uninstall.",
            DefaultValueFactory = _ => InstallMode.Install
        };
        // AppContext.BaseDirectory is the folder the running program was loaded from, so by
        // default artifacts are taken from beside this binary.
        var sourceOpt = new Option<string>("--source")
        {
            Description = "Source directory holding the Dramenex artifacts to install (default: this binary's directory).",
            DefaultValueFactory = _ => AppContext.BaseDirectory
        };
        var installDirOpt = new Option<string>("--install-dir")
        {
            Description = "Target install directory (default: per-user Dramenex bin directory).",
            DefaultValueFactory = _ => DefaultInstallDirectory()
        };
        // Has no default factory, so when it is omitted the value is null and goes into the
        // request as null.
        var serverUrlOpt = new Option<string?>("--server-url")
        {
            Description = "Server URL to seed into the Dramenex home config (default: simple-mode default)."
        };
        // Bool flags default to false, so a bare invocation only plans and performs a dry run.
        var applyOpt = new Option<bool>("--apply")
        {
            Description = "Apply changes. Without this flag the install runs as a dry run (plan only)."
        };
        var autostartOpt = new Option<bool>("--configure-autostart")
        {
            Description = "Register Dramenex for OS startup as part of the install."
        };

        cmd.Options.Add(modeOpt);
        cmd.Options.Add(sourceOpt);
        cmd.Options.Add(installDirOpt);
        cmd.Options.Add(serverUrlOpt);
        cmd.Options.Add(applyOpt);
        cmd.Options.Add(autostartOpt);

        cmd.SetAction(async (parseResult, ct) =>
        {
            var mode = parseResult.GetValue(modeOpt);
            // The null-forgiving operator relies on the default factories above, which supply a
            // value whenever these options are omitted.
            var source = parseResult.GetValue(sourceOpt)!;
            var installDir = parseResult.GetValue(installDirOpt)!;
            var serverUrl = parseResult.GetValue(serverUrlOpt);
            var apply = parseResult.GetValue(applyOpt);
            var autostart = parseResult.GetValue(autostartOpt);

            // Arguments are positional and must match the InstallRequest constructor order. The
            // fourth is !apply, so leaving out --apply gives a dry-run request. The other literals
            // cannot be changed from the command line.
            var request = new InstallRequest(
                mode,
                source,
                installDir,
                !apply,
                autostart,
                false,
                CoreRuntimeProfile.CoreMinimal,
                serverUrl,
                true,
                InstallProduct.Dramenex,
                null,
                false,
                null,
                null);

            InstallPlan plan;
            // Only planning is guarded here; an exception becomes a message and exit code 1 before
            // anything is printed or run.
            try
            {
                plan = new DramenexInstallPlanner().Plan(request);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("FAILED to plan install: " + ex.Message);
                return 1;
            }

            // The header and step list are printed before running, so the whole plan is visible
            // even if execution later fails.
            Console.WriteLine($"Dramenex {mode} ({(apply ? "apply" : "dry run")})");
            Console.WriteLine("  source      : " + source);
            Console.WriteLine("  install dir : " + installDir);
            Console.WriteLine("  existing    : " + (plan.ExistingInstallDetected ? "yes" : "no"));
            if (plan.BackupDirectory is not null)
                Console.WriteLine("  backups     : " + plan.BackupDirectory);
            Console.WriteLine($"  steps       : {plan.Steps.Count}");
            foreach (var step in plan.Steps)
            {
                // Destructive takes precedence: a destructive step that is not required shows
                // [destructive], and a required non-destructive step shows no marker.
                var marker = step.Destructive ? " [destructive]" : step.Required ? "" : " [optional]";
                Console.WriteLine("    - " + step.Title + marker);
            }
            if (plan.HasWarnings)
            {
                Console.WriteLine("  warnings:");
                foreach (var w in plan.Warnings) Console.WriteLine("    ! " + w);
            }

            // Each event prints its status, step id and message, and appends the detail in
            // parentheses only when it has non-whitespace text.
            var progress = new Progress<InstallProgressEvent>(evt =>
            {
                Console.WriteLine($"  [{evt.Status}] {evt.StepId}: {evt.Message}"
                    + (string.IsNullOrWhiteSpace(evt.Detail) ? "" : " (" + evt.Detail + ")"));
            });

            // The runner is called even for a dry run, where only the final message differs here;
            // the command's cancellation token is passed on.
            var result = await new DramenexInstallRunner().RunAsync(plan, progress, ct).ConfigureAwait(false);
            if (result.Success)
            {
                Console.WriteLine(apply ? "OK  Install completed." : "OK  Dry run completed (no changes made).");
                return 0;
            }

            // Failures go to standard error, and the hint line is skipped when the runner gives no
            // non-blank hint.
            Console.Error.WriteLine("FAILED: " + result.Error);
            if (!string.IsNullOrWhiteSpace(result.RecoveryHint))
                Console.Error.WriteLine("  hint: " + result.RecoveryHint);
            return 1;
        });

        return cmd;
    }

    /// <summary>
    /// Per-user target, for example %LOCALAPPDATA%\Dramenex\bin on Windows or ~/Library/Application
    /// Support/Dramenex/bin on macOS.
    /// </summary>
    private static string DefaultInstallDirectory()
    {
        // Windows is checked first and uses the per-user LocalApplicationData folder with a
        // capitalised Dramenex folder.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "Dramenex", "bin");
        }

        // Other platforms use a lowercase folder: ~/.local/share/dramenex/bin.
        return OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Dramenex", "bin")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "dramenex", "bin");
    }
}
