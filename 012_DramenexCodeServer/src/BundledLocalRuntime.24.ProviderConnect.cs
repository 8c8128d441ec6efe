using Dramenex.Auth;

namespace Dramenex.Code.Server;

// Left out of the build: EndpointRoutes.AuthorizeProviderAsync (moved out of BundledLocalRuntime.24
// unchanged) forwards to ConnectProviderAuthorizationAsync, found nowhere (the sign-in pieces it
// would join stand in BundledLocalRuntime.5 and .ProviderOAuth).
internal static partial class BundledLocalRuntime
{
    private sealed partial class EndpointRoutes
    {
        internal async Task<IResult> AuthorizeProviderAsync(HttpContext http, DeviceAuthService auth, BundledLocalMachineCredentialRegistry machineCredentials, InstalledLlmProviderRegistry llmProviders, string providerId, string methodId)
        {
            // This endpoint does no authorization of its own. The helper handles it and builds the
            // full result.
            var authorized =
                await BundledLocalRuntime.ConnectProviderAuthorizationAsync(
                    http,
                    auth,
                    machineCredentials,
                    store,
                    llmProviders,
                    providerId,
                    methodId).ConfigureAwait(false);
            return authorized;
        }
    }
}
