namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of integration_accounts.</summary>
public sealed class CellIntegrationAccount
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// The handle, label, site, transport and model fields are all optional.
    /// </summary>
    public string? AccountHandle { get; set; }
    public long CreatedAt { get; set; }
    public string? HealthDetail { get; set; }
    public string HealthStatus { get; set; } = string.Empty;
    public string? Label { get; set; }
    public long? LastUsedAt { get; set; }
    /// <summary>
    /// MachineId is nullable, so an integration account does not have to be tied to a Machine.
    /// </summary>
    public string? MachineId { get; set; }
    public string Provider { get; set; } = string.Empty;
    /// <summary>
    /// ScopesJson is required, while ScopesProviderObserved starts false on a new instance.
    /// </summary>
    public string ScopesJson { get; set; } = string.Empty;
    public string? SiteOrOrg { get; set; }
    /// <summary>
    /// TokenExpiresAt and TokenPayload are nullable independently, so one can be set without the
    /// other.
    /// </summary>
    public long? TokenExpiresAt { get; set; }
    public string? TokenPayload { get; set; }
    public string? Transport { get; set; }
    public long UpdatedAt { get; set; }
    public bool ScopesProviderObserved { get; set; }
    public string? ModelsJson { get; set; }
    public string? AuthMethodId { get; set; }

    public CellAccount? Account { get; set; }
    public CellMachineMembership? Machine { get; set; }
}
