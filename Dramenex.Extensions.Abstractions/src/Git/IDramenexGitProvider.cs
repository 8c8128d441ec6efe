/*
 * Defines the contract a Git hosting provider implements, along with the records and exception its
 * members exchange. Most operations take a connection together with a credential profile that
 * ExtractCredentialProfile builds from raw credential values. The types that carry credentials
 * mark every property JsonIgnore and override ToString with a fixed redacted string, so
 * System.Text.Json skips those values and ToString prints none of them. MCP binding resolution and
 * transport credentials have default interface implementations that throw GitProviderException
 * with a fixed code, so only providers that override them support those features.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Extensions.Abstractions.Git;

/// <summary>
/// The JSON names are fixed camelCase through JsonPropertyName, and Audience and ObservationProfile
/// default to null when omitted.
/// </summary>
public sealed record GitProviderMcpBinding(
	[property: JsonPropertyName("integrationAccountId")] string IntegrationAccountId,
	[property: JsonPropertyName("providerId")] string ProviderId,
	[property: JsonPropertyName("resourceBindingId")] string ResourceBindingId,
	[property: JsonPropertyName("resourceType")] string ResourceType,
	[property: JsonPropertyName("url")] Uri Url,
	[property: JsonPropertyName("headerName")] string HeaderName,
	[property: JsonPropertyName("headerValuePrefix")] string HeaderValuePrefix,
	[property: JsonPropertyName("credentialBinding")] string CredentialBinding,
	[property: JsonPropertyName("requiredScopes")] IReadOnlyList<string> RequiredScopes,
	[property: JsonPropertyName("audience")] string? Audience = null,
	[property: JsonPropertyName("observationProfile")] System.Text.Json.JsonElement? ObservationProfile = null
);

public sealed class GitTransportCredential
{
	[JsonIgnore] public string Username { get; init; } = "";
	[JsonIgnore] public string Password { get; init; } = "";

	public override string ToString() => "GitTransportCredential { [REDACTED] }";
}

public sealed record GitProviderOAuthAvailability(
	[property: JsonPropertyName("available")] bool Available,
	[property: JsonPropertyName("reasonCode")] string? ReasonCode = null,
	[property: JsonPropertyName("reason")] string? Reason = null,
	[property: JsonPropertyName("supportedTransports")] IReadOnlyList<string>? SupportedTransports = null,
	[property: JsonPropertyName("redirectUri")] Uri? RedirectUri = null
);

public sealed class GitProviderOAuthTokenSet
{
	[JsonIgnore] public string AccessToken { get; init; } = "";
	[JsonIgnore] public string? RefreshToken { get; init; }
	/// <summary>
	/// The token type defaults to "Bearer" unless another value is set at initialization.
	/// </summary>
	[JsonIgnore] public string TokenType { get; init; } = "Bearer";
	[JsonIgnore] public DateTimeOffset? ExpiresAt { get; init; }
	[JsonIgnore] public IReadOnlyList<string> Scopes { get; init; } = [];
	/// <summary>
	/// The ordinal comparer makes credential keys case-sensitive.
	/// </summary>
	[JsonIgnore] public IReadOnlyDictionary<string, string> CredentialValues { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

	public override string ToString() => "GitProviderOAuthTokenSet { [REDACTED] }";
}

public sealed class GitProviderException : Exception
{
	/// <summary>
	/// A null or whitespace code throws ArgumentException, so every instance carries a usable Code
	/// alongside the message and optional status code.
	/// </summary>
	public GitProviderException(string code, string message, int? statusCode = null, Exception? innerException = null) : base(message, innerException)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(code);
		Code = code;
		StatusCode = statusCode;
	}

	public string Code { get; }

	public int? StatusCode { get; }
}

public interface IDramenexGitProvider
{
	GitProviderDescriptor Descriptor { get; }

	GitProviderInstance NormalizeInstance(string instanceUrl);

	GitProviderCredentialProfile ExtractCredentialProfile(GitProviderConnection connection, IReadOnlyDictionary<string, string> credentialValues);

	Task<GitProviderIdentity> GetIdentityAsync(
		GitProviderConnection connection,
		GitProviderCredentialProfile credentials,
		CancellationToken cancellationToken = default
	);

	Task<GitProviderRepositoryPage> GetRepositoriesAsync(
		GitProviderConnection connection,
		GitProviderCredentialProfile credentials,
		GitProviderRepositoryQuery? query = null,
		CancellationToken cancellationToken = default
	);

	Task<GitProviderApiResult> SendApiAsync(
		GitProviderConnection connection,
		GitProviderCredentialProfile credentials,
		GitProviderApiOperation operation,
		CancellationToken cancellationToken = default
	);

	GitProviderRepositoryUrlValidation ValidateRepositoryUrl(GitProviderConnection connection, string repositoryUrl);

	/// <summary>
	/// This default throws for every bindingId, so callers can detect an unsupported provider by
	/// the Code "mcp-binding-unsupported" instead of parsing the message.
	/// </summary>
	GitProviderMcpBinding ResolveMcp(GitProviderConnection connection, string bindingId) => throw new GitProviderException(
		"mcp-binding-unsupported",
		"This provider does not expose that MCP resource binding."
	);

	/// <summary>
	/// This default ignores all arguments and throws with the Code
	/// "transport-credential-unsupported" unless the provider overrides it.
	/// </summary>
	GitTransportCredential GetTransportCredential(
		GitProviderConnection connection,
		GitProviderCredentialProfile credentials,
		string repositoryUrl
	) => throw new GitProviderException(
		"transport-credential-unsupported",
		"This provider does not support credentials for this Git transport."
	);
}
