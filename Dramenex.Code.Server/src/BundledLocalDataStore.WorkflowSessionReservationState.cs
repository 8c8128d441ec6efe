/*
 * Declares, within the partial data store class, an empty partial record body and a three-member
 * enum of workflow session reservation states.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.ServiceCatalog;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Git;
using Dramenex.Roaming;
using Microsoft.AspNetCore.DataProtection;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    private sealed partial record WorkbenchRecoveryStoredValue
    {
    }

    /// <summary>
    /// Members have no explicit values, so they are numbered 0, 1 and 2 in declaration order, and
    /// reordering them changes those numbers.
    /// </summary>
    internal enum WorkflowSessionReservationState
    {
        Reserved,
        Dispatching,
        Finalized,
    }
}
