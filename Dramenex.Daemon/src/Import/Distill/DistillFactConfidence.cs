/*
 * Lists three confidence levels for distilled facts: high, medium, low.
 */
namespace Dramenex.Daemon.Import.Distill;

public enum DistillFactConfidence
{
    High,
    Medium,
    Low
}
