/*
 * Optional routing data sent with a push notification's title and body. Every field defaults to
 * null, so callers set only what they have.
 */
using System.Collections.Generic;

namespace Dramenex.CodeAgent.Tools;

public sealed record NotifySenderMetadata(
    string? DeepLink = null,
    string? Category = null,
    string? CollapseId = null,
    string? ThreadId = null,
    string? NativeMode = null,
    IReadOnlyList<string>? TargetOs = null,
    string? RequestId = null,
    string? WorkflowRunId = null);
