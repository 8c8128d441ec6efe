namespace Dramenex.Code.Server;

/// <summary>The key a reuse receipt is filed under: the producer's result id and the consumer's invocation digest.</summary>
public sealed record ExecutionResultReuseKey(string ProducerResultId, string InvocationDigest);
