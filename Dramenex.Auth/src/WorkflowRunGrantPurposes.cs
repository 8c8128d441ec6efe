/*
 * Holds the three purpose strings for workflow run grants: session bootstrap, native work and
 * result consumer.
 */
using System.Runtime.CompilerServices;

namespace Dramenex.Auth;

public static class WorkflowRunGrantPurposes
{
  public const string SessionBootstrap = "session-bootstrap";
  public const string NativeWork = "native-work";
  public const string ResultConsumer = "result-consumer";
}
