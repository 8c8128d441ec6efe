/*
 * Immutable record types that carry extension catalog data: one per component entry, one for
 * install status and diagnostics, and one for where an extension source lives locally and
 * publicly.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.ExtensionHost;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// Placement is nullable, so a component may carry no placement data.
    /// </summary>
    internal sealed record ExtensionComponentItem(
        string Id,
        string Cell,
        string Scope,
        string Runtime,
        string Command,
        IReadOnlyList<string> Args,
        IReadOnlyList<string> Requires,
        IReadOnlyList<string> Capabilities,
        JsonElement? Placement);

    /// <summary>
    /// HasDiagnostics is stored apart from the Diagnostics list; the record does not keep the two
    /// in agreement.
    /// </summary>
    internal sealed record ExtensionInstallMetadata(bool Installable, bool HasDiagnostics, IReadOnlyList<string> Diagnostics);

    internal sealed record ExtensionSourceMetadata(string Id, string LocalRoot, string PublicCatalogBaseUrl);
}
