/*
 * Lists the backend choices at the native layer, CPU or GPU, kept apart from the runtime's enum.
 */
namespace Dramenex.LiteRt.Native;

public enum NativeLiteRtBackend
{
    Cpu,
    Gpu
}
