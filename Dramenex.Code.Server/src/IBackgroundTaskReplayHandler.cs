namespace Dramenex.Code.Server;

/// <summary>Replays a finished background task of one producer kind (BackgroundTaskReplayRegistry picks the handler).</summary>
internal interface IBackgroundTaskReplayHandler
{
    string ProducerKind { get; }
    bool CanReplay(BackgroundTaskSnapshot task);
    Task<BackgroundTaskSnapshot?> ReplayAsync(string accountId, BackgroundTaskSnapshot task, CancellationToken cancellationToken);
}
