#pragma warning disable IDE0301, IDE0028, IDE0130, CS1591

namespace Dramenex.Cell.Db.Migrations
{
    partial class AddExecutionNativeAuthority
    {
    }
}
