/*
 * Both contracts map a list of normalized sessions and caps to fact drafts, asynchronously and
 * cancellably, with identical signatures.
 */
namespace Dramenex.Daemon.Import.Distill;

public interface IDistillExtractor
{
    Task<IReadOnlyList<DistillFactDraft>> ExtractAsync(
        IReadOnlyList<NormalizedSession> sessions,
        DistillCaps caps,
        CancellationToken ct);
}

public interface ILlmDistillHook
{
    Task<IReadOnlyList<DistillFactDraft>> TryExtractAsync(
        IReadOnlyList<NormalizedSession> sessions,
        DistillCaps caps,
        CancellationToken ct);
}
