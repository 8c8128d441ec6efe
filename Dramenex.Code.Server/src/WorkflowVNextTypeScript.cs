/*
 * Defines a record holding five digest strings, and an exception whose Code property keeps the
 * same string it passes as its message.
 */
using System;

namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextTypeScriptBinding(
    string ComponentDigest,
    string SourceDigest,
    string ArtifactDigest,
    string ContextDigest,
    string ToolchainDigest);

internal sealed class WorkflowVNextTypeScriptPublicationException : InvalidOperationException
{
    public WorkflowVNextTypeScriptPublicationException(string code) : base(code)
    {
        // Code keeps the raw string separately from Message.
        Code = code;
    }
    public string Code { get; }
}
