namespace Dramenex.Code.Server;

/// <summary>
/// Value-only DI composition state narrowing current code-agent native execution variant selection
/// between the legacy direct path and existing native launch admission enforcement.
/// Defaults preserve legacy behavior.
/// </summary>
internal sealed record ExecutionNativeAdmissionComposition(bool AdmissionEnforced = false);
