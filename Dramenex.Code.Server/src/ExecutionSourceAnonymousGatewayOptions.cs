/*
 * Configuration settings for the anonymous gateway: an on/off switch and an optional origin.
 */
namespace Dramenex.Code.Server
{
    public sealed class ExecutionSourceAnonymousGatewayOptions
    {
        public bool Enabled { get; set; }
        public string? Origin { get; set; }
    }
}
