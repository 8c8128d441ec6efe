namespace Dramenex.Extensions.Abstractions.Git
{
    /// <summary>
    /// Describes one repository from a Git provider. Each non-nullable string defaults to an empty
    /// string, so a JSON payload that leaves out id, name, URLs or fullName still yields non-null
    /// values. Description and DefaultBranch stay null when absent.
    /// </summary>
    public sealed record GitProviderRepository
    {
        [property: System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; init; } = "";
        [property: System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; init; } = "";
        [property: System.Text.Json.Serialization.JsonPropertyName("fullName")]
        public string FullName { get; init; } = "";
        [property: System.Text.Json.Serialization.JsonPropertyName("description")]
        public string? Description { get; init; }
        [property: System.Text.Json.Serialization.JsonPropertyName("webUrl")]
        public string WebUrl { get; init; } = "";
        [property: System.Text.Json.Serialization.JsonPropertyName("cloneUrl")]
        public string CloneUrl { get; init; } = "";
        [property: System.Text.Json.Serialization.JsonPropertyName("defaultBranch")]
        public string? DefaultBranch { get; init; }
        [property: System.Text.Json.Serialization.JsonPropertyName("isPrivate")]
        public bool IsPrivate { get; init; }
        [property: System.Text.Json.Serialization.JsonPropertyName("isArchived")]
        public bool IsArchived { get; init; }
    }

    /// <summary>
    /// Every field is nullable, so an omitted field arrives as null and any defaulting is left to
    /// the code that reads the query. Both page-number and cursor fields are present, so a query
    /// can page either way.
    /// </summary>
    public sealed record GitProviderRepositoryQuery
    {
        [property: System.Text.Json.Serialization.JsonPropertyName("search")]
        public string? Search { get; init; }
        [property: System.Text.Json.Serialization.JsonPropertyName("page")]
        public int? Page { get; init; }
        [property: System.Text.Json.Serialization.JsonPropertyName("pageSize")]
        public int? PageSize { get; init; }
        [property: System.Text.Json.Serialization.JsonPropertyName("cursor")]
        public string? Cursor { get; init; }
    }

    /// <summary>
    /// NextPage and NextCursor default to null, so a page built from items alone carries no
    /// continuation.
    /// </summary>
    public sealed record GitProviderRepositoryPage([property: System.Text.Json.Serialization.JsonPropertyName("items")] System.Collections.Generic.IReadOnlyList<Dramenex.Extensions.Abstractions.Git.GitProviderRepository> Items, [property: System.Text.Json.Serialization.JsonPropertyName("nextPage")] int? NextPage = default, [property: System.Text.Json.Serialization.JsonPropertyName("nextCursor")] string? NextCursor = null);

    public sealed record GitProviderApiOperation
    {
        [property: System.Text.Json.Serialization.JsonPropertyName("method")]
        public string Method { get; init; } = "GET";
        [property: System.Text.Json.Serialization.JsonPropertyName("relativePath")]
        public string RelativePath { get; init; } = "";
        [property: System.Text.Json.Serialization.JsonPropertyName("query")]
        public System.Collections.Generic.IReadOnlyDictionary<string, string> Query { get; init; } = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        [property: System.Text.Json.Serialization.JsonPropertyName("body")]
        public System.Text.Json.JsonElement? Body { get; init; }

        /// <summary>
        /// Replaces the record's generated ToString, which would print every property, so logging
        /// or interpolating an operation does not expose its path, query or body.
        /// </summary>
        public override string ToString() => "GitProviderApiOperation { [REQUEST DATA REDACTED] }";
    }

    public sealed record GitProviderApiResult([property: System.Text.Json.Serialization.JsonPropertyName("statusCode")] int StatusCode, [property: System.Text.Json.Serialization.JsonPropertyName("contentType")] string? ContentType, [property: System.Text.Json.Serialization.JsonPropertyName("body")] System.Text.Json.JsonElement? Body)
    {
        /// <summary>
        /// Counts only the 2xx range as success: 204 gives true, while 199 and 300 give false.
        /// </summary>
        public bool IsSuccess => StatusCode >= 200 && StatusCode < 300;

        /// <summary>
        /// Prints the status code but leaves out the content type and body.
        /// </summary>
        public override string ToString() => $"GitProviderApiResult {{ StatusCode = {StatusCode}, [RESPONSE BODY REDACTED] }}";
    }

    /// <summary>
    /// Only IsValid is required, and the canonical URL and reason fields default to null.
    /// </summary>
    public sealed record GitProviderRepositoryUrlValidation(bool IsValid, string? CanonicalUrl = null, string? ReasonCode = null, string? Reason = null);
}
