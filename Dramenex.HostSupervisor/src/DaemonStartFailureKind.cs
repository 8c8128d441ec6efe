/*
 * Categories for why a daemon start failed, carried in failed operation results.
 */
namespace Dramenex.HostSupervisor;

public enum DaemonStartFailureKind
{
    Unknown = 0,
    NoCredentials = 1,
    AccountRejected = 2,
    ServerUnreachable = 3,
    RetiredServerUrl = 4,
    RegistrationFailed = 5,
    DatabaseResetRequired = 6,
}
