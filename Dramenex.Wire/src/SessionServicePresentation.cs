/*
 * WireJson writes "detail", "milestone", "warning", "error"; any other string makes reading throw.
 */
namespace Dramenex.Wire;

public enum SessionServicePresentation
{
    Detail = 0,
    Milestone,
    Warning,
    Error
}
