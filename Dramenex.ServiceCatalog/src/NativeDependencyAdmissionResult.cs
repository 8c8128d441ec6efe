using Dramenex.Extensions.Abstractions;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Outcome of native-dependency admission. <c>not_applicable</c> is the only allowed
/// value for ordinary wasm-extension packages so they never traverse this gate.
/// </summary>
public readonly record struct NativeDependencyAdmissionResult(
    bool Allowed,
    string Code,
    string Message);
