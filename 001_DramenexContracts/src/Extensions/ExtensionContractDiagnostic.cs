using System.Text.Json;
using Dramenex.Contracts.Http;
using Dramenex.Contracts.Json;
using Dramenex.Contracts.Jsonify;
using Dramenex.Contracts.Urls;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Equality compares all four fields; a default instance reads as failed with null details.
/// </summary>
public readonly record struct ExtensionContractDiagnostic(
    bool Ok,
    string? Code = null,
    string? Pointer = null,
    string? Message = null);
