namespace Dramenex.CodeAgent;

/// <summary>A bounded source extent for a candidate AI-Code code symbol.</summary>
public sealed record ProjectIntelligenceSymbolLocation(string Path, int StartLine, int EndLine);
