/*
 * Names the three lifecycle states of an installed application and, in a second class, its two
 * origins: a product or an extension package.
 */
namespace Dramenex.Auth;

public static class InstalledApplicationLifecycles
{
    public const string Installed = "installed";
    public const string Disabled = "disabled";
    public const string Quarantined = "quarantined";
}

public static class InstalledApplicationOrigins
{
    public const string Product = "product";
    public const string ExtensionPackage = "extension-package";
}
