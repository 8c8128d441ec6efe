namespace Dramenex.Extensions.Abstractions;

/// <summary>Preserved unsupported variant from newer host/API.</summary>
public sealed record UnknownVariant(string Name, string PayloadJson);
