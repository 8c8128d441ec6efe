using Dramenex.Installation.Products;
using Xunit;

namespace Dramenex.Installation.Tests;

/// <summary>
/// The systemd --user registrar as the program picks it (DurableAutostartRegistrarFactory), with
/// systemctl and loginctl replaced by stand-in scripts on PATH that log their arguments.
/// </summary>
public sealed class SystemdAutostartTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary root, so calls.log and the unit file never carry over
    /// between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("dramenex-autostart-").FullName;
    /// <summary>
    /// PATH and XDG_CONFIG_HOME are process-wide, so the originals are kept here and put back in
    /// Dispose.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _log;

    public SystemdAutostartTests()
    {
        _log = Path.Combine(_root, "calls.log");
        var bin = Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName;
        // systemctl exits 0 and loginctl exits 1, yet the registration test still expects success.
        WriteScript(Path.Combine(bin, "systemctl"), "0");
        WriteScript(Path.Combine(bin, "loginctl"), "1");
        // Prepending bin makes these scripts win over any real systemctl or loginctl.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
    }

    private void WriteScript(string path, string exitCode)
    {
        // Each call appends "name args" to calls.log. $2 is the verb because $1 is "--user":
        // "systemctl --user daemon-reload" has $2 = daemon-reload. When $2 matches FAIL_VERB, the
        // script exits 3.
        File.WriteAllText(path,
            "#!/bin/sh\n" +
            $"echo \"$(basename \"$0\") $*\" >> '{_log}'\n" +
            $"if [ \"$2\" = \"$FAIL_VERB\" ]; then echo failed >&2; exit 3; fi\nexit {exitCode}\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [Fact]
    public void Register_writes_the_unit_file_then_reloads_and_enables_it()
    {
        if (!OperatingSystem.IsLinux()) return;
        var install = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
        var exe = Path.Combine(install, "dramenex");
        var home = Path.Combine(_root, "home");

        var registrar = DurableAutostartRegistrarFactory.ForCurrentOs();
        var result = registrar.RegisterWithStartMode(install, exe, "Dramenex", home, "http://127.0.0.1:13040", startNow: true);

        Assert.True(result.Success, result.Message + " " + result.Detail);
        // The unit file lands under the XDG_CONFIG_HOME set in the constructor, not under the real
        // home.
        var unitPath = Path.Combine(_root, "config", "systemd", "user", SystemdUserAutostartRegistrar.UnitFileName);
        Assert.Equal(unitPath, result.ArtifactPath);
        var unit = File.ReadAllText(unitPath);
        Assert.Contains("ExecStart=" + exe + " cell", unit);
        Assert.Contains("DRAMENEX_HOME_DIR=" + home, unit);
        Assert.Contains("ASPNETCORE_URLS=http://127.0.0.1:13040", unit);
        Assert.Contains("WorkingDirectory=" + install, unit);
        Assert.Contains("Restart=on-failure", unit);
        // Only systemctl lines are compared, since loginctl calls are logged too. The order
        // matters: the reload comes before enable.
        Assert.Equal(
            ["systemctl --user daemon-reload", "systemctl --user enable --now dramenex-cell.service"],
            File.ReadAllLines(_log).Where(line => line.StartsWith("systemctl", StringComparison.Ordinal)));
    }

    [Fact]
    public void A_failed_reload_fails_the_registration_and_enables_nothing()
    {
        if (!OperatingSystem.IsLinux()) return;
        // The scripts read FAIL_VERB from the inherited environment. The finally block clears it
        // so later tests see working scripts.
        Environment.SetEnvironmentVariable("FAIL_VERB", "daemon-reload");
        try
        {
            var result = DurableAutostartRegistrarFactory.ForCurrentOs()
                .Register(_root, Path.Combine(_root, "dramenex"), "Dramenex", Path.Combine(_root, "home"));

            Assert.False(result.Success);
            Assert.Contains("daemon-reload", result.Message);
            Assert.DoesNotContain(File.ReadAllLines(_log), line => line.Contains("enable", StringComparison.Ordinal));
        }
        finally
        {
            Environment.SetEnvironmentVariable("FAIL_VERB", null);
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Directory.Delete(_root, recursive: true);
    }
}
