/*
 * Kinds of result from dispatching a resume spawn, including unknown.
 */
namespace Dramenex.Code.Server
{
    internal enum ResumeSpawnDispatchKind
    {
        Started,
        DirectoryCreationRequired,
        Unknown
    }
}
