using Dramenex.Installation.Products;

namespace Dramenex.Code.Server;

/// <summary>
/// A product installer's handoff: the install directory it wrote, the install operation it ran and
/// the signed product manifest of that install, waiting to be consumed as a receipt.
/// </summary>
internal sealed record PendingProductInstallReceiptEnvelope(
    string ReceiptId,
    string InstallationDirectory,
    string Operation,
    ProductInstallManifest Manifest);
