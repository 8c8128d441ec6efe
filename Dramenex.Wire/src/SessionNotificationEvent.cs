/*
 * Defines a notification SessionEvent that needs only Category and Title; every other member,
 * including the TargetOs list, defaults to null.
 */
using System.Collections.Generic;

namespace Dramenex.Wire;

public sealed record SessionNotificationEvent(
    string Category,
    string Title,
    string Body = null,
    string Kind = null,
    string Urgency = null,
    string DeepLink = null,
    string CollapseId = null,
    string ThreadId = null,
    string NativeMode = null,
    IReadOnlyList<string> TargetOs = null,
    string RequestId = null,
    string WorkflowRunId = null) : SessionEvent;
