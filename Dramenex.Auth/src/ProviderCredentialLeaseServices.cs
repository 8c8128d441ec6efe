namespace Dramenex.Auth;

/// <summary>Issues an opaque lease for an eligible encrypted provider account.</summary>
public sealed record IssueProviderCredentialLeaseRequest(
    string ProviderAccountId,
    string SessionId,
    string ExecutionEnvironmentId,
    string Model,
    string Capability,
    long WriterFencingToken);

/// <summary>Returns the lease secret with its expiry.</summary>
public sealed record IssueProviderCredentialLeaseResponse(
    string LeaseId,
    string LeaseToken,
    long ExpiresAtMs,
    string ExecutionEnvironmentId);

/// <summary>Redeems an execution grant and writer fence for one exact encrypted envelope.</summary>
public sealed record ClaimProviderCredentialLeaseRequest(
    string LeaseToken,
    string ExecutionGrantToken,
    long WriterFencingToken);

/// <summary>Renews a lease for the same exact envelope after execution starts.</summary>
public sealed record RenewProviderCredentialLeaseRequest(
    string LeaseId,
    string ExecutionGrantToken,
    long WriterFencingToken);

/// <summary>Returns only the sealed envelope selected when the lease was issued.</summary>
public sealed record ClaimProviderCredentialLeaseResponse(
    string LeaseId,
    string ProviderAccountId,
    string SessionId,
    string SealedCredential,
    string Model,
    string Capability,
    long ExpiresAtMs);

/// <summary>The target public key and trusted machine and workspace identity.</summary>
public sealed record ProviderCredentialLeaseTarget(
    string MachineExchangePublicKey,
    string MachineId,
    string ExecutionEnvironmentId);
