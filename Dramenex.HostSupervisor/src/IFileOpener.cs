/*
 * Opens a log file, folder or link for HostSupervisor; replaceable in tests.
 */
namespace Dramenex.HostSupervisor;

public interface IFileOpener
{
    void Open(string target);
}
