namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// The HTTP client native source preparation talks to the server through (the authenticated
/// "ExecutionNativeMachine" client). No member of it is called yet.
/// </summary>
public sealed class ExecutionNativeSourcePreparationHttpClient
{
    public ExecutionNativeSourcePreparationHttpClient(IHttpClientFactory httpFactory) =>
        Http = httpFactory.CreateClient("ExecutionNativeMachine");

    internal HttpClient Http { get; }
}
