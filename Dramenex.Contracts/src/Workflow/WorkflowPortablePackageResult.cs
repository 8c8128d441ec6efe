/*
 * Bundles the outcome of processing a portable workflow package: a validity flag, its JSON parts,
 * root identity key, canonical JSON and diagnostics.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowPortablePackageResult(
    bool IsValid,
    JsonElement? Package,
    JsonElement? Definition,
    JsonElement? Graph,
    JsonElement? RootDescriptor,
    string RootIdentityKey,
    string CanonicalJson,
    IReadOnlyList<WorkflowDiagnostic> Diagnostics);
