using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Daemon.BackgroundTasks;
using Dramenex.Daemon.ControlPlane;
using Dramenex.Wire;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.Daemon.Sessions;

/// <summary>Delegate used by native providers after a tool call is admitted.</summary>
public delegate Task<string> ExtensionToolHandler(ExtensionToolInvocation invocation);
