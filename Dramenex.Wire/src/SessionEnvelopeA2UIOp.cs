/*
 * WireJson writes members kebab-case, e.g. "update-data-model"; unrecognized strings read as
 * Unknown.
 */
namespace Dramenex.Wire;

public enum SessionEnvelopeA2UIOp
{
    Unknown = 0,
    CreateSurface,
    UpdateComponents,
    UpdateDataModel,
    DeleteSurface
}
