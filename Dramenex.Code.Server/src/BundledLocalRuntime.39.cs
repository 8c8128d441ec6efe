namespace Dramenex.Code.Server;

using Dramenex.CodeAgent;
using Microsoft.AspNetCore.Http;

internal static partial class BundledLocalRuntime
{
}
