/*
 * Mutable bag of optional per-invocation values, including identity, caller, session, budgets and
 * handle maps. Any of its properties may be left null. The two native-service credential members
 * are excluded from JSON serialization, so they exist only on the in-process object.
 */
using System.Text.Json.Serialization;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Broker;

namespace Dramenex.ExtensionHost;

/// <summary>
/// Invocation snapshot delivered with one runtime operation.
/// </summary>
public sealed class InvokeContextMessage
{
    public string? IdentitySource { get; set; }
    public string? ExtensionId { get; set; }
    public string? AccountId { get; set; }
    public string? ContributionId { get; set; }
    public string? ProviderAccountId { get; set; }
    public string? Placement { get; set; }
    public string? PackageDigest { get; set; }
    public string? ProviderContextJson { get; set; }
    public long? CapabilityGrantGeneration { get; set; }
    public string? CallingApplicationId { get; set; }
    public string? CallingPrincipalKind { get; set; }
    public string? CallingPrincipalId { get; set; }
    public string? InvocationKind { get; set; }
    public string? SessionId { get; set; }
    public string? InvocationId { get; set; }
    public string? HostParentEventId { get; set; }
    public SandboxBudgets? Budgets { get; set; }
    /// <summary>
    /// Both handle maps may be null rather than empty when nothing was supplied.
    /// </summary>
    public Dictionary<string, string>? ResourceHandles { get; set; }
    public Dictionary<string, string>? NativeServiceHandles { get; set; }
    /// <summary>
    /// Not serialized, so it is never sent and is lost on any JSON round-trip.
    /// </summary>
    [JsonIgnore]
    public string? NativeServiceCredentialScope { get; set; }
    [JsonIgnore]
    public NativeServiceCredentialBinding? NativeServiceCredentialBinding { get; set; }
}
