using System.Text.Json.Serialization;
using Dramenex.Contracts;

namespace Dramenex.Code.Server;

/// <summary>Gateway-resolved, authenticated inputs required to build one execution Git source.</summary>
public sealed record AuthorizedExecutionSourceRequest(
    string AccountId,
        string ProjectId,
        string WorkId,
    string AttemptId,
    string RepositoryId,
    string CanonicalRepositoryUrl,
    string AuthorizedCommitSha
);

/// <summary>Bounded repository credential grant returned by Account authority for authenticated Code source verification.</summary>
public sealed record ExecutionSourceRepositoryGrant(
    string AccountId,
    string ProjectId,
    string RepositoryId,
    string CanonicalRepositoryUrl,
    string CredentialMode,
    string CredentialHandle,
    string CredentialRevision
);

/// <summary>Exact authenticated source closure accepted before an execution attempt is issued.</summary>
public sealed record ExecutionSourceVerifiedClosure(
    string AccountId,
    string ProjectId,
    string RepositoryId,
    string RepositoryUrl,
    string CommitSha,
    string TreeSha,
    string SourceClosureDigest,
    string SubmodulePolicy,
    string LfsPolicy,
    IReadOnlyList<ExecutionSubmoduleIdentity> Submodules,
    IReadOnlyList<ExecutionLfsObjectIdentity> LfsObjects,
    long VerifiedAt
);

/// <summary>Grant delivered only over the authenticated Isolate gateway transport for a prepared runtime.</summary>
public sealed record ExecutionSourceGitGatewayGrant(
    string CanonicalRepositoryUrl,
    string AuthorizedCommitSha,
    string GitTransportUrl,
    [property: JsonIgnore] string HttpAuthorization
)
{
    /// <summary>
    /// Declared outside the positional parameters, so it is optional, defaults to null, is not part
    /// of Deconstruct, and is still serialized.
    /// </summary>
    public string? GatewayOrigin { get; init; }

    /// <summary>
    /// Records otherwise generate a ToString that prints every property, HttpAuthorization
    /// included, so this override lists only the repository and commit and writes a fixed
    /// placeholder for the header. GitTransportUrl and GatewayOrigin are left out too.
    /// </summary>
    public override string ToString() => $"ExecutionSourceGitGatewayGrant(Repository={CanonicalRepositoryUrl}, Commit={AuthorizedCommitSha}, HttpAuthorization=[redacted])";
}
