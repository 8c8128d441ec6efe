/*
 * Pairs the authoritative identity, invocation digest, status and receipt of an execution result,
 * and a verified artifact reference with its bytes.
 */
namespace Dramenex.Code.Server;

using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;

public sealed record AuthoritativeExecutionProducer(
    ValidatedExecutionWorkIdentitySnapshot Identity,
    string InvocationDigest,
    string Status,
    ExecutionResultReceipt Receipt);

public sealed record ExecutionVerifiedArtifact(
    ExecutionResultArtifact Reference,
    byte[] Content);
