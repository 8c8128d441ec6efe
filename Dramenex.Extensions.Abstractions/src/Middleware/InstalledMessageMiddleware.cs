using System.Text.Json;

namespace Dramenex.Extensions.Abstractions.Middleware;

/// <summary>
/// Immutable installed message hook selected for Center-owned middleware execution.
/// </summary>
/// <param name="PackageId">Installed Extension Package identifier owning the middleware.</param>
/// <param name="ContributionId">Installed contribution identifier.</param>
/// <param name="Component">Exact installed Component name to invoke.</param>
/// <param name="PackageVersion">Installed package version included in cache identity.</param>
/// <param name="PackageDigest">Installed package signature/artifact digest included in cache identity.</param>
/// <param name="Hooks">Message hook operations this middleware may run.</param>
/// <param name="Order">Deterministic non-negative execution order for the hook identity.</param>
/// <param name="FailurePolicy">Policy applied when execution fails or times out.</param>
/// <param name="TimeoutMilliseconds">Positive execution timeout clamped by Center policy.</param>
/// <param name="MaximumBytes">Positive serialized/output byte limit clamped by Center policy.</param>
/// <param name="GrantedPermissions">Installed and policy-allowed permission set.</param>
/// <param name="PublicConfiguration">Valid public or tenant-effective configuration, if any.</param>
public sealed record InstalledMessageMiddleware(
    string PackageId,
    string ContributionId,
    string Component,
    string PackageVersion,
    string PackageDigest,
    IReadOnlyList<MessageMiddlewareOperation> Hooks,
    int Order,
    MessageMiddlewareFailurePolicy FailurePolicy,
    int TimeoutMilliseconds,
    int MaximumBytes,
    IReadOnlySet<string> GrantedPermissions,
    JsonElement? PublicConfiguration = null);
