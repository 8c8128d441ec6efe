/*
 * Describes one client device of an account, bound to a single auth principal. It holds a product
 * name, an optional platform and label, optional push-token settings, and the browser sessions
 * linked to it.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellClientDevice
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string PrincipalId { get; set; } = string.Empty;
    public string PrincipalKind { get; set; } = "client";
    public string Product { get; set; } = string.Empty;
    public string? Platform { get; set; }
    public string? Label { get; set; }
    public string? PushToken { get; set; }
    public string? PushProvider { get; set; }
    public DateTimeOffset? PushUpdatedAt { get; set; }
    public CellAccount? Account { get; set; }
    public CellAuthPrincipal? Principal { get; set; }
    public ICollection<CellBrowserSession> BrowserSessions { get; set; } = [];
}
