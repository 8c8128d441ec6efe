using System.Text.Json;
using Dramenex.PlatformServices.AutoUpdate;

namespace Dramenex.PlatformServices.Telemetry;

/// <summary>
/// Records unhandled exceptions of this process as crash reports (one JSON file each) under
/// {HomeDir}/crash-reports, or DRAMENEX_CRASH_REPORT_DIR when set. DRAMENEX_CRASH_TELEMETRY=0
/// turns it off. Disposing the reporter removes the handler.
/// </summary>
public sealed class CrashTelemetryReporter : IDisposable
{
    private readonly string _product;
    private readonly string _component;
    private readonly string _version;
    private readonly string _directory;
    private int _disposed;

    private CrashTelemetryReporter(string product, string component, string version, string directory)
    {
        _product = product;
        _component = component;
        _version = version;
        _directory = directory;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
    }

    /// <summary>Null when the environment turns crash telemetry off; a using of null is fine.</summary>
    public static CrashTelemetryReporter? InstallFromEnvironment(string product, string component, string? version)
    {
        if (Environment.GetEnvironmentVariable("DRAMENEX_CRASH_TELEMETRY") is "0" or "false" or "off")
            return null;
        var directory = Environment.GetEnvironmentVariable("DRAMENEX_CRASH_REPORT_DIR")
            ?? Path.Combine(RuntimeHomePaths.HomeDir, "crash-reports");
        return new CrashTelemetryReporter(product, component, version ?? VersionProvider.Current, directory);
    }

    /// <summary>Writes one crash report and returns its path, or null when it could not be written.</summary>
    public string? Report(Exception exception, bool terminating)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            var now = DateTimeOffset.UtcNow;
            var path = Path.Combine(_directory, $"{_component}-{now:yyyyMMddTHHmmssfff}-{Environment.ProcessId}.json");
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                product = _product,
                component = _component,
                version = _version,
                timestampUtc = now,
                processId = Environment.ProcessId,
                os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                terminating,
                exceptionType = exception.GetType().FullName,
                message = exception.Message,
                stackTrace = exception.ToString(),
            }));
            return path;
        }
        catch
        {
            return null;
        }
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
            Report(exception, e.IsTerminating);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
    }
}
