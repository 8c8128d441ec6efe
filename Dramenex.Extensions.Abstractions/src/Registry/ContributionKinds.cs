namespace Dramenex.Extensions.Abstractions.Registry;

/// <summary>Where a registered contribution comes from.</summary>
public enum ContributionOrigin
{
    NativeBuiltIn,
    BuiltIn,
    Host,
    Installed,
    InstalledWasm,
    DramenexStore,
    ThirdParty,
}

/// <summary>How long a factory-built contribution instance is reused.</summary>
public enum FactoryScope
{
    Singleton,
    Account,
    Session,
    Invocation,
    ExtensionLifetime,
    PasswordlessScopedCallbacks,
}
