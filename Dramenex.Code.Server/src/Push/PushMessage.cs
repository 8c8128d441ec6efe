namespace Dramenex.Code.Server.Push;

/// <summary>
/// Data carried in a wake-push: enough to post a rich notification and deep-link into the app.
/// Provider adapters map this to their wire format. The client renders it; the server only forwards it.
/// </summary>
public sealed record PushMessage(
    string CollapseId,
    string DeepLink,
    string Title,
    IReadOnlyDictionary<string, string> Data,
    string? Body = null,
    string? ChannelId = null,
    bool? Ongoing = null,
    bool? AutoDismiss = null,
    bool? Cancel = null,
    string? LockScreenVisibility = null,
    IReadOnlyList<PushAction>? Actions = null);
