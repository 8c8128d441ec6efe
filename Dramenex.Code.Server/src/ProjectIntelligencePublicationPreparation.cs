using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Server-local result of preparing one exact Project Intelligence publication. Kept separate from
/// the response DTO because the Markdown body is not part of the public API contract.
/// </summary>
internal sealed record ProjectIntelligencePublicationPreparation(
    string Code,
    ProjectIntelligencePublicationManifest? Manifest = null,
    string? Markdown = null)
{
    /// <summary>
    /// Success needs the "prepared" code and both parts present; any other code is a failure even
    /// with a manifest.
    /// </summary>
    public bool Ok => Code == "prepared" && Manifest is not null && Markdown is not null;
}
