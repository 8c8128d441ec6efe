/*
 * Admits a request to launch a coding session on one reviewed work item, so that only one session
 * can claim that item. AdmitAsync checks permissions and scope, then reserves a session under a
 * key built from the project and work item. It claims the item by writing its next revision as
 * running and owned by that reservation, then marks the reservation dispatching against the queue
 * revision. IsCurrentAsync later confirms that the plan, queue and claim are unchanged, and
 * RollbackKnownFailureAsync undoes a claim this admission wrote. The work-item store and the
 * session store are state shared by all three methods.
 */
using Dramenex.Auth;
using Dramenex.Contracts.ProjectIntelligence;
using System.Text.Json;

namespace Dramenex.Code.Server;

internal sealed class WorkbenchSessionLaunchFence{
 static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web);
 ProjectIntelligenceStore pi;BundledLocalDataStore sessions;
 public WorkbenchSessionLaunchFence(ProjectIntelligenceStore intelligence,BundledLocalDataStore sessions){pi=intelligence;this.sessions=sessions;}
 /// <summary>
 /// Every failed check returns a rejected admission carrying a code. Success yields "admitted", or
 /// "replayed" when this operation key already finalized a session that is still active.
 /// </summary>
 public async Task<WorkbenchLaunchAdmission> AdmitAsync(AuthorizedAccountContext actor,string projectId,string workspaceId,string workItemId,long reviewedRevision,long? queueRevision,CancellationToken cancellationToken,WorkbenchLaunchSnapshot? snapshot=null){
  actor.Demand("projects.manage");
  actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId,projectId));
  // The key holds only the project and work item, so launches for the same item reach one
  // reservation, whatever the workspace or revision.
  string operationKey=JsonSerializer.Serialize(new[]{"pi-workbench-launch",projectId,workItemId});
  if(string.IsNullOrWhiteSpace(workItemId)||workItemId.Length>200||reviewedRevision<1)return admission("invalid_workbench_launch");
  var workspace=sessions.FindWorkspace(actor.AccountId,workspaceId);var project=sessions.FindProject(actor.AccountId,projectId);
  // The workspace must belong to this project and be "ready", and the project must have
  // intelligence enabled.
  if(workspace is null||workspace.ProjectId!=projectId||workspace.State!="ready"||project?.ProjectIntelligenceEnabled!=true)return admission("workbench_launch_scope_mismatch");
  var reviewed=await pi.GetRevisionAsync(actor,projectId,"work_item",workItemId,reviewedRevision,cancellationToken).ConfigureAwait(false);
  var item=reviewed is null?null:JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(reviewed.Payload,JsonOptions);
  // An item bound to a workspace launches only there. An item with a null WorkspaceId may launch
  // from any workspace of the project.
  if(item is null||item.WorkItemId!=workItemId||item.Scope.AccountId!=actor.AccountId||item.Scope.ProjectId!=projectId||(item.WorkspaceId is not null&&item.WorkspaceId!=workspaceId))return admission("workbench_reviewed_item_unavailable");
  // ExecutionStatus wins when it is set; Status is used only when ExecutionStatus is null.
  if(item.Archived||item.Kind is"goal"or"milestone"or"feature"||(item.ExecutionStatus??item.Status) is"achieved"or"cancelled"or"superseded")return admission("workbench_item_not_runnable");
  BundledLocalDataStore.ReservedSession reservation;try{reservation=sessions.ReserveSession(actor.AccountId,workspaceId,projectId,"code",operationKey:operationKey);}catch(InvalidOperationException){return admission("workbench_session_scope_conflict");}
  // A finalized reservation succeeds as a replay only if its session exists, is active and is not
  // archived.
  if(reservation.State==BundledLocalDataStore.WorkflowSessionReservationState.Finalized){var existing=sessions.FindSession(actor.AccountId,reservation.Id);return existing is not null&&!existing.Archived&&existing.Active?new(true,"replayed",reservation,item,true,operationKey):admission(existing?.Archived==true?"workbench_session_archived":"workbench_launch_outcome_unknown",reservation,item);}
  // A dispatching reservation means an earlier attempt may be launching, so the outcome cannot be
  // known here.
  if(reservation.State==BundledLocalDataStore.WorkflowSessionReservationState.Dispatching)return admission("workbench_launch_outcome_unknown",reservation,item);
  var current=await pi.GetAsync(actor,projectId,"work_item",workItemId,cancellationToken).ConfigureAwait(false);
  var liveItem=current is null?null:JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(current.Payload,JsonOptions);
  // Detects a retry whose claim already landed. With reviewedRevision 7, a running live revision 8
  // owned by this reservation is taken as this call's claim, and the write is skipped.
  bool alreadyOwned=liveItem is not null&&liveItem.Revision==reviewedRevision+1&&liveItem.OwnerSessionId==reservation.Id&&((liveItem.ExecutionStatus??liveItem.Status)=="running");
  if(!alreadyOwned){
   // The reservation is deleted only when this call created it, so a reservation held by another
   // attempt survives.
   if(liveItem?.Revision!=reviewedRevision){if(reservation.Created)sessions.DeleteWorkflowSessionReservation(actor.AccountId,operationKey,reservation.Id,workspaceId,projectId);return admission("workbench_reviewed_revision_changed",reservation,item);}
   if(!string.IsNullOrWhiteSpace(liveItem.OwnerSessionId)||(liveItem.ExecutionStatus??liveItem.Status) is "running" or "verifying" or "paused" or "blocked"){if(reservation.Created)sessions.DeleteWorkflowSessionReservation(actor.AccountId,operationKey,reservation.Id,workspaceId,projectId);return admission("workbench_item_already_owned",reservation,item);}
   // The claim: live revision 7 becomes revision 8 with predecessor 7, running, owned by the
   // reservation id.
   var next=liveItem with{Revision=liveItem.Revision+1,PredecessorRevision=liveItem.Revision,Status="running",ExecutionStatus="running",OwnerSessionId=reservation.Id};
   // The write names the expected current revision and the new one. Its key joins the reservation
   // id and the reviewed revision, so a repeat of the same claim reuses that key.
   var result=await pi.WriteAsync(actor,new("work_item",workItemId,liveItem.Scope,liveItem.Revision,next.Revision),JsonSerializer.SerializeToElement(next,JsonOptions),"pi-workbench-admission:"+reservation.Id+':'+reviewedRevision,cancellationToken,null,snapshot).ConfigureAwait(false);
   // The first issue code is reported if there is one, else the result's own code.
   if(!result.Ok){if(reservation.Created)sessions.DeleteWorkflowSessionReservation(actor.AccountId,operationKey,reservation.Id,workspaceId,projectId);return admission(result.Issues?.FirstOrDefault()?.Code??result.Code!,reservation,item);}
  }
  // When dispatch marking fails, reserving again reads back the reservation's current state.
  if(!sessions.TryMarkWorkbenchSessionDispatching(actor.AccountId,operationKey,reservation.Id,workspaceId,projectId,queueRevision)){
   var pausedReservation=sessions.ReserveSession(actor.AccountId,workspaceId,projectId,"code",operationKey:operationKey);
   // Only a reservation still merely Reserved gets its claim undone. CancellationToken.None keeps
   // the caller's token from cancelling the undo.
   if(pausedReservation.State==BundledLocalDataStore.WorkflowSessionReservationState.Reserved)await RollbackKnownFailureAsync(actor,new(true,"queue_paused",pausedReservation,item,false,operationKey),CancellationToken.None).ConfigureAwait(false);
   return admission("workbench_queue_changed_or_launch_in_progress",pausedReservation,item);
  }
  // Reserving again with the same key returns the reservation with its state after dispatch
  // marking.
  reservation=sessions.ReserveSession(actor.AccountId,workspaceId,projectId,"code",operationKey:operationKey);
  return new(true,"admitted",reservation,item,false,operationKey,snapshot);
  WorkbenchLaunchAdmission admission(string code,BundledLocalDataStore.ReservedSession? reservation=null,ProjectIntelligenceWorkItemRevision? original=null)=>new(false,code,reservation,original,false,operationKey);
 }
 /// <summary>
 /// Returns true only if the plan snapshot, the queue revision and the item claim all still match
 /// this admission.
 /// </summary>
 public async Task<bool> IsCurrentAsync(AuthorizedAccountContext actor,WorkbenchLaunchAdmission admission,long? queueRevision,CancellationToken cancellationToken){
  var original=admission.Original;var reservation=admission.Reservation;if(original is null||reservation is null)return false;
  // With a snapshot, the plan and every listed step must still be at their captured revisions.
  var plan=admission.Snapshot;if(plan is not null){
   var live=await pi.GetAsync(actor,original.Scope.ProjectId,"workbench_plan","workbench",cancellationToken).ConfigureAwait(false);if(live?.Revision!=plan.PlanRevision)return false;
   foreach(var head in plan.Steps){var row=await pi.GetAsync(actor,original.Scope.ProjectId,"work_step",head.StepId,cancellationToken).ConfigureAwait(false);if(row?.Revision!=head.Revision)return false;}
  }
  // A queue revision, when given, must match a queue that is still "running".
  if(queueRevision is not null){var queue=sessions.GetWorkbenchQueue(actor.AccountId,original.Scope.ProjectId);if(queue is null||queue.Status!="running"||queue.Revision!=queueRevision)return false;}
  var current=await pi.GetAsync(actor,original.Scope.ProjectId,"work_item",original.WorkItemId,cancellationToken).ConfigureAwait(false);var liveItem=current is null?null:JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(current.Payload,JsonOptions);
  return liveItem is not null&&liveItem.Revision==original.Revision+1&&!liveItem.Archived&&liveItem.OwnerSessionId==reservation.Id&&(liveItem.ExecutionStatus??liveItem.Status)=="running";
 }
 /// <summary>
 /// Replayed admissions, and admissions lacking the item or the reservation, are left untouched.
 /// </summary>
 public async Task RollbackKnownFailureAsync(AuthorizedAccountContext actor,WorkbenchLaunchAdmission admission,CancellationToken cancellationToken){if(admission.Original is null||admission.Reservation is null||admission.Replayed)return;
  // Rolls back only while the item is still exactly this admission's claim. Any later revision or
  // other owner stops it.
  var current=await pi.GetAsync(actor,admission.Original.Scope.ProjectId,"work_item",admission.Original.WorkItemId,cancellationToken).ConfigureAwait(false);var row=current is null?null:JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(current.Payload,JsonOptions);if(row is null||row.Revision!=admission.Original.Revision+1||row.OwnerSessionId!=admission.Reservation.Id||(row.ExecutionStatus??row.Status)!="running")return;
  // Writes the reviewed payload back as a new revision. A claim at 8 over reviewed 7 becomes
  // revision 9 with the content of 7 and predecessor 8, restoring the earlier status and owner.
  var next=admission.Original with{Revision=row.Revision+1,PredecessorRevision=row.Revision};
  var result=await pi.WriteAsync(actor,new("work_item",admission.Original.WorkItemId,admission.Original.Scope,row.Revision,next.Revision),JsonSerializer.SerializeToElement(next,JsonOptions),"pi-workbench-rollback:"+admission.Reservation.Id+':'+row.Revision,cancellationToken).ConfigureAwait(false);
  // Dispatch state is reset and the reservation deleted only after the item write succeeds. A
  // failed write leaves both in place.
  if(result.Ok){sessions.TryResetWorkflowSessionDispatch(actor.AccountId,admission.OperationKey,admission.Reservation.Id,sessions.FindSession(actor.AccountId,admission.Reservation.Id)!.WorkspaceId,admission.Original.Scope.ProjectId);sessions.DeleteWorkflowSessionReservation(actor.AccountId,admission.OperationKey,admission.Reservation.Id,sessions.FindSession(actor.AccountId,admission.Reservation.Id)!.WorkspaceId,admission.Original.Scope.ProjectId);}
 }
}
