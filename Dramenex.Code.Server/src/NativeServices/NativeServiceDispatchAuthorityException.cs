namespace Dramenex.Code.Server.NativeServices;

/// <summary>A native service dispatch was refused; Code is the stable reason.</summary>
internal sealed class NativeServiceDispatchAuthorityException : InvalidOperationException
{
    public NativeServiceDispatchAuthorityException(string code) : base(code) => Code = code;

    public NativeServiceDispatchAuthorityException(string code, Exception inner) : base(code, inner) => Code = code;

    public string Code { get; }
}
