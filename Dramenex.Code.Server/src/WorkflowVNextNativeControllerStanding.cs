/*
 * Standing of a native controller: current, superseded or lapsed.
 */
namespace Dramenex.Code.Server;

internal enum WorkflowVNextNativeControllerStanding
{
    Current,
    Superseded,
    Lapsed
}
