/*
 * An immutable result of an activation check, giving its outcome, code and layer.
 */
namespace Dramenex.Auth;

public sealed record ApplicationActivationDecision(bool Allow, string Code, string FailedLayer);
