using System.Collections.Generic;

namespace Dramenex.Extensions.Abstractions;

/// <summary>Network-free validation output safe to show in diagnostics.</summary>
public sealed record ConfigurationReport(bool Valid, IReadOnlyList<string> Diagnostics);
