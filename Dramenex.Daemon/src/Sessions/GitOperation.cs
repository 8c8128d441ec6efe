/*
 * Declares the JSON shapes of a Git operation request and response, with wire names fixed by
 * JsonPropertyName, plus a record holding an account id, a machine id and private key bytes.
 */
using System.Buffers;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Every field after Cwd defaults to null, so those properties may be absent from the JSON.
/// </summary>
public sealed record GitOperationRequest(
	[property: JsonPropertyName("operation")] string Operation,
	[property: JsonPropertyName("cwd")] string Cwd,
	[property: JsonPropertyName("repositoryUrl")] string? RepositoryUrl = null,
	[property: JsonPropertyName("connectionId")] string? ConnectionId = null,
	[property: JsonPropertyName("sealedCredential")] string? SealedCredential = null,
	[property: JsonPropertyName("executionEnvironmentId")] string? ExecutionEnvironmentId = null,
	[property: JsonPropertyName("projectId")] string? ProjectId = null
);

public sealed record GitOperationResponse(
	[property: JsonPropertyName("ok")] bool Ok,
	[property: JsonPropertyName("stdout")] string? Stdout = null,
	[property: JsonPropertyName("stderr")] string? Stderr = null,
	[property: JsonPropertyName("error")] string? Error = null,
	[property: JsonPropertyName("code")] string? Code = null
);

/// <summary>
/// Record equality compares MachineExchangePrivateKey by array reference, not by its contents.
/// </summary>
public sealed record GitOperationAuthority(
	string AccountId,
	string MachineId,
	byte[] MachineExchangePrivateKey
);
