using Dramenex.CodeAgent;
namespace Dramenex.Daemon.Sessions;
/// <summary>Daemon-side recovery of an in-flight <c>UserInputResolved</c> turn.</summary>
public sealed record RecoveredUserInputResolution(string RequestId, UserInputAnswer Answer, UserInputRequest Request, string ContinuationTurnId);
