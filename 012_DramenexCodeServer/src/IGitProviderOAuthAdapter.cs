namespace Dramenex.Code.Server;

/// <summary>
/// The browser-authorization half of a built-in Git provider, looked up by provider id in
/// <see cref="GitProviderAuthorizationRegistry"/>. No member is called yet: the account service
/// that runs the connect flow is not in the build.
/// </summary>
internal interface IGitProviderOAuthAdapter
{
}
