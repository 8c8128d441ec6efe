namespace Dramenex.CodeAgent.Memory;

/// <summary>A memory section declared by a manifest: its slug and whether it is required.</summary>
public sealed record DeclaredMemorySection(string Slug, bool Required);
