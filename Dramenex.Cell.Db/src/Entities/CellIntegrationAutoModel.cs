namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of integration_auto_models.</summary>
public sealed class CellIntegrationAutoModel
{
    /// <summary>
    /// Both ids are nullable and there is no Id member, so Model is the only non-nullable column on
    /// this row.
    /// </summary>
    public string? AccountId { get; set; }
    public string? IntegrationAccountId { get; set; }
    public string Model { get; set; } = string.Empty;

    public CellAccount? Account { get; set; }
    public CellIntegrationAccount? IntegrationAccount { get; set; }
}
