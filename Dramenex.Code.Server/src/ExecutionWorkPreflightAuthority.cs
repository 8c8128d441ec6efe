/*
 * Declares the authorities for source access before execution. They acquire credential leases for
 * a scope, check that a credential is bound to a repository, resolve the planner's requested
 * revision for an attempt, grant git gateway access, and authorize repository management and
 * workspace source requests.
 */
using Dramenex.Auth;
using Dramenex.Contracts;

namespace Dramenex.Code.Server;

public interface IExecutionSourceCredentialAuthority { Task<ExecutionSourceCredentialLease> AcquireAsync(ExecutionSourceCredentialScope scope, CancellationToken cancellationToken = default); }
/// <summary>
/// Has the same AcquireAsync signature as IExecutionSourceCredentialAuthority: it takes a scope and
/// returns a lease.
/// </summary>
public interface IExecutionSourceCredentialBroker { Task<ExecutionSourceCredentialLease> AcquireAsync(ExecutionSourceCredentialScope scope, CancellationToken cancellationToken = default); }
public interface IExecutionSourceCredentialRegistrationAuthority { Task<bool> IsCredentialBoundToRepositoryAsync(ExecutionSourceRepositoryRegistrationCommand registration, CancellationToken cancellationToken = default); }
public interface IExecutionSourceCurrentPlannerRequestedSourceAuthority { Task<ExecutionSourceCanonicalRequestedRevision> ResolveCurrentAsync(string accountId, string attemptId, CancellationToken cancellationToken = default); }
public interface IExecutionSourceGitGatewayAuthorizer { Task<ExecutionSourceGitGatewayGrant> AuthorizeAsync(ExecutionSourceRepositoryGrant repository, ExecutionSourceWorkspaceRequest request, string scopedHttpAuthorization, CancellationToken cancellationToken = default); }
/// <summary>
/// Returns a plain Task, so a denial can surface only as a faulted or cancelled task, not as a
/// result value.
/// </summary>
public interface IExecutionSourceRepositoryManagementAuthority { Task AuthorizeAsync(AuthorizedAccountContext actor, string accountId, string projectId, CancellationToken cancellationToken = default); }
public interface IExecutionSourceRequestAuthority { Task<AuthorizedExecutionSourceRequest> AuthorizeAsync(ExecutionSourceWorkspaceRequest request, CancellationToken cancellationToken = default); }
