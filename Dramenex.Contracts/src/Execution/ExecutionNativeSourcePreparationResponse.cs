namespace Dramenex.Contracts.Execution;

/// <summary>
/// Result of a gateway-native source preparation validation request.
/// </summary>
public sealed record ExecutionNativeSourcePreparationResponse(
    bool Accepted,
    string DenialCode,
    string Nonce,
    string RequestDigest,
    long ValidatedAtUnixMilliseconds,
    ExecutionNativeSourcePreparationReceipt Receipt);
