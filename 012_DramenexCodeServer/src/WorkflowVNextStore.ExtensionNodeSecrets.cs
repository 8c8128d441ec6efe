using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextStore
{
    /// <summary>
    /// The host secret key of one secret input slot of an extension node binding: every field that
    /// identifies the slot, its configuration revision and nonce, NUL-separated and hashed, so a
    /// changed binding, package, revision or nonce reaches a different key.
    /// </summary>
    internal static string SecretKey(string accountId, string projectId, string definitionId, string nodeId,
        string bindingId, string packageId, string packageDigest, string contributionId, long configurationRevision,
        string slotName, string slotNonce) =>
        "workflow-extension-node-secret:v1:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\0',
            accountId, projectId, definitionId, nodeId, bindingId, packageId, packageDigest, contributionId,
            configurationRevision.ToString(CultureInfo.InvariantCulture), slotName, slotNonce)))).ToLowerInvariant();
}
