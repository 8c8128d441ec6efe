/*
 * Immutable record holding a preflight result: a pass flag and decision text, plus optional
 * reason, metadata and JSON report, simulation and error payloads.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Omitted arguments default to Outcome "success" and Environment "preflight", with WouldSend,
/// Production and Fenced false.
/// </summary>
public sealed record PreflightDecision(
    bool Ok,
    string Decision,
    string? Reason = null,
    string Outcome = "success",
    bool WouldSend = false,
    bool Production = false,
    string Environment = "preflight",
    string? Banner = null,
    string? Fingerprint = null,
    JsonElement? Report = null,
    JsonElement? Simulation = null,
    JsonElement? Error = null,
    bool Fenced = false,
    string? Mode = null);
