namespace Dramenex.Cell.Db.Entities;

/// <summary>States of a workflow_creator_activations row.</summary>
public static class CellWorkflowCreatorActivationStates
{
    /// <summary>Created by the Code caller, waiting for the designer to redeem its nonce.</summary>
    public const string Pending = "pending";
}
