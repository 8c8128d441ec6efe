/*
 * Tool providers return tool definitions; each tool's effect is classified.
 */
namespace Dramenex.CodeAgent;

public interface ICodeAgentToolProvider
{
    IReadOnlyList<ToolDefinition> GetTools();
}

public enum ToolEffectKind
{
    ReadOnly = 0,
    WorkspaceWrite = 1,
    KnowledgeWrite = 2,
}
