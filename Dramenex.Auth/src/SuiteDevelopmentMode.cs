namespace Dramenex.Auth;

/// <summary>
/// Explicit development opt-in. Ordinary process starts
/// keep development composition descriptors invisible.
/// </summary>
public static class SuiteDevelopmentMode
{
    public const string EnvironmentVariable = "DRAMENEX_SUITE_DEVELOPMENT_MODE";

    public static bool IsEnabled
    {
        get
        {
            // The variable is read on every access and matched exactly, so "True" or " 1" leaves
            // the mode off.
            var value = Environment.GetEnvironmentVariable(EnvironmentVariable);
            return value is "1" or "true" or "TRUE" or "yes" or "YES";
        }
    }
}
