namespace Dramenex.Cell.Db;

/// <summary>
/// The steps of NativeDependencyGraphTransactionCoordinator.InstallOrActivateAsync at which its
/// FaultInjector is invoked, in the order they are reached.
/// </summary>
public enum NativeDependencyCoordinatorFaultPoint
{
    AfterGraphBuilt,
    AfterCandidateGenerationCreated,
    AfterCandidateMarkedPending,
    AfterArtifactStaged,
    AfterConsentGranted,
    BeforePromotion,
    AfterPromotion,
}
