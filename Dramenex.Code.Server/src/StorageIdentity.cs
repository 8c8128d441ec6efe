namespace Dramenex.Code.Server;

/// <summary>Which storage provider instance a transport serves; AccountId, when set, must match the grant's account.</summary>
internal sealed record StorageIdentity(string ProviderId, string InstanceId, string? AccountId = null);
