using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// A single gate diff in portable form: a path, a kind string and the
/// expected/actual values as untyped JsonElements.
/// </summary>
public sealed record PortableDiff(
    string Path,
    string Kind,
    JsonElement? Expected,
    JsonElement? Actual);
