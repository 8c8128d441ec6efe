/*
 * Lists the review states of a distilled fact: proposed, accepted, rejected, edited.
 */
namespace Dramenex.Daemon.Import.Distill;

public enum DistillFactStatus
{
    Proposed,
    Accepted,
    Rejected,
    Edited
}
