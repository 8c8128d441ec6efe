/*
 * Produces and sends the HTML page a browser sees when an OAuth redirect reaches a local
 * HttpListener. Success and Failure fill one embedded template, read once on first use, with a
 * title, a message, two colours and an SVG path. WriteHtmlAsync sends the page with no-store and
 * restrictive headers and closes the response. TryWriteHtmlAsync does the same but ignores errors
 * from a client that has already gone away. IsLoopbackRemoteEndPoint lets a caller check whether a
 * request came from this machine.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Dramenex.Daemon.Connect;

internal static class OAuthCallbackPage
{
    private const string ResourceName = "Dramenex.Daemon.Connect.OAuthCallbackPage.html";

    /// <summary>
    /// The template is loaded on the first Render. If the resource is missing, the
    /// InvalidOperationException is cached by Lazy, so every later Render rethrows it.
    /// </summary>
    private static readonly Lazy<string> Template = new(LoadTemplate);

    /// <summary>
    /// This policy lets the page load no scripts, images, fonts or other resources. It allows
    /// inline styles only, and the page cannot be framed or submit forms. The template must
    /// therefore keep its CSS inline.
    /// </summary>
    internal const string ContentSecurityPolicy =
        "default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; " +
        "frame-ancestors 'none'; form-action 'none'";

    internal static string Success(string? providerLabel = null)
    {
        // The label is inserted as markup inside a strong element, so it is trimmed and
        // HTML-encoded first. A null or whitespace label becomes "your provider".
        var safeProvider = System.Text.Encodings.Web.HtmlEncoder.Default.Encode(
            string.IsNullOrWhiteSpace(providerLabel) ? "your provider" : providerLabel.Trim());

        return Render(
            "Browser sign-in complete",
            $"Return to Dramenex to finish connecting <strong>{safeProvider}</strong>.",
            "#34d399",
            "#13312a",
            "<path d=\"m5 12 4 4L19 6\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>");
    }

    /// <summary>
    /// The failure page has fixed text and takes no caller input, so nothing needs encoding.
    /// </summary>
    internal static string Failure() => Render(
        "Sign-in could not be completed",
        "Return to Dramenex and try connecting your account again.",
        "#f87171",
        "#351f22",
        "<path d=\"m7 7 10 10M17 7 7 17\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\"/>");

    internal static async Task WriteHtmlAsync(
        HttpListenerResponse response,
        HttpStatusCode status,
        string html)
    {
        // The body is encoded up front so that ContentLength64 is the UTF-8 byte count, not the
        // character count.
        var buffer = Encoding.UTF8.GetBytes(html);
        response.StatusCode = (int)status;
        response.ContentType = "text/html; charset=utf-8";
        response.Headers["Cache-Control"] = "no-store";
        response.Headers["Referrer-Policy"] = "no-referrer";
        response.Headers["X-Content-Type-Options"] = "nosniff";
        response.Headers["Content-Security-Policy"] = ContentSecurityPolicy;
        response.ContentLength64 = buffer.LongLength;

        try
        {
            await response.OutputStream.WriteAsync(buffer).ConfigureAwait(false);
        }
        finally
        {
            // Close runs even when the write fails, so the connection is released. Any exception
            // from Close is swallowed so that it cannot replace the write's exception.
            try { response.Close(); } catch { }
        }
    }

    internal static Task TryWriteHtmlAsync(
        HttpListenerResponse response,
        HttpStatusCode status,
        string html) => TryDeliverCompletionPageAsync(
            () => WriteHtmlAsync(response, status, html));

    internal static bool IsLoopbackRemoteEndPoint(System.Net.IPEndPoint? remoteEndPoint)
    {
        if (remoteEndPoint == null)
        {
            return false;
        }

        var address = remoteEndPoint.Address.IsIPv4MappedToIPv6
            ? remoteEndPoint.Address.MapToIPv4()
            : remoteEndPoint.Address;
        return IPAddress.IsLoopback(address);
    }

    internal static async Task TryDeliverCompletionPageAsync(
        Func<Task> writeCompletionPage)
    {
        try
        {
            // Only the exceptions typical of a closed or dropped connection are swallowed; any
            // other exception still propagates to the caller.
            await writeCompletionPage().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or HttpListenerException or ObjectDisposedException)
        {
        }
    }

    // The HTML/CSS is external and versioned with the daemon.
    private static string Render(string title, string message, string statusColor, string statusBackground, string statusPath) =>
        Template.Value
            .Replace("DRAMENEX_TITLE", title, StringComparison.Ordinal)
            .Replace("DRAMENEX_MESSAGE", message, StringComparison.Ordinal)
            .Replace("DRAMENEX_STATUS_COLOR", statusColor, StringComparison.Ordinal)
            .Replace("DRAMENEX_STATUS_BACKGROUND", statusBackground, StringComparison.Ordinal)
            .Replace("DRAMENEX_STATUS_PATH", statusPath, StringComparison.Ordinal);

    private static string LoadTemplate()
    {
        // ResourceName must equal the manifest name the build gives the embedded HTML file, or
        // every page render fails here.
        using var stream = typeof(OAuthCallbackPage).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded OAuth callback page resource '{ResourceName}' was not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
