/*
 * Defines one flat message class in which the Type string picks which of the many nullable
 * properties a message uses. Static factories each set Type plus only the properties of that kind,
 * leaving the rest null. Factories that carry a component call ValidateComponentIdentity first, so
 * a path without a digest, or a digest that is not canonical, throws ArgumentException before any
 * message exists. Contribution and ReleaseComponent also run ValidatePreparationHandle, which
 * checks the handle format.
 */
using System.Linq;
using System.Text.Json.Serialization;
using Dramenex.Extensions.Broker;

namespace Dramenex.ExtensionHost;

public sealed class HostMessage
{
    /// <summary>
    /// Defaults to the empty string, so an instance built without a factory has no kind.
    /// </summary>
    public string Type { get; set; } = "";
    public ushort? Version { get; set; }
    public string? Token { get; set; }
    public string? Id { get; set; }
    public string? Account { get; set; }
    public string? Session { get; set; }
    public string? Prompt { get; set; }
    public string? Text { get; set; }
    public string? Finish { get; set; }
    public string? Code { get; set; }
    public string? Message { get; set; }
    public string? ErrorSource { get; set; }
    /// <summary>
    /// Excluded from JSON serialization, so this value only ever lives on the in-process object and
    /// never goes out with a message.
    /// </summary>
    [JsonIgnore]
    public string? HostDenial { get; set; }
    public uint? N { get; set; }
    public string? RunnerVersion { get; set; }
    public string? Wasmtime { get; set; }
    public InvokeContextMessage? InvokeContext { get; set; }
    public string? RequestId { get; set; }
    public string? Operation { get; set; }
    public string? ServiceOperation { get; set; }
    public string? ServiceMethod { get; set; }
    public string? ServiceContentType { get; set; }
    public long? ServiceDeadlineMs { get; set; }
    public string? ServiceStreamHandle { get; set; }
    public string? Url { get; set; }
    public string? Method { get; set; }
    public string? Handle { get; set; }
    public string? Root { get; set; }
    public string? WatchId { get; set; }
    public bool? Recursive { get; set; }
    public string? Level { get; set; }
    public string? Payload { get; set; }
    public string? Value { get; set; }
    public string? RequestJson { get; set; }
    public string? ServicePayload { get; set; }
    public string? Key { get; set; }
    public bool? Allow { get; set; }
    public string? Component { get; set; }
    public string? ComponentPath { get; set; }
    public string? ComponentDigest { get; set; }
    public string? PreparationHandle { get; set; }
    public string? CacheSource { get; set; }
    public int? SourceBytes { get; set; }
    public long? ReadMs { get; set; }
    public long? CacheLoadMs { get; set; }
    public long? CompileMs { get; set; }
    public long? TotalMs { get; set; }
    public static HostMessage Handshake(string token)
        => new() { Type = "handshake", Version = 2, Token = token };
    public static HostMessage Start(
        string id,
        string account,
        string session,
        string prompt,
        InvokeContextMessage? invokeContext = null)
        => new()
        {
            Type = "start", Id = id, Account = account, Session = session, Prompt = prompt,
            InvokeContext = invokeContext
        };
    public static HostMessage Credit(string id, uint n)
        => new() { Type = "credit", Id = id, N = n };
    public static HostMessage Cancel(string id)
        => new() { Type = "cancel", Id = id };
    public static HostMessage Health() => new() { Type = "health" };
    public static HostMessage Shutdown() => new() { Type = "shutdown" };
    /// <summary>
    /// Copies Allow, Code and Payload from the broker result. Message repeats Code only when the
    /// result is a denial and stays null when allowed.
    /// </summary>
    public static HostMessage BrokerResponse(string id, string requestId, BrokerResult result)
        => new()
        {
            Type = "broker-response",
            Id = id,
            RequestId = requestId,
            Allow = result.Allow,
            Code = result.Code,
            Payload = result.Payload,
            Message = result.Allow ? null : result.Code
        };
    /// <summary>
    /// The component is optional here: leaving both path and digest blank sends a handle message
    /// without a component.
    /// </summary>
    public static HostMessage HandleEvent(
        string id,
        string envelopeJson,
        string? componentPath = null,
        InvokeContextMessage? invokeContext = null,
        string? componentDigest = null)
    {
        ValidateComponentIdentity(componentPath, componentDigest);
        return new HostMessage
        {
            Type = "handle",
            Id = id,
            Payload = envelopeJson,
            Component = string.IsNullOrWhiteSpace(componentPath)
                ? null : componentPath,
            ComponentDigest = string.IsNullOrWhiteSpace(componentPath)
                ? null : componentDigest,
            InvokeContext = invokeContext
        };
    }
    public static HostMessage InvokeTool(
        string id,
        string toolName,
        string inputJson,
        string componentPath,
        string componentDigest,
        InvokeContextMessage? invokeContext = null)
    {
        ValidateComponentIdentity(componentPath, componentDigest);
        // ValidateComponentIdentity accepts a blank path with a blank digest; a tool call must
        // name a component, so that case is rejected here.
        if (string.IsNullOrWhiteSpace(componentPath)
            || string.IsNullOrWhiteSpace(componentDigest))
            throw new ArgumentException(
                "tool invocation requires a path and verified digest.");
        return new HostMessage
        {
            Type = "tool",
            Id = id,
            Operation = toolName,
            Payload = inputJson,
            Component = componentPath,
            ComponentDigest = componentDigest,
            InvokeContext = invokeContext
        };
    }
    /// <summary>
    /// Same rules as InvokeTool, but the path goes in ComponentPath rather than Component.
    /// </summary>
    public static HostMessage PrepareComponent(string id, string componentPath,
        string componentDigest)
    {
        ValidateComponentIdentity(componentPath, componentDigest);
        if (string.IsNullOrWhiteSpace(componentPath)
            || string.IsNullOrWhiteSpace(componentDigest))
            throw new ArgumentException(
                "component preparation requires a path and verified digest.");
        return new HostMessage
        {
            Type = "prepare-component",
            Id = id,
            ComponentPath = componentPath,
            ComponentDigest = componentDigest
        };
    }
    /// <summary>
    /// Llm and Storage do no validation and pass operation, payload, handle and context through
    /// unchanged.
    /// </summary>
    public static HostMessage Llm(string id, string operation,
        string? payload = null, string? handle = null,
        InvokeContextMessage? invokeContext = null)
        => new()
        {
            Type = "llm",
            Id = id,
            Operation = operation,
            Payload = payload,
            Handle = handle,
            InvokeContext = invokeContext
        };
    public static HostMessage Storage(string id, string operation,
        string? payload = null, string? handle = null,
        InvokeContextMessage? invokeContext = null)
        => new()
        {
            Type = "storage",
            Id = id,
            Operation = operation,
            Payload = payload,
            Handle = handle,
            InvokeContext = invokeContext
        };
    public static HostMessage Contribution(
        string id,
        string requestJson,
        string? componentPath = null,
        string? componentDigest = null,
        InvokeContextMessage? invokeContext = null,
        string? preparationHandle = null)
    {
        ValidateComponentIdentity(componentPath, componentDigest);
        // Path and preparation handle must be both blank or both set. With the earlier check, this
        // means path, digest and handle always travel together.
        if (string.IsNullOrWhiteSpace(componentPath)
            != string.IsNullOrWhiteSpace(preparationHandle))
            throw new ArgumentException(
                "component overrides require a preparation handle.");
        // A null handle skips the format check, but any non-null handle must pass it. Even an
        // empty string paired with a blank path is checked, and it throws.
        if (preparationHandle is not null)
            ValidatePreparationHandle(preparationHandle);
        return new HostMessage
        {
            Type = "contribution", Id = id, RequestJson = requestJson,
            Component = string.IsNullOrWhiteSpace(componentPath)
                ? null : componentPath,
            ComponentDigest = string.IsNullOrWhiteSpace(componentPath)
                ? null : componentDigest,
            PreparationHandle = string.IsNullOrWhiteSpace(componentPath)
                ? null : preparationHandle,
            InvokeContext = invokeContext
        };
    }
    public static HostMessage ReleaseComponent(string id, string preparationHandle)
    {
        ValidatePreparationHandle(preparationHandle);
        return new HostMessage
        {
            Type = "release-component",
            Id = id,
            PreparationHandle = preparationHandle
        };
    }
    /// <summary>
    /// A valid handle is "pc_" followed by exactly 16 lowercase hex characters, 3 + 16 = 19 in
    /// total. Null, a wrong length, or any uppercase or non-hex character throws.
    /// </summary>
    public static void ValidatePreparationHandle(string? preparationHandle)
    {
        if (preparationHandle is null || !preparationHandle.StartsWith("pc_", StringComparison.Ordinal)
            || preparationHandle.Length != 19
            || preparationHandle[3..].Any(character =>
                !char.IsAsciiHexDigitLower(character)))
            throw new ArgumentException("preparation handle is invalid.", nameof(preparationHandle));
    }
    /// <summary>
    /// Enforces that path and digest are either both blank or both present, and that a present
    /// digest is in canonical form.
    /// </summary>
    private static void ValidateComponentIdentity(string? componentPath,
        string? componentDigest)
    {
        if (string.IsNullOrWhiteSpace(componentPath) != string.IsNullOrWhiteSpace(componentDigest))
            throw new ArgumentException(
                "component path and verified digest must be supplied together.");
        // Both blank is the accepted no-component case and needs no format check.
        if (string.IsNullOrWhiteSpace(componentDigest)) return;
        // "sha256:" is 7 characters and the 64 hex digits follow it, so the length must be 71.
        // Skip(7) checks only those 64 digits, and an uppercase digit is rejected.
        if (!componentDigest.StartsWith("sha256:", StringComparison.Ordinal) || componentDigest.Length != 71
            || componentDigest.Skip(7).Any(character =>
                !char.IsAsciiHexDigitLower(character)))
            throw new ArgumentException(
            "component digest must be canonical sha256:<64 lowercase hex>.",
            nameof(componentDigest));
    }
}
