/*
 * Turns data-key credentials into a MachineRegistration for the given machine id; null
 * credentials, a null or empty id, and credentials without data-key material are rejected with
 * exceptions.
 */
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Persistence;

namespace Dramenex.Daemon.Bootstrap;

/// <summary>Builds the machine membership registration request from local data-key credentials.</summary>
public static class MachineMembershipRegistration
{
    public static MachineRegistration Create(Credentials credentials, string machineId)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrEmpty(machineId);
        if (!credentials.IsDataKey) throw new InvalidOperationException("Auth V3 machine credentials are missing data-key encryption material.");

        return new MachineRegistration(machineId, 1, 0, credentials.MachineKey);
    }
}
