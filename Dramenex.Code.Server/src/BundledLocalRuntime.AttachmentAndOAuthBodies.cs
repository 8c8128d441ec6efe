/*
 * Declares private nested records that BundledLocalRuntime uses as JSON request bodies and as held
 * state for attachment links, storage and provider OAuth, and directory browsing. They carry data
 * only, with record value equality and no logic.
 */
using Dramenex.Code.Server;
using Dramenex.NativeProcessIsolation;
using Dramenex.Extensions.Broker;
using Dramenex.ExtensionHost;
using Dramenex.PlatformServices;
using Dramenex.ControlPlane;
using Dramenex.ServiceCatalog;
using Dramenex.Daemon;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Security.Cryptography;
using System.IO.Compression;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Primitives;
namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial record UploadedAttachmentMetadata;

    private sealed record LinkedAttachmentResult(
        string StorageProviderId,
        Uri Url);

    private sealed record StorageOAuthConnectBody(string? ClientId);

    /// <summary>
    /// The JsonPropertyName attributes fix the camelCase wire names whatever naming policy the
    /// serializer is given.
    /// </summary>
    private sealed record ProviderAuthorizationConnectBody(
        [property: JsonPropertyName("action")] string? Action,
        [property: JsonPropertyName("continuationId")] string? ContinuationId,
        [property: JsonPropertyName("choiceId")] string? ChoiceId);

    /// <summary>
    /// OAuthJson and AccountHandle are nullable, so a connection can exist before any token or
    /// handle is known.
    /// </summary>
    private sealed record LlmOAuthConnection(
        string AccountId,
        LlmProviderContribution Provider,
        string? OAuthJson,
        string? AccountHandle);

    /// <summary>
    /// Pairs a connection with the chosen auth method and its listed cloud projects; ExpiresAt is
    /// plain data that nothing here checks.
    /// </summary>
    private sealed record PendingGeminiOAuth(
        LlmOAuthConnection Connection,
        string AuthMethodId,
        IReadOnlyList<GeminiCloudProject> Projects,
        DateTimeOffset ExpiresAt);

    /// <summary>
    /// Keeps IDs only, not a full connection, to track one pending operation until ExpiresAt.
    /// </summary>
    private sealed record PendingManagedCliProxyOAuth(
        string AccountId,
        string ProviderId,
        string MethodId,
        string OperationId,
        DateTimeOffset ExpiresAt);

    /// <summary>
    /// Nullable members let an empty or partial body still bind.
    /// </summary>
    private sealed record ListDirectoryBody(string? Path, string? SessionId);

    private sealed record BrowseDirectoryBody(string? Path);
}
