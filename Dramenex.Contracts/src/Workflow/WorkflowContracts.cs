/*
 * Immutable records hold a call outcome (status, optional JSON body or error, Etag), a coded
 * message at a path, and an operation's method, path and privilege.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;
public sealed record WorkflowVNextClientResult(bool Ok, int HttpStatus, string? Reason = null, JsonElement? Body = null, JsonElement? Error = null, string? Etag = null);

public sealed record WorkflowVNextClientBoundary(string Code, string Message, string Path);

public sealed record WorkflowVNextClientOperation(string Id, string Method, string Path, string Privilege);
