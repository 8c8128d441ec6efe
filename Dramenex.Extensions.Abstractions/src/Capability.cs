namespace Dramenex.Extensions.Abstractions;

/// <summary>Required or optional host capability.</summary>
public sealed record Capability(string Name, bool Optional);
