/*
 * Exception type that carries the module id; the same id also appears in the message text.
 */
namespace Dramenex.PlatformServices;

public sealed class PlatformServiceUnavailableException : InvalidOperationException
{
    public PlatformServiceUnavailableException(string moduleId)
        : base($"Platform service '{moduleId}' is not running.")
    {
        ModuleId = moduleId;
    }

    public string ModuleId { get; }
}
