namespace Dramenex.Auth;

/// <summary>Asks for a native-work capability for one execution of the calling workflow run.</summary>
public sealed record WorkflowRunNativeWorkCapabilityIssueRequest(
    string ExecutionId);

/// <summary>
/// The retained start a native-work binding carries: the claim, the grant and generation it
/// started under, its writer fence and the digest of the start pin.
/// </summary>
public sealed record WorkflowRunNativeRetainedStartAuthority(
    string ClaimId,
    string GrantId,
    string GrantGeneration,
    string Fence,
    string StartPinDigest);
