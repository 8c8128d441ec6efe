using Dramenex.Extensions.Abstractions.Git;
using System;
using System.Collections.Generic;

namespace Dramenex.Code.Server;

sealed class GitProviderAuthorizationRegistry
{
    readonly Dictionary<string, IGitProviderOAuthAdapter> _adapters = new(StringComparer.Ordinal);

    public GitProviderAuthorizationRegistry Register(string providerId, IGitProviderOAuthAdapter adapter)
    {
        if (!_adapters.TryAdd(providerId, adapter)) throw new InvalidOperationException("duplicate_git_authorization_adapter");
        return this;
    }

    public IGitProviderOAuthAdapter Find(string providerId)
    {
        return _adapters.GetValueOrDefault(providerId);
    }
}
