/*
 * Compiles a TypeScript workflow node, given the graph and node as JSON objects, into a compiled
 * component.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

internal interface IWorkflowVNextTypeScriptCompiler
{
    Task<WorkflowVNextTypeScriptCompiledComponent> CompileAsync(
        JsonObject graph,
        JsonObject node,
        CancellationToken cancellationToken);
}
