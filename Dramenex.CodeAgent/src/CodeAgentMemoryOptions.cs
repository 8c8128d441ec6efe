/*
 * Defines a sealed record with no members, so all instances compare equal.
 */
namespace Dramenex.CodeAgent;

public sealed record CodeAgentMemoryOptions;
