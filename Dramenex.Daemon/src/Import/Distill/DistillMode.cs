/*
 * Lists the distill outputs: facts, pack, or both together.
 */
namespace Dramenex.Daemon.Import.Distill;

public enum DistillMode
{
    Facts,
    Pack,
    Both
}
