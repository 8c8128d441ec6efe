namespace Dramenex.Code.Server;

/// <summary>The JSON body of a refused execution-principal proof or provider lease: a stable code and its detail.</summary>
internal sealed record ExecutionPrincipalError(string Error, string? Message);
