/*
 * Pairs a run capability binding with the provider account, application, model, capability and
 * credential fingerprint that a lease request names.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dramenex.Contracts;

namespace Dramenex.Auth;

public sealed record WorkflowRunProviderCredentialLeaseRequest(
    WorkflowRunCapabilityBinding Binding,
    string ProviderAccountId,
    string BootstrapApplicationId,
    string Model,
    string Capability,
    string ProviderAccountCredentialFingerprint);
