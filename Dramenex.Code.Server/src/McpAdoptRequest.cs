/*
 * Holds the inputs for adopting an MCP server as an immutable positional record. Source, name,
 * version, proposal digest, server name and environment map are required, while the custom spec,
 * confirmation, headers, provider fields and argument values default to null when omitted.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.ControlPlane;
using Dramenex.Daemon;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Mvc;
using ModelContextProtocol.Server;

namespace Dramenex.Code.Server;

/// <summary>
/// Record equality compares every member by value, but the dictionary members compare by reference,
/// so two requests built with separate yet identical maps are not equal.
/// </summary>
internal sealed record McpAdoptRequest(
    string Source,
    string Name,
    string Version,
    string? PackageId,
    string ProposalDigest,
    string ServerName,
    IReadOnlyDictionary<string, string> Env,
    CustomMcpServerSpec? Custom = null,
    string? Confirmation = null,
    string? ApprovalTicket = null,
    IReadOnlyDictionary<string, string>? Headers = null,
    IReadOnlyDictionary<string, string>? ProviderAccounts = null,
    string? ProviderId = null,
    string? ResourceBindingId = null,
    string? IntegrationAccountId = null,
    IReadOnlyDictionary<string, string>? ArgumentValues = null);
