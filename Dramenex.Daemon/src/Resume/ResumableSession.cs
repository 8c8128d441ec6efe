/*
 * Immutable record pairing a session id and an active flag with its resumable metadata.
 */
namespace Dramenex.Daemon.Resume;

public sealed record ResumableSession(string Id, bool Active, ResumableMetadata Metadata);
