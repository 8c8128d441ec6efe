namespace Dramenex.Auth;

/// <summary>Values of the <c>product</c> field that pairing and sign-in requests carry.</summary>
public static class PairingProducts
{
    public const string DramenexDaemon = "dramenex-daemon";
}
