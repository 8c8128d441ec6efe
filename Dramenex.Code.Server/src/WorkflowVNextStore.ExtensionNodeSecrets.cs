using System.Security.Cryptography;
using System.Text;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextStore
{
    /// <summary>
    /// The host secret key of one secret slot of an extension node binding. Every part of the
    /// binding, the configuration revision and the slot's nonce go into the hash, NUL-separated,
    /// so a changed binding, revision or nonce reaches a different key.
    /// </summary>
    internal static string SecretKey(
        string accountId, string projectId, string definitionId, string nodeId, string bindingId,
        string packageId, string packageDigest, string contributionId, long configurationRevision,
        string slot, string slotNonce)
    {
        var material = string.Join('\0', accountId, projectId, definitionId, nodeId, bindingId, packageId,
            packageDigest, contributionId, configurationRevision.ToString(System.Globalization.CultureInfo.InvariantCulture), slot, slotNonce);
        return "workflow-extension-node-secret:v1:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }
}
