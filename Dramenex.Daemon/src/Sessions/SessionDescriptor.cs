namespace Dramenex.Daemon.Sessions;

/// <summary>Identifier, sequence number and encryption key of a session.</summary>
public sealed record SessionDescriptor(string Id, int Seq, byte[] EncryptionKey);
