using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Net;

/// <summary>
/// Request for the host HTTP(S) proxy.
/// </summary>
public sealed record NetProxyFetchRequest(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("allowedHosts")] IReadOnlyList<string> AllowedHosts,
    [property: JsonPropertyName("method")] string? Method = null,
    [property: JsonPropertyName("headers")] Dictionary<string, string>? Headers = null,
    [property: JsonPropertyName("body")] NetProxyBody? Body = null,
    [property: JsonPropertyName("credentialRef")] string? CredentialRef = null,
    [property: JsonPropertyName("authorization")] string? Authorization = null,
    [property: JsonPropertyName("timeoutMs")] int? TimeoutMs = null,
    [property: JsonPropertyName("maxBytes")] int? MaxBytes = null,
    [property: JsonPropertyName("allowPrivateHosts")] bool? AllowPrivateHosts = null);

/// <summary>Request body for proxied HTTP calls.</summary>
public sealed record NetProxyBody(
    [property: JsonPropertyName("encoding")] string Encoding,
    [property: JsonPropertyName("data")] string Data,
    [property: JsonPropertyName("contentType")] string? ContentType = null);

/// <summary>Response returned from the host proxy.</summary>
public sealed record NetProxyFetchResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("status")] int Status = 0,
    [property: JsonPropertyName("statusText")] string StatusText = "",
    [property: JsonPropertyName("headers")] Dictionary<string, string>? Headers = null,
    [property: JsonPropertyName("bodyEncoding")] string? BodyEncoding = null,
    [property: JsonPropertyName("bodyData")] string? BodyData = null,
    [property: JsonPropertyName("truncated")] bool Truncated = false,
    [property: JsonPropertyName("errorCode")] string? ErrorCode = null,
    [property: JsonPropertyName("error")] string? Error = null);
