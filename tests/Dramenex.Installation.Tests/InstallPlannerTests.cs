using Xunit;

namespace Dramenex.Installation.Tests;

/// <summary>DramenexInstallPlanner over the real disk: a fresh install and a repair over an existing one.</summary>
public sealed class InstallPlannerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dramenex-plan-").FullName;
    /// <summary>
    /// A fixed clock makes the backup directory name predictable: year, month and day, a dash, then
    /// hour, minute and second, in UTC.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);

    /// <summary>
    /// The binary sits under source/publish while the returned path is source, so the planner has
    /// to find the publish folder itself.
    /// </summary>
    private string Source()
    {
        var source = Directory.CreateDirectory(Path.Combine(_root, "source", "publish")).FullName;
        File.WriteAllText(Path.Combine(source, DramenexInstallPlanner.BinaryName("dramenex")), "new");
        return Path.Combine(_root, "source");
    }

    private static InstallPlan Plan(InstallRequest request) =>
        new DramenexInstallPlanner(new PhysicalInstallFileSystem(), () => Now).Plan(request);

    [Fact]
    public void Fresh_install_copies_the_discovered_binary_without_backups()
    {
        var install = Path.Combine(_root, "install");
        // The install directory does not exist yet, so no existing install is detected.
        var plan = Plan(InstallRequest.SimpleProductInstall(Source(), install));

        Assert.False(plan.ExistingInstallDetected);
        Assert.Null(plan.BackupDirectory);
        Assert.DoesNotContain(plan.Steps, s => s.Kind == InstallStepKind.BackupFile);
        var copy = Assert.Single(plan.Steps, s => s.Id == "copy-dramenex");
        Assert.Equal(Path.Combine(_root, "source", "publish", DramenexInstallPlanner.BinaryName("dramenex")), copy.Path);
        Assert.Equal(Path.Combine(install, DramenexInstallPlanner.BinaryName("dramenex")), copy.TargetPath);
        // The exact step list and order; a fresh install ends by launching the cell host.
        Assert.Equal(
            ["detect-existing-install", "create-install-directory", "copy-dramenex", "copy-platform-service",
             "write-install-state", "seed-home-config", "configure-autostart", "launch-cell-host"],
            plan.Steps.Select(s => s.Id));
        // The source has no platform service artifact. Its copy step is still planned, and a
        // warning is added.
        Assert.Contains(plan.Warnings, w => w.StartsWith("Dramenex platform service artifact was not found", StringComparison.Ordinal));
    }

    [Fact]
    public void Repair_backs_up_the_installed_binary_before_replacing_it()
    {
        var install = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
        var installed = Path.Combine(install, DramenexInstallPlanner.BinaryName("dramenex"));
        // An existing binary is what makes the plan detect an install and back it up.
        File.WriteAllText(installed, "old");

        var plan = Plan(new InstallRequest(InstallMode.Repair, Source(), install));

        Assert.True(plan.ExistingInstallDetected);
        Assert.Equal(Path.Combine(install, ".backups", "20260304-050607"), plan.BackupDirectory);
        var ids = plan.Steps.Select(s => s.Id).ToList();
        // Backup must come before copy, or the old binary would be overwritten before it is saved.
        Assert.True(ids.IndexOf("backup-dramenex") < ids.IndexOf("copy-dramenex"));
        var backup = plan.Steps.Single(s => s.Id == "backup-dramenex");
        Assert.Equal(installed, backup.Path);
        Assert.Equal(Path.Combine(plan.BackupDirectory!, DramenexInstallPlanner.BinaryName("dramenex")), backup.TargetPath);
        // Repair does not launch the cell host.
        Assert.DoesNotContain("launch-cell-host", ids);
    }

    [Fact]
    public void Uninstall_plans_only_detection_and_removal()
    {
        var install = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
        var plan = Plan(new InstallRequest(InstallMode.Uninstall, Source(), install));
        Assert.Equal(["detect-existing-install", "remove-install-files"], plan.Steps.Select(s => s.Id));
    }

    [Fact]
    public async Task Applied_plan_copies_the_binary_writes_state_and_seeds_the_home()
    {
        var home = Path.Combine(_root, "home");
        // The variable is process-wide. It points the home at the temp root and is cleared in
        // finally.
        Environment.SetEnvironmentVariable("DRAMENEX_HOME_DIR", home);
        try
        {
            var install = Path.Combine(_root, "install");
            // DryRun is false, so the runner really writes files.
            var request = new InstallRequest(InstallMode.Install, Source(), install, DryRun: false, ServerUrl: "http://127.0.0.1:3005");
            var result = await new DramenexInstallRunner().RunAsync(Plan(request));

            Assert.True(result.Success, result.Error);
            Assert.Equal("new", File.ReadAllText(Path.Combine(install, DramenexInstallPlanner.BinaryName("dramenex"))));
            Assert.Contains("\"mode\": \"Install\"", File.ReadAllText(Path.Combine(install, "install-state.json")));
            Assert.True(File.Exists(Path.Combine(home, "config.json")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DRAMENEX_HOME_DIR", null);
        }
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
