namespace Dramenex.Cell.Db;

public enum NativeDependencyActiveAdmissionOutcome
{
    Admitted,
    NoActiveGraph,
    StoredGraphCorrupt,
    GraphBuildFailed,
    GraphDigestMismatch,
    ConsentInvalid,
}

public enum NativeDependencyInstallOutcome
{
    Promoted,
    Activated,
    AlreadyActive,
    NoOpAlreadyActive,
    ConsentInvalid,
    GraphBuildFailed,
    StagingFailed,
    LostPointerRaceBeforeStaging,
    LostPromotionRace,
    RollbackTargetRejected,
}

public enum NativeDependencyCasOutcome
{
    Applied,
    Stale,
}

public enum NativeDependencyRecoveryOutcome
{
    NoPointer,
    NoOpNoneActive,
    NoOpAlreadyActive,
    CompletedPromotion,
    AbandonedCandidate,
}
