/*
 * Bundles a machine's bearer token, its raw content key and its derived content key pair.
 */
using Dramenex.Crypto;

namespace Dramenex.Daemon.Resume;

public sealed record MachineContentCredentials(
    string Token,
    byte[] ContentKey,
    AgentSecretDerivation.ContentKeyPair ContentKeyPair);
