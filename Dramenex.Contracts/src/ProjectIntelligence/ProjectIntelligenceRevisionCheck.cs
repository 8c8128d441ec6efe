/*
 * Holds a revision check result; Accepted is true only for status "accepted".
 */
namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceRevisionCheck(
    string Status,
    long ExpectedRevision,
    long ActualRevision,
    long NextRevision)
{
    public bool Accepted => Status == "accepted";
}
