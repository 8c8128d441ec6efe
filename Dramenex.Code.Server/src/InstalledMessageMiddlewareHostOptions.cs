namespace Dramenex.Code.Server;

/// <summary>Host options holding the home directory of installed extensions.</summary>
internal sealed record InstalledMessageMiddlewareHostOptions(string HomeDirectory);
