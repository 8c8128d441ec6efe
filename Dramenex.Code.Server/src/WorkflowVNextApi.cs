/*
 * Declares the response shapes for the workflow inspection API. Each one carries a contract name,
 * a contract version and a document kind next to its payload: a run's attempts with a total count
 * and an optional paging cursor, an instance's services, or a single service.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dramenex.Cell.Db.Entities;
using Dramenex.LiteRt;
using Dramenex.LiteRt.Models;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Npgsql;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
#pragma warning disable IDE0130

namespace Dramenex.Code.Server;

/// <summary>
/// NextCursor is left out of the serialized JSON when it is null, so the last page of attempts has
/// no cursor field at all.
/// </summary>
internal sealed record WorkflowVNextRunAttemptsResponse(
    string Contract,
    int ContractVersion,
    string DocumentKind,
    string RunId,
    IReadOnlyList<WorkflowVNextInspectionNode> Attempts,
    int TotalCount,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? NextCursor = null);

internal sealed record WorkflowVNextInstanceServicesResponse(
    string Contract,
    int ContractVersion,
    string DocumentKind,
    string InstanceId,
    IReadOnlyList<WorkflowVNextInspectionService> Services);

internal sealed record WorkflowVNextServiceResponse(
    string Contract,
    int ContractVersion,
    string DocumentKind,
    WorkflowVNextInspectionService Service);
