namespace Dramenex.Code.Server;

/// <summary>
/// What a consumer's work requires of a reused producer result. The foundation authority resolves
/// none yet (ResolveRequirementsAsync answers null), so it carries no fields.
/// </summary>
public sealed record ExecutionResultReuseRequirements;
