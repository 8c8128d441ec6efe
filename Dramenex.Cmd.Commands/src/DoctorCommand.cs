/*
 * Prints a diagnostics report using paths, stores and options resolved from a host that is built
 * but never run. The sections come in a fixed order: version and platform, paths, configuration,
 * stored state, connectivity probes, then sandbox prerequisites. Probe failures are printed rather
 * than thrown, so the report always reaches the end and returns 0. On the Android companion the
 * report stops before the sandbox checks.
 */
using System.CommandLine;
using System.Reflection;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Logging;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Dramenex.Cmd.Commands;

internal static class DoctorCommand
{
    public static Command Build()
    {
        var cmd = new Command("doctor", "Print environment + connectivity diagnostics.");
        cmd.SetAction(async (_, ct) =>
        {
            // The host exists only to resolve services and is disposed when the action finishes.
            using var host = HostSetup.Create().Build();
            var paths = host.Services.GetRequiredService<Dramenex.Daemon.Configuration.DramenexPaths>();
            var credsStore = host.Services.GetRequiredService<CredentialsStore>();
            var settings = host.Services.GetRequiredService<SettingsStore>();
            var options = host.Services.GetRequiredService<IOptions<Dramenex.Daemon.Configuration.DramenexOptions>>().Value;

            Console.WriteLine("Dramenex .NET daemon — doctor report");
            Console.WriteLine("=================================");
            // Falls back to "0.0.0" when the assembly has no informational version attribute.
            Console.WriteLine("version       : " + DoctorCommand.GetInformationalVersion());
            Console.WriteLine("runtime       : " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
            Console.WriteLine("os            : " + System.Runtime.InteropServices.RuntimeInformation.OSDescription);
            if (AndroidTarget.IsEnabled)
            {
                Console.WriteLine("target        : Android (native companion)");
            }
            Console.WriteLine("arch          : " + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture);
            Console.WriteLine();

            // Only the first FileLoggerProvider among the registered logger providers is used; if
            // none is registered, the log directory lines are skipped.
            var fileLogger = host.Services.GetServices<Microsoft.Extensions.Logging.ILoggerProvider>()
                .OfType<FileLoggerProvider>().FirstOrDefault();
            Console.WriteLine("Paths");
            Console.WriteLine("  home dir    : " + paths.HomeDir);
            Console.WriteLine("  state logs  : " + paths.LogsDir);
            Console.WriteLine("  settings    : " + paths.SettingsFile);
            Console.WriteLine("  credentials : " + paths.CredentialsFile);
            if (fileLogger is not null)
            {
                Console.WriteLine("  log dir     : " + fileLogger.LogDirectory);
                var logFile = fileLogger.CurrentFilePath;
                if (logFile is not null) Console.WriteLine("  active log  : " + logFile);
            }
            Console.WriteLine();
            Console.WriteLine("Configuration");
            Console.WriteLine("  server url  : " + options.ServerUrl);
            Console.WriteLine("  relay url   : " + (options.RelayServerUrl ?? "(none)"));
            Console.WriteLine("  webapp url  : " + options.WebappUrl);
            Console.WriteLine("  cli proxy   : " + (string.IsNullOrWhiteSpace(options.CliProxyBaseUrl) ? "(not configured)" : options.CliProxyBaseUrl));
            Console.WriteLine($"  daemon api  : {options.DaemonLoopbackApiPort}");
            Console.WriteLine();

            // Only whether credentials exist is printed, never their content.
            var creds = await credsStore.ReadAsync(ct).ConfigureAwait(false);
            var st = await settings.ReadAsync(ct).ConfigureAwait(false);
            Console.WriteLine("State");
            Console.WriteLine("  auth        : " + (creds is null ? "missing" : "ok"));
            Console.WriteLine("  machine id  : " + (st.MachineId ?? "(unallocated)"));
            Console.WriteLine();
            Console.WriteLine("Connectivity");
            await ProbeAsync(options.ServerUrl.TrimEnd('/') + "/v1/system/health", "  server      ", ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(options.CliProxyBaseUrl))
            {
                // The CLI proxy is probed only when configured, and the configured API key is sent
                // as its bearer token.
                await ProbeAsync(options.CliProxyBaseUrl.TrimEnd('/') + "/models", "  cli proxy   ", ct, options.CliProxyApiKey).ConfigureAwait(false);
            }
            Console.WriteLine();
            Console.WriteLine("Sandbox prerequisites for this physical machine");
            // Android returns 0 here, before the sandbox inspection would run.
            if (AndroidTarget.IsEnabled)
            {
                Console.WriteLine("  managed sandbox : unsupported on the native Android companion");
                return 0;
            }
            var sandboxPrerequisites = ManagedExecutionEnvironmentService.InspectSandboxPrerequisites();
            Console.WriteLine("  backend     : " + sandboxPrerequisites.Backend);
            Console.WriteLine("  ready       : " + (sandboxPrerequisites.Ready ? "yes" : "no"));
            foreach (var check in sandboxPrerequisites.Checks)
            {
                // The status word is left-aligned in 11 characters so "ok" and "missing" line up
                // with the other labels in the report.
                Console.WriteLine($"  {(check.Ready ? "ok" : "missing"),-11}: {check.Label} — {check.Detail}");
                if (!check.Ready && !string.IsNullOrWhiteSpace(check.Repair))
                    Console.WriteLine("                Fix: " + check.Repair);
            }
            return 0;
        });
        return cmd;
    }

    /// <summary>
    /// Any HTTP status counts as an answer and is printed with its code. Every exception, including
    /// a timeout or cancellation, is caught and printed as unreachable, so later sections still
    /// run.
    /// </summary>
    private static async Task ProbeAsync(string url, string label, CancellationToken ct, string? bearerToken = null)
    {
        try
        {
            // Each probe uses its own client with a 5-second timeout, disposed after the single
            // request.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrWhiteSpace(bearerToken)) req.Headers.Add("Authorization", "Bearer " + bearerToken);
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            Console.WriteLine($"{label}: {(int)resp.StatusCode} {resp.ReasonPhrase} {url}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{label}: unreachable ({ex.GetType().Name}: {ex.Message}) {url}");
        }
    }

    private static string GetInformationalVersion()
        => System.Reflection.Assembly.GetExecutingAssembly()
               .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
           ?? "0.0.0";
}
