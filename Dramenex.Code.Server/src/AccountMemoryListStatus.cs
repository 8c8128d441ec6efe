namespace Dramenex.Code.Server;

/// <summary>Whether the account's memory provider can list memories.</summary>
internal enum AccountMemoryListStatus
{
    Available,
    Unsupported,
}
