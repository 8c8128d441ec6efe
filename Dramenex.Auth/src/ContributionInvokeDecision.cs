using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Auth;

/// <summary>
/// Complete application-contribution authorization decision.
/// </summary>
public sealed record ContributionInvokeDecision(
    ApplicationActivationDecision Activation,
    HostAssignedInvokeIdentity Identity,
    ContributionAuthorizationTicket? Ticket = null);
