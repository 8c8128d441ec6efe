/*
 * Declares immutable records for execution results: a verified bundle, plus the request and
 * decision exchanged when a result artifact is admitted.
 */
using System;
using System.Collections.Generic;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

public sealed record ExecutionVerifiedResult(
    ExecutionResultManifest Manifest,
    ExecutionResultReceipt Receipt,
    IReadOnlyList<ExecutionVerifiedArtifact> Artifacts);

/// <summary>
/// The CollectorReceiptId parameter is optional and defaults to null when callers omit it.
/// </summary>
public sealed record ExecutionResultArtifactAdmissionRequest(
    ValidatedExecutionWorkIdentitySnapshot Producer,
    string Kind,
    string RelativePath,
    string MediaType,
    string InputDigest,
    long InputSizeBytes,
    ReadOnlyMemory<byte> InputContent,
    string CollectorReceiptId = null);

/// <summary>
/// Disposition is a plain string, and AdmittedContent is held separately from the request's
/// InputContent.
/// </summary>
public sealed record ExecutionResultArtifactAdmissionDecision(
    string CollectorId,
    string CollectorVersion,
    ValidatedExecutionWorkIdentitySnapshot Producer,
    string ProducerAttemptId,
    string RelativePath,
    string InputDigest,
    long InputSizeBytes,
    string Disposition,
    ReadOnlyMemory<byte> AdmittedContent,
    string CollectorReceiptId = null);
