/*
 * Immutable outcome of a CLI command: status, exit code, output text, JSON payload and optional
 * guest JSON.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public sealed record DramenexExtCliResult(
    bool Ok,
    string Status,
    string Code,
    int ExitCode,
    string Command,
    string Stdout,
    string Stderr,
    JsonElement Json,
    bool JsonMode,
    string Pointer,
    string Storage,
    JsonElement? Guest = null);
