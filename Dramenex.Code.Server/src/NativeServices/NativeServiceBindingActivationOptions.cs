namespace Dramenex.Code.Server.NativeServices;

/// <summary>
/// Where binding activation stages native dependency artifacts: the home directory, the same
/// staging root the catalog's graph transactions and the manifest evidence store use.
/// </summary>
public sealed record NativeServiceBindingActivationOptions(string StagingRoot);
