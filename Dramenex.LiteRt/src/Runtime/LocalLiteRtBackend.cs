/*
 * Lists the backend choices offered by the runtime layer, CPU or GPU.
 */
namespace Dramenex.LiteRt.Runtime;

public enum LocalLiteRtBackend
{
    Cpu,
    Gpu
}
