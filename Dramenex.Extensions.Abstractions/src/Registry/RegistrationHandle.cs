/*
 * Identifies a registration; IsBound needs a non-blank ID and positive counters, so the default
 * struct is unbound.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dramenex.Extensions.Abstractions.Registry;

public readonly record struct RegistrationHandle(
    string ContributionId,
    long Incarnation,
    long Generation)
{
    public bool IsBound =>
        !string.IsNullOrWhiteSpace(ContributionId)
        && Incarnation > 0
        && Generation > 0;
}
