/*
 * Nests a private record holding a single Enabled boolean in the endpoints class.
 */
using System.Text.Json;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
private sealed record ExtensionSourceEnabledRequest(bool Enabled);
}
