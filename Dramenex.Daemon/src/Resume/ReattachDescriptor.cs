/*
 * Immutable record pairing a session id and an active flag with an optional encryption key.
 */
namespace Dramenex.Daemon.Resume;

public sealed record ReattachDescriptor(string Id, bool Active, byte[]? EncryptionKey);
