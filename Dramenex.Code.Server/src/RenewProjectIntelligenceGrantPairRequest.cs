/*
 * Carries the read grant token and the execution grant token that a request sends together to
 * renew a project intelligence grant pair.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Code.Server;
using Dramenex.Cell.Db;
using Dramenex.Contracts;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Contracts.Workflow;
using Dramenex.ControlPlane;
using Microsoft.EntityFrameworkCore;
using System.Runtime.ExceptionServices;

namespace Dramenex.Code.Server;

internal sealed record RenewProjectIntelligenceGrantPairRequest(string ReadGrantToken, string ExecutionGrantToken);
