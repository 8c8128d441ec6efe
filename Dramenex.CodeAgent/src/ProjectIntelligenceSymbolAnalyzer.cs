/*
 * Data records for symbol analysis output. Each observation pairs a key, predicate, value and
 * language with its source locations. The overall result adds per-file outcomes and a count of
 * omitted observations.
 */
namespace Dramenex.CodeAgent;

public sealed record ProjectIntelligenceSymbolObservation(
    string Key,
    string Predicate,
    string Value,
    string Language,
    IReadOnlyList<ProjectIntelligenceSymbolLocation> Locations);

public sealed record ProjectIntelligenceAnalysisFileOutcome(
    string Path,
    string Status,
    string Detail,
    int ObservationCount);

public sealed record ProjectIntelligenceSymbolAnalysisResult(
    IReadOnlyList<ProjectIntelligenceSymbolObservation> Observations,
    IReadOnlyList<ProjectIntelligenceAnalysisFileOutcome> Files,
    int OmittedObservationCount);
