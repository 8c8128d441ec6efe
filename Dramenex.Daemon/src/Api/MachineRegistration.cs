/*
 * Immutable record pairing a machine id, two version numbers and key bytes.
 */
namespace Dramenex.Daemon.Api;

public sealed record MachineRegistration(
    string Id,
    int MetadataVersion,
    int DaemonStateVersion,
    byte[] EncryptionKey);
