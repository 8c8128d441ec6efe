using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

/// <summary>
/// Workflow Creator activations: the link between a Code device and the workflow designer
/// principal it activated. Times are Unix milliseconds; a live activation is unrevoked and unexpired.
/// </summary>
public sealed partial class DeviceAuthDatabase
{
    private const string RevokedActivationState = "revoked";

    private static IQueryable<CellWorkflowCreatorActivation> LiveActivations(IQueryable<CellWorkflowCreatorActivation> rows, string accountId)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return rows.Where(a => a.AccountId == accountId && a.RevokedAt == null && a.ExpiresAt > now);
    }

    /// <summary>Code device to workflow device, for every live activation of the account that has both.</summary>
    public async Task<IReadOnlyList<WorkflowCreatorNotificationDeviceMapping>> GetActiveWorkflowCreatorNotificationMappingsAsync(string accountId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        return await LiveActivations(db.WorkflowCreatorActivations, accountId)
            .Where(a => a.CodeDeviceId != null && a.WorkflowDeviceId != null)
            .Select(a => new WorkflowCreatorNotificationDeviceMapping(a.CodeDeviceId!, a.WorkflowDeviceId!))
            .ToListAsync(cancellationToken);
    }

    /// <summary>The Code device whose notifications the connecting workflow device may follow.</summary>
    public async Task<string?> GetWorkflowCreatorNotificationSourceDeviceAsync(string accountId, string workflowPrincipalId, string workflowDeviceId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        return await LiveActivations(db.WorkflowCreatorActivations, accountId)
            .Where(a => a.WorkflowPrincipalId == workflowPrincipalId && a.WorkflowDeviceId == workflowDeviceId)
            .Select(a => a.CodeDeviceId)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>Closed by the workflow designer principal the activation bound.</summary>
    public Task<bool> RevokeWorkflowCreatorActivationAsync(string activationId, string accountId, string workflowPrincipalId, CancellationToken cancellationToken) =>
        RevokeActivationAsync(activationId, accountId, a => a.WorkflowPrincipalId == workflowPrincipalId, cancellationToken);

    /// <summary>Closed from the Code principal that started the activation.</summary>
    public Task<bool> RevokeWorkflowCreatorActivationFromCodeAsync(string activationId, string accountId, string codePrincipalId, CancellationToken cancellationToken) =>
        RevokeActivationAsync(activationId, accountId, a => a.CodePrincipalId == codePrincipalId, cancellationToken);

    private async Task<bool> RevokeActivationAsync(string activationId, string accountId, Func<CellWorkflowCreatorActivation, bool> owns, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var activation = await db.WorkflowCreatorActivations.SingleOrDefaultAsync(a => a.Id == activationId && a.AccountId == accountId && a.RevokedAt == null, cancellationToken);
        if (activation is null || !owns(activation)) return false;
        activation.RevokedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        activation.State = RevokedActivationState;
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
