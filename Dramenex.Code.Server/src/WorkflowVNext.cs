/*
 * Defines small data and exception types for workflow services: inspection snapshots and records,
 * slug lookup results, subworkflow plans, and service leases, with exceptions for ambiguous slugs,
 * subworkflow errors and lost leases.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server
{
    internal sealed record WorkflowVNextServiceInspectionSnapshot(string InstanceId, WorkflowVNextInspectionService Service);

    internal sealed record WorkflowVNextSlugStatus(JsonObject Lookup, JsonObject Status);

    internal sealed class WorkflowVNextSlugAmbiguousException : InvalidOperationException;

    internal sealed partial record WorkflowVNextSubworkflowPlan(
        CellWorkflowVNextInstance Instance,
        CellWorkflowVNextPublishedVersion Version,
        JsonNode? Input,
        string Cause);

    internal sealed class WorkflowVNextSubworkflowException : InvalidOperationException
    {
        /// <summary>
        /// The code string serves as both the exception message and the Code property, so callers
        /// can match on Code without parsing Message.
        /// </summary>
        public WorkflowVNextSubworkflowException(string code) : base(code)
        {
            Code = code;
        }

        public string Code { get; }
    }

    internal sealed record WorkflowVNextServiceLease(
        string Owner,
        string LeaseId,
        long Generation,
        long ExpiresAt)
    {
        /// <summary>
        /// Joins lease id and generation with a colon, so lease "a" at generation 3 gives "a:3"; a
        /// new generation of the same lease yields a different token.
        /// </summary>
        public string FencingToken => $"{LeaseId}:{Generation}";
    }

    internal sealed class WorkflowVNextServiceLeaseLostException : InvalidOperationException
    {
        public WorkflowVNextServiceLeaseLostException() : base("workflow_service_lease_lost") { }
    }

    internal sealed record WorkflowVNextServiceInspectionRecord(
        string Id,
        string AccountId,
        string ProjectId,
        string WorkspaceId,
        string InstanceId,
        WorkflowVNextInspectionService Service);
}
