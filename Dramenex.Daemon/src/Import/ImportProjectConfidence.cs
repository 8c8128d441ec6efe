/*
 * Lists three confidence levels for an import project: high, medium, low.
 */
namespace Dramenex.Daemon.Import;

public enum ImportProjectConfidence
{
    High,
    Medium,
    Low
}
