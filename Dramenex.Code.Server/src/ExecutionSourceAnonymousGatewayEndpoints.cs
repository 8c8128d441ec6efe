namespace Dramenex.Code.Server;

/// <summary>
/// Serves the lease URLs that ExecutionSourceAnonymousGatewayAuthorizer mints (RouteTemplate) as a
/// read-only Git smart-HTTP remote: the lease in the Authorization header is checked against the live
/// attempt by ExecutionSourceAnonymousGatewayLiveAuthority, and ExecutionSourceHttpGateway fetches the
/// ref advertisement and packs of the authorized repository.
/// </summary>
internal static class ExecutionSourceAnonymousGatewayEndpoints
{
    public static void MapRoutes(WebApplication app)
    {
        app.MapGet(ExecutionSourceAnonymousGatewayAuthorizer.RouteTemplate + "/info/refs", (HttpContext http, string leaseId, CancellationToken cancellationToken) =>
            http.Request.Query["service"] != "git-upload-pack"
                ? Task.FromResult(Results.Json(new { error = "service_not_supported" }, statusCode: StatusCodes.Status403Forbidden))
                : ServeAsync(http, leaseId, ExecutionSourceHttpGatewayEndpoint.InfoRefs, cancellationToken));
        app.MapPost(ExecutionSourceAnonymousGatewayAuthorizer.RouteTemplate + "/git-upload-pack", (HttpContext http, string leaseId, CancellationToken cancellationToken) =>
            ServeAsync(http, leaseId, ExecutionSourceHttpGatewayEndpoint.UploadPack, cancellationToken));
    }

    private static async Task<IResult> ServeAsync(HttpContext http, string leaseId, ExecutionSourceHttpGatewayEndpoint endpoint, CancellationToken cancellationToken)
    {
        var services = http.RequestServices;
        var authorization = await services.GetRequiredService<ExecutionSourceAnonymousGatewayLiveAuthority>().AuthorizeAsync(
            services.GetRequiredService<ExecutionSourceAnonymousGatewayAuthorizer>(),
            http.Request.Headers.Authorization.ToString(),
            leaseId,
            cancellationToken);
        // A missing, forged, expired or no longer live lease is not told apart from an unknown one.
        if (authorization is null) return Results.NotFound();
        var gateway = services.GetRequiredService<ExecutionSourceHttpGateway>();
        ReadOnlyMemory<byte> body = ReadOnlyMemory<byte>.Empty;
        if (endpoint == ExecutionSourceHttpGatewayEndpoint.UploadPack)
        {
            if (http.Request.ContentLength > gateway.Options.MaxRequestBytes)
                return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            using var buffer = new MemoryStream();
            var stream = http.Request.Headers.ContentEncoding == "gzip"
                ? new System.IO.Compression.GZipStream(http.Request.Body, System.IO.Compression.CompressionMode.Decompress)
                : http.Request.Body;
            await using (stream)
            {
                var chunk = new byte[16384];
                int read;
                while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
                {
                    if (buffer.Length + read > gateway.Options.MaxRequestBytes)
                        return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
                    buffer.Write(chunk, 0, read);
                }
            }
            body = buffer.ToArray();
        }
        try
        {
            var response = await gateway.SendAsync(authorization, endpoint, body, cancellationToken);
            // The advertisement must carry the authorized commit, or the clone could not check it out.
            if (response.AdvertisesAuthorizedCommit == false)
                return Results.Json(new { error = "authorized_commit_not_advertised" }, statusCode: StatusCodes.Status409Conflict);
            http.Response.Headers.CacheControl = "no-cache";
            return Results.Bytes(response.Body.ToArray(), response.ContentType);
        }
        catch (ExecutionSourceHttpGatewayException error) when (error.UpstreamStatusCode is null && error.Code is "upload_pack_request_invalid" or "want_not_authorized")
        {
            return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status403Forbidden);
        }
        catch (ExecutionSourceHttpGatewayException error)
        {
            return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status502BadGateway);
        }
        catch (HttpRequestException)
        {
            return Results.Json(new { error = "upstream_unreachable" }, statusCode: StatusCodes.Status502BadGateway);
        }
    }
}
