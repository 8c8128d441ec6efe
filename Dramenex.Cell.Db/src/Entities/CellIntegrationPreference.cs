namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of integration_preferences.</summary>
public sealed class CellIntegrationPreference
{
    /// <summary>
    /// Both ids are nullable and there is no Id member; Position is an int that starts at zero.
    /// </summary>
    public string? AccountId { get; set; }
    public string? IntegrationAccountId { get; set; }
    public int Position { get; set; }

    public CellAccount? Account { get; set; }
    public CellIntegrationAccount? IntegrationAccount { get; set; }
}
