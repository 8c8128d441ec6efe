/*
 * Holds, in one immutable positional record, the identifiers, the expected and observed digests,
 * the per-area verification flags and the pinned object count for a filesystem grant.
 */
namespace Dramenex.NativeProcessIsolation;

/// <summary>
/// Record equality compares every member, so instances differing in any digest, flag or count are
/// unequal.
/// </summary>
internal sealed record NativeWindowsLpacFilesystemGrantFacts(
    string ScopeId,
    string ProfileName,
    string AppContainerSid,
    string ExpectedSourceManifestDigest,
    string ExpectedGrantManifestDigest,
    string ObservedSourceRootIdentityDigest,
    string ObservedFilesystemAclDigest,
    bool SourceReadOnlyVerified,
    bool ToolchainsReadExecuteVerified,
    bool OperationOutputWritableVerified,
    bool PrivateHomeWritableVerified,
    bool PrivateTempWritableVerified,
    bool OperationMetadataWriteDeniedVerified,
    int PinnedFileSystemObjectCount);
