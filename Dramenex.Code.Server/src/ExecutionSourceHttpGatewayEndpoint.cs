namespace Dramenex.Code.Server;

/// <summary>The two Git smart-HTTP endpoints the source gateway answers: the ref advertisement and the upload pack.</summary>
public enum ExecutionSourceHttpGatewayEndpoint
{
    InfoRefs,
    UploadPack,
}
