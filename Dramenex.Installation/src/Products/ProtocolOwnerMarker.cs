/*
 * Ownership facts serialized into the marker value of a protocol registration.
 */
namespace Dramenex.Installation.Products;

internal sealed record ProtocolOwnerMarker(
    string Kind,
    string ProductId,
    string ApplicationId,
    string EntryPointId,
    string Scheme,
    string InstallDirectory,
    string Executable,
    string Command);
