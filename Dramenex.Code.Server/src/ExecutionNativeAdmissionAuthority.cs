using System.Security.Cryptography;
using System.Text;
using Dramenex.Cell.Db.Entities;

namespace Dramenex.Code.Server;

/// <summary>
/// Native worker admission authority. Holds the digest that binds an admission's reservation
/// rows: every held row's key, unit, kind, reference, identity digest, mode, fence and times, in
/// key then unit order, hashed as sha256:hex.
/// </summary>
internal sealed partial class ExecutionNativeAdmissionAuthority
{
    internal static string ComputeAdmissionReservationDigest(IEnumerable<CellExecutionResourceOccupancy> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var builder = new StringBuilder("execution-admission-reservation-v1\n");
        foreach (var row in rows.OrderBy(row => row.ResourceKey, StringComparer.Ordinal).ThenBy(row => row.UnitIndex))
        {
            builder.AppendJoin('\u001f',
                row.ResourceKey, row.UnitIndex, row.ResourceKind, row.ResourceReferenceId ?? string.Empty,
                row.ResourceIdentityDigest ?? string.Empty, row.CapacityMode, row.Fence,
                row.AcquiredAt ?? 0L, row.ExpiresAt ?? 0L).Append('\n');
        }
        return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }
}
