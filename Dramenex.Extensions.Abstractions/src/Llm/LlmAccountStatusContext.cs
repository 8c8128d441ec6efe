/*
 * Carries the account a status request is about: a required integration account id and an optional
 * machine id, both serialized under fixed camelCase JSON names.
 */
namespace Dramenex.Extensions.Abstractions.Llm;

using System.Text.Json.Serialization;

public sealed record LlmAccountStatusContext
{
    [JsonConstructor]
    public LlmAccountStatusContext(
        string integrationAccountId,
        string? machineId = null)
    {
        // Whitespace-only ids are rejected too, and JSON deserialization runs through this
        // constructor, so a payload with a blank id also throws.
        if (string.IsNullOrWhiteSpace(integrationAccountId))
        {
            throw new ArgumentException(
                "An integration account id is required.",
                nameof(integrationAccountId));
        }

        this.IntegrationAccountId = integrationAccountId;
        this.MachineId = machineId;
    }

    [JsonPropertyName("integrationAccountId")]
    public string IntegrationAccountId { get; init; }

    [JsonPropertyName("machineId")]
    public string? MachineId { get; init; }
}
