/*
 * Registers the OneDrive and Dropbox storage adapters under the keys "onedrive" and "dropbox".
 * Each factory builds a token source from the provider and the profile's secrets, then wraps it in
 * the matching backend together with the provider id and the shared HttpClient.
 */
using System;
using System.Net.Http;

namespace Dramenex.Code.Server;

internal static class CloudStorageProviderBackendFactory
{
    public static void RegisterBuiltInStorageAdapters(StorageAdapterRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        registry.RegisterStorageAdapter(
            "onedrive",
            (provider, profile, http) =>
            {
                StorageOAuthTokenSource? tokens = StorageOAuthTokenSource.Create(provider, profile.Secrets, http);
                // If the secrets hold neither an access token nor a refresh token, no backend is
                // built for this profile.
                return tokens is null
                    ? null
                    : new OneDriveStorageProviderBackend(provider.Id, tokens, http);
            });
        registry.RegisterStorageAdapter(
            "dropbox",
            (provider, profile, http) =>
            {
                StorageOAuthTokenSource? tokens = StorageOAuthTokenSource.Create(provider, profile.Secrets, http);
                return tokens is null
                    ? null
                    : new DropboxStorageProviderBackend(provider.Id, tokens, http);
            });
    }
}
