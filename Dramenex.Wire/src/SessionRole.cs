/*
 * WireJson writes "user" or "agent"; any other string makes reading throw.
 */
namespace Dramenex.Wire;

public enum SessionRole
{
    User = 0,
    Agent = 1
}
