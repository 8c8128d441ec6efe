/*
 * Checks a machine start-intent result against the caller's expected identity before it is used,
 * throwing ExecutionNativeAtStartCleanupContractException with a short code on any violation. An
 * accepted result must carry no unavailable reason. A rejected one must carry no cleanup pin and
 * must have a well-formed reason. When a pin is present, it goes through
 * ExecutionNativeAtStartCleanupPinProtocol.RequirePin, and its identity must then match the
 * caller's identity and claim exactly.
 */
namespace Dramenex.Contracts.Execution;

public static class ExecutionNativeMachineStartIntentResultProtocol
{
    public static ExecutionNativeMachineStartIntentResult RequireResult(
        ExecutionNativeMachineStartIntentResult result,
        ExecutionNativeMachineIdentity identity,
        string claimId,
        string expectedAccountId,
        string expectedMachineId,
        string expectedTargetId)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(identity);
        if (result.Accepted)
        {
            if (result.UnavailableReason is not null)
            {
                throw Invalid("accepted_result_has_reason");
            }
        }
        else
        {
            if (result.AtStartCleanupPin is not null)
            {
                throw Invalid("rejected_result_has_pin");
            }

            // The reason must be non-blank, at most 128 characters, and use only lowercase ASCII
            // letters, digits or underscore, so "disk_full" passes while "Disk full" fails on the
            // capital and the space.
            if (string.IsNullOrWhiteSpace(result.UnavailableReason) ||
                result.UnavailableReason.Length > 128 ||
                result.UnavailableReason.Any(static character =>
                    character is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '_')))
            {
                throw Invalid("rejected_result_reason_invalid");
            }
        }

        // An accepted result without a pin is valid and comes back as an unchanged copy.
        if (result.AtStartCleanupPin is not { } pin)
        {
            return result with { };
        }

        if (!result.Accepted)
        {
            throw Invalid("rejected_result_has_pin");
        }

        // The pin returned here, not the incoming one, is what gets compared below and placed in
        // the returned result.
        var verified = ExecutionNativeAtStartCleanupPinProtocol.RequirePin(
            pin,
            expectedAccountId,
            expectedMachineId,
            expectedTargetId);
        // Every compared identity field and the claim id must match by ordinal comparison, which
        // is case-sensitive, so "M1" against "m1" is a mismatch.
        if (!string.Equals(identity.AccountId, verified.AccountId, StringComparison.Ordinal) ||
            !string.Equals(identity.MachineId, verified.MachineId, StringComparison.Ordinal) ||
            !string.Equals(identity.TargetId, verified.TargetId, StringComparison.Ordinal) ||
            !string.Equals(identity.ExecutionId, verified.ExecutionId, StringComparison.Ordinal) ||
            !string.Equals(identity.RunId, verified.RunId, StringComparison.Ordinal) ||
            !string.Equals(identity.AttemptId, verified.AttemptId, StringComparison.Ordinal) ||
            !string.Equals(identity.OperationId, verified.OperationId, StringComparison.Ordinal) ||
            !string.Equals(identity.Fence, verified.Fence, StringComparison.Ordinal) ||
            !string.Equals(claimId, verified.ClaimId, StringComparison.Ordinal))
        {
            throw Invalid("start_intent_pin_identity_mismatch");
        }

        return result with { AtStartCleanupPin = verified };
    }

    private static ExecutionNativeAtStartCleanupContractException Invalid(string code) =>
        new(code);
}
