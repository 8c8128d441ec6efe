namespace Dramenex.Contracts.Execution;

public static partial class ExecutionNativeMachineProtocol
{
    /// <summary>
    /// Checks a native-machine request before it is sent or served: the contract version, that it
    /// is the named operation, the identity and binding generation the operation needs (matching
    /// <paramref name="bindingGeneration"/> when given), and exactly the fields the operation
    /// carries; everything else must be absent.
    /// </summary>
    public static void Require(ExecutionNativeMachineRequest request, string operation, string? bindingGeneration = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequireVersion(request.ContractVersion);
        if (!string.Equals(request.Operation, operation, StringComparison.Ordinal))
            throw Invalid("operation_mismatch");
        // The generation is compared only when the caller supplies one; the per-operation checks
        // below still apply either way.
        if (bindingGeneration is not null
            && !string.Equals(request.BindingGeneration, bindingGeneration, StringComparison.Ordinal))
        {
            throw Invalid("binding_generation_mismatch");
        }

        // The binding lookups name no identity; the maintenance lookup names the generation it expects.
        if (operation is ExecutionNativeMachineOperations.Binding or ExecutionNativeMachineOperations.BindingMaintenance)
        {
            // Binding lookups must not carry identity, proof or recovery pin.
            if (request.Identity is not null || request.StartedIsolationProof is not null || request.RecoveryPin is not null)
                throw Invalid("binding_request_invalid");
            // Maintenance must name a valid generation; a plain binding lookup must name none.
            if (operation == ExecutionNativeMachineOperations.BindingMaintenance)
                RequireId(request.BindingGeneration, "binding_generation_invalid");
            else if (request.BindingGeneration is not null)
                throw Invalid("binding_request_invalid");
            RequireNoOperationFields(request);
            return;
        }

        // Every operation past this point needs a valid identity and binding generation.
        if (request.Identity is null)
            throw Invalid("identity_required");
        RequireIdentity(request.Identity);
        RequireId(request.BindingGeneration, "binding_generation_invalid");
        // Proof and recovery pin are screened here so the cases below need not clear them in their
        // copies.
        if (operation != ExecutionNativeMachineOperations.StartedIsolationProof && request.StartedIsolationProof is not null)
            throw Invalid("operation_fields_invalid");
        if (operation != ExecutionNativeMachineOperations.ColdCleanupRecovery && request.RecoveryPin is not null)
            throw Invalid("operation_fields_invalid");

        // Each case checks its own fields, then passes a copy with exactly those fields nulled to
        // RequireNoOperationFields, so any other set field fails. A new field for an operation
        // must also be nulled in that copy.
        switch (operation)
        {
            case ExecutionNativeMachineOperations.Get:
            case ExecutionNativeMachineOperations.Cancel:
                RequireNoOperationFields(request);
                break;
            case ExecutionNativeMachineOperations.Reconcile:
                RequireId(request.ObservedClaimId, "observed_claim_invalid");
                // The pattern rejects both a missing lease expiry and a non-positive one.
                if (request.ObservedClaimLeaseExpiresAtUnixMilliseconds is not > 0)
                    throw Invalid("observed_claim_lease_invalid");
                RequireNoOperationFields(request with { ObservedClaimId = null, ObservedClaimLeaseExpiresAtUnixMilliseconds = null });
                break;
            case ExecutionNativeMachineOperations.Claim:
                RequireLease(request.LeaseMilliseconds);
                RequireNoOperationFields(request with { LeaseMilliseconds = null });
                break;
            case ExecutionNativeMachineOperations.StartIntent:
                RequireId(request.ClaimId, "claim_id_invalid");
                RequireNoOperationFields(request with { ClaimId = null });
                break;
            case ExecutionNativeMachineOperations.Renew:
                RequireId(request.ClaimId, "claim_id_invalid");
                RequireLease(request.LeaseMilliseconds);
                RequireNoOperationFields(request with { ClaimId = null, LeaseMilliseconds = null });
                break;
            case ExecutionNativeMachineOperations.Append:
                RequireId(request.ClaimId, "claim_id_invalid");
                if (request.Stream is not ("stdout" or "stderr"))
                    throw Invalid("output_stream_invalid");
                RequireText(request.Text, MaximumOutputChunkBytes, "output_text_invalid");
                // Truncated must be present explicitly; false is valid, null is not.
                if (request.Truncated is null)
                    throw Invalid("output_truncated_required");
                RequireNoOperationFields(request with { ClaimId = null, Stream = null, Text = null, Truncated = null });
                break;
            case ExecutionNativeMachineOperations.Complete:
                RequireId(request.ClaimId, "claim_id_invalid");
                RequireText(request.State, MaximumIdLength, "completion_state_invalid");
                // ErrorCode is optional but must match the pattern when given; ExitCode is nulled
                // without a check, so any value or none passes.
                if (request.ErrorCode is not null && !ErrorCode.IsMatch(request.ErrorCode))
                    throw Invalid("completion_error_code_invalid");
                RequireNoOperationFields(request with { ClaimId = null, State = null, ExitCode = null, ErrorCode = null });
                break;
            case ExecutionNativeMachineOperations.CancelFromController:
                RequireId(request.ControllerOwner, "controller_owner_invalid");
                RequireNoOperationFields(request with { ControllerOwner = null });
                break;
            case ExecutionNativeMachineOperations.Output:
                // Cursor 0 is valid; null or negative is rejected.
                if (request.Cursor is null or < 0)
                    throw Invalid("output_cursor_invalid");
                RequireNoOperationFields(request with { Cursor = null });
                break;
            case ExecutionNativeMachineOperations.Authorize:
                RequireAuthorizationOperation(request.AuthorizationOperation);
                RequireNoOperationFields(request with { AuthorizationOperation = null });
                break;
            case ExecutionNativeMachineOperations.AuthorizeProcess:
                RequireAuthorizationOperation(request.AuthorizationOperation);
                RequireProcess(request.Process);
                RequireNoOperationFields(request with { AuthorizationOperation = null, Process = null });
                break;
            case ExecutionNativeMachineOperations.StartedIsolationProof:
                RequireId(request.ClaimId, "claim_id_invalid");
                if (request.StartedIsolationProof is null)
                    throw Invalid("started_isolation_proof_required");
                RequireNoOperationFields(request with { ClaimId = null });
                break;
            case ExecutionNativeMachineOperations.ColdCleanupRecovery:
                // The pin is checked against this request's own identity and generation.
                RequireRecoveryPin(request.RecoveryPin, request.Identity, request.BindingGeneration);
                RequireNoOperationFields(request);
                break;
            // Binding and maintenance returned earlier, so only unrecognised names reach here.
            default:
                throw Invalid("operation_unsupported");
        }
    }
}
