/*
 * Looks up local model definitions, either all of them or one by its id.
 */
namespace Dramenex.LiteRt.Models;

public interface ILocalLiteRtModelCatalog
{
    IReadOnlyList<LocalLiteRtModelDefinition> GetAll();

    bool TryGet(string modelId, out LocalLiteRtModelDefinition definition);
}
