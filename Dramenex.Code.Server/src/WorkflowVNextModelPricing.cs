/*
 * Per-million-token input and output dollar prices used to estimate model cost.
 */
namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextModelPricing(decimal InputPerMillion, decimal OutputPerMillion);
