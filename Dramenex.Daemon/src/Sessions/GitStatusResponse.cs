/*
 * Status reply that bundles the outcomes of several git commands and a string-to-string map for
 * untracked entries. Each outcome records an exit code, both output streams, and timeout,
 * cancellation and error details.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Outcome of one command. Ok and ExitCode are stored apart from TimedOut, Cancelled and Error,
/// which default to false, false and null when not given.
/// </summary>
public sealed record GitCommandResult(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("exitCode")] int ExitCode,
    [property: JsonPropertyName("stdout")] string Stdout,
    [property: JsonPropertyName("stderr")] string Stderr,
    [property: JsonPropertyName("timedOut")] bool TimedOut = false,
    [property: JsonPropertyName("cancelled")] bool Cancelled = false,
    [property: JsonPropertyName("error")] string? Error = null);

/// <summary>
/// Every command section is nullable and defaults to null, so a reply can carry only Success and
/// Error. WorkspaceScoped defaults to false.
/// </summary>
public sealed record GitStatusResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("status")] GitCommandResult? Status = null,
    [property: JsonPropertyName("numstat")] GitCommandResult? Numstat = null,
    [property: JsonPropertyName("untrackedNumstat")] IReadOnlyDictionary<string, string>? UntrackedNumstat = null,
    [property: JsonPropertyName("branches")] GitCommandResult? Branches = null,
    [property: JsonPropertyName("log")] GitCommandResult? Log = null,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("workspaceScoped")] bool WorkspaceScoped = false);
