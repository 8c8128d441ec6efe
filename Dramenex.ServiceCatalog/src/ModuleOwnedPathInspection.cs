/*
 * Holds a pass/fail flag and error messages from a path inspection.
 */
namespace Dramenex.ServiceCatalog;

public sealed record ModuleOwnedPathInspection(bool Succeeded, IReadOnlyList<string> Errors);
