/*
 * Trust levels where FirstParty equals BuiltIn, the zero default, and Unsigned equals External.
 */
namespace Dramenex.ControlPlane;

public enum ModuleTrustLevel
{
    BuiltIn,
    Trusted,
    External,
    FirstParty = BuiltIn,
    Unsigned = External
}
