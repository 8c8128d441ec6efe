/*
 * Lists eight categories that a distilled fact can belong to.
 */
namespace Dramenex.Daemon.Import.Distill;

public enum DistillFactKind
{
    Decision,
    Convention,
    Stack,
    Architecture,
    Command,
    Env,
    Gotcha,
    Dependency
}
