using System.Security.Cryptography;
using Dramenex.Daemon.Configuration;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Persistence;

// Owns the lifecycle of daemon-generated machineId. Generated lazily when
// there is no existing machineId in settings. Thread-safe via the underlying
// SettingsStore lock.
public sealed class MachineIdProvisioner
{
    private readonly SettingsStore _settings;
    private readonly ILogger<MachineIdProvisioner> _logger;

    public MachineIdProvisioner(SettingsStore settings, ILogger<MachineIdProvisioner> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// This fast path reads without the lock. The value is checked again inside UpdateAsync, since
    /// another writer may set it between this read and taking the lock.
    /// </summary>
    public async Task<string> GetOrCreateAsync(CancellationToken ct = default)
    {
        var current = await _settings.ReadAsync(ct).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(current.MachineId))
        {
            return current.MachineId;
        }

        var fresh = NewMachineId();
        _logger.LogInformation("Provisioning new machineId {MachineId}.", fresh);
        var updated = await _settings.UpdateAsync(s =>
        {
            if (!string.IsNullOrEmpty(s.MachineId))
            {
                // Another process won the race; honor their value.
                fresh = s.MachineId!;
                return s;
            }
            s.MachineId = fresh;
            return s;
        }, ct).ConfigureAwait(false);
        // updated is what the callback returned, so its MachineId is set in both branches.
        return updated.MachineId ?? fresh;
    }

    public static string NewMachineId()
    {
        // 16-byte random -> lowercase hex.
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        // 16 bytes become 32 characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
