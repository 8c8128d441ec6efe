/*
 * Scans the modules tree under a home directory for install-state files and keeps only modules
 * that are activatable, whose package digest equals the active digest, and whose package authority
 * verifies. Each well-formed "scheduled" background-service declaration for an enabled,
 * server-placed component becomes an InstalledBackgroundService. Unreadable or unverifiable
 * modules are skipped, so one bad module does not fail the scan. The composition class registers
 * this catalog in dependency injection, along with the validated runtime options, the event sink,
 * the runtime and a dispatcher, and exposes the dispatcher singleton as the hosted service.
 */
using Dramenex.Cell.Db;
using Dramenex.ControlPlane;
using Dramenex.Extensions.Broker;
using Dramenex.NativeProcessIsolation;
using Dramenex.ServiceCatalog;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json;

namespace Dramenex.Code.Server;

// Enumerates ONLY current, unambiguous, verified installed server scheduled contributions.
// Discovery never starts code.
internal sealed class InstalledBackgroundServiceCatalog(string homeDirectory) : IInstalledBackgroundServiceCatalog
{
    public const string Kind = "backgroundServices";
    public const string GuestWorld = "dramenex:contribution/contribution@1.0.0";
    public IReadOnlyList<InstalledBackgroundService> ListScheduled()
    {
        // The path is made absolute, so enumerated state paths and derived directories are
        // absolute too. A missing modules directory yields an empty list.
        var modules = Path.GetFullPath(Path.Combine(homeDirectory, "modules"));
        if (!Directory.Exists(modules)) return [];
        var results = new List<InstalledBackgroundService>();
        foreach (var statePath in Directory.EnumerateFiles(modules, "module-install-state.json", SearchOption.AllDirectories))
        {
            ModuleInstallState? state;
            string directory;
            VerifiedPackageAuthority authority;
            // A state file that cannot be read or parsed skips only that module.
            try { state = JsonSerializer.Deserialize<ModuleInstallState>(ModuleInstallStateFile.ReadAllText(statePath), ControlPlaneJson.Options); } catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { continue; }
            // A module whose installed package digest is not the active digest contributes
            // nothing.
            if (state is null || !InstalledPackageAuthority.IsActivatable(state) || !string.Equals(state.PackageDigest, state.ActiveDigest, StringComparison.Ordinal)) continue;
            directory = Path.GetDirectoryName(statePath)!;
            try { authority = InstalledPackageAuthority.Verify(state, directory); }
            catch (Exception error) when (error is InvalidOperationException or FileNotFoundException or IOException or UnauthorizedAccessException or JsonException) { continue; }
            // A record without a "backgroundServices" array contributes nothing; each array
            // element is then parsed on its own.
            if (!authority.Record.Contributions.TryGetProperty(Kind, out var declarations) || declarations.ValueKind != JsonValueKind.Array) continue;
            foreach (var declaration in declarations.EnumerateArray())
                if (TryScheduled(authority, declaration, out var service)) results.Add(service!);
        }
        // Any (package, digest, contribution) key seen more than once is dropped entirely, not
        // deduplicated. For example, two state files declaring id "sync" for the same package and
        // digest both vanish. The survivors are ordered by package id, then contribution id, by
        // ordinal comparison.
        return [.. results.GroupBy(item => (item.PackageId, item.PackageDigest, item.ContributionId))
            .Select(group => group.Count() == 1 ? group.Single() : null)
            .Where(item => item is not null).Cast<InstalledBackgroundService>()
            .OrderBy(item => item.PackageId, StringComparer.Ordinal).ThenBy(item => item.ContributionId, StringComparer.Ordinal)];
    }

    private static bool TryScheduled(VerifiedPackageAuthority authority, JsonElement declaration, out InstalledBackgroundService? service)
    {
        service = null;
        // A declaration must be an object with non-blank "id", "component" and "archetype"
        // strings, and the archetype must be exactly "scheduled", compared case-sensitively.
        if (declaration.ValueKind != JsonValueKind.Object || !Text(declaration, "id", out var id) || !Text(declaration, "component", out var componentId) || !Text(declaration, "archetype", out var archetype) || !string.Equals(archetype, "scheduled", StringComparison.Ordinal)) return false;
        // The installed component row is matched case-insensitively, while the authority lookup
        // uses whatever matching ComponentFor applies.
        var component = authority.ComponentFor(componentId); var installed = authority.State.Components.SingleOrDefault(row => string.Equals(row.ComponentId, componentId, StringComparison.OrdinalIgnoreCase));
        if (component is null || installed is null || !installed.Enabled || !string.Equals(component.World, GuestWorld, StringComparison.Ordinal) || !IsServerPlacement(installed)) return false;
        // intervalMs must be an integer from 1000 to 86,400,000 inclusive (one second to 24
        // hours). A value of 500 rejects the whole declaration rather than being clamped.
        if (!declaration.TryGetProperty("schedule", out var schedule) || schedule.ValueKind != JsonValueKind.Object || !schedule.TryGetProperty("intervalMs", out var intervalValue) || !intervalValue.TryGetInt32(out var interval) || interval is < 1000 or > 86_400_000) return false;
        // A missing or non-integer timeoutMs becomes 5000, and the result is then clamped to
        // 1..30000. For example, 60000 becomes 30000 and -5 becomes 1.
        var timeout = declaration.TryGetProperty("timeoutMs", out var timeoutValue) && timeoutValue.ValueKind == JsonValueKind.Number && timeoutValue.TryGetInt32(out var configured) ? configured : 5000; timeout = Math.Clamp(timeout, 1, 30000);
        // Clone detaches the declaration from the record's JSON document, so the stored element
        // stays usable on its own.
        service = new InstalledBackgroundService(authority.State.ModuleId, authority.State.PackageDigest, id, componentId, component.AbsolutePath, interval, timeout, declaration.Clone(), authority);
        return true;
    }
    private static bool IsServerPlacement(ModuleComponentInstallState component)
    {
        // Cells "client" and "target" are always rejected, even when the placement says server.
        if (string.Equals(component.Cell, "client", StringComparison.OrdinalIgnoreCase) || string.Equals(component.Cell, "target", StringComparison.OrdinalIgnoreCase)) return false;
        // An explicit placement kind overrides the cell: "server" or "currentMachine" is accepted
        // and any other kind is rejected. Without a placement kind, the cell itself must be
        // "server".
        var explicitKind = component.Placement?.Kind; if (!string.IsNullOrWhiteSpace(explicitKind)) return string.Equals(explicitKind, "server", StringComparison.OrdinalIgnoreCase) || string.Equals(explicitKind, "currentMachine", StringComparison.OrdinalIgnoreCase); return string.Equals(component.Cell, "server", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Outputs "" when absent, and treats a whitespace-only string as missing.
    /// </summary>
    private static bool Text(JsonElement value, string name, out string text) { text = ""; return value.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(text = element.GetString()!); }
}

internal static class InstalledBackgroundServiceComposition
{
    public static IServiceCollection Add(IServiceCollection services, string homeDirectory, BackgroundServiceRuntimeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(services); ArgumentException.ThrowIfNullOrWhiteSpace(homeDirectory);
        // The first two default values match the catalog's interval bounds. Defaults and caller
        // options both pass through validation before registration.
        var validated = BackgroundServiceRuntimeOptionsValidation.Validate(options ?? new BackgroundServiceRuntimeOptions(1000, 86_400_000, 4, 500, 60000, 1048576, 131072, 64));
        // TryAdd leaves any earlier registration in place, so an options instance registered
        // beforehand is the one the runtime resolves.
        services.TryAddSingleton(validated); services.TryAddSingleton<IInstalledBackgroundServiceCatalog>(_ => new InstalledBackgroundServiceCatalog(homeDirectory));
        services.TryAddSingleton<IInstalledContributionEventSink>(serviceProvider => new InstalledContributionEventSink(serviceProvider.GetRequiredService<IDbContextFactory<CellDbContext>>(), serviceProvider.GetRequiredService<IExtensionCapabilityBroker>()));
        services.TryAddSingleton(serviceProvider => new BackgroundServiceRuntime(serviceProvider.GetRequiredService<IDbContextFactory<CellDbContext>>(), serviceProvider.GetRequiredService<IInstalledBackgroundServiceCatalog>(), serviceProvider.GetRequiredService<IInstalledContributionInvoker>(), serviceProvider.GetRequiredService<IExtensionCapabilityBroker>(), serviceProvider.GetRequiredService<ControlEventPublisher>(), serviceProvider.GetRequiredService<ILogger<BackgroundServiceRuntime>>(), serviceProvider.GetRequiredService<BackgroundServiceRuntimeOptions>(), null, serviceProvider.GetRequiredService<IInstalledPackageDirectory>()));
        services.TryAddSingleton<BackgroundServiceDispatcher>();
        // The hosted service resolves the same singleton, so the instance the host starts is the
        // one other consumers receive.
        services.AddHostedService(serviceProvider => serviceProvider.GetRequiredService<BackgroundServiceDispatcher>());
        return services;
    }
}
