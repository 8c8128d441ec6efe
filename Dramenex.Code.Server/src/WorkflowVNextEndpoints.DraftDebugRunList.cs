using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// The caller is authenticated first, and the definition is loaded next. Scope authorization
    /// comes last because it needs the definition's owner project and workspace.
    /// </summary>
    private static async Task<IResult> ListDraftDebugRuns(HttpContext http, DeviceAuthService auth,
        WorkflowVNextStore store, string definitionId, CancellationToken cancellationToken)
    {
        try
        {
            var authorized = Authenticate(http, auth);
            if (authorized.Failure is not null) return authorized.Failure;
            WorkflowVNextDefinitionRecord? definition = await store.GetDefinitionAsync(
                authorized.Claims!.AccountId, definitionId, cancellationToken);
            if (definition is null) return NotFound();
            string? limitText = http.Request.Query["limit"];
            int limit = 50;
            // The limit defaults to 50 when absent and otherwise must parse to 1..100. For
            // example, "0", "101" or "abc" are each rejected with 400.
            if (!string.IsNullOrWhiteSpace(limitText) && (!int.TryParse(limitText, out limit) || limit is < 1 or > 100))
                return Results.Json(new { error = "draft_debug_page_limit_invalid" },
                    statusCode: StatusCodes.Status400BadRequest);
            string? cursor = http.Request.Query["cursor"];
            // The cursor is only checked for decodability here. The decoded values are thrown away
            // and the raw text is passed to the store.
            if (!string.IsNullOrWhiteSpace(cursor)
                && !WorkflowVNextLogs.TryDecodeCursor(cursor, out _, out _))
                return Results.Json(new { error = "draft_debug_cursor_invalid" },
                    statusCode: StatusCodes.Status400BadRequest);
            (IResult? Error, DeviceAuthClaims Principal) definitionAuthorized =
                Authorize(http, auth, "workflows.read", definitionId, true,
                    definition.Owner.ProjectId, definition.Owner.WorkspaceId,
                    authorized.Claims);
            if (definitionAuthorized.Error is not null) return definitionAuthorized.Error;
            return Results.Json(await store.ListDraftDebugRunsAsync(
                definitionAuthorized.Principal.AccountId, definitionId, limit,
                string.IsNullOrWhiteSpace(cursor) ? null : cursor, cancellationToken), JsonOptions);
        }
        catch (WorkflowVNextNotFoundException) { return NotFound(); }
        catch (ArgumentException)
        {
            // An ArgumentException from the store is reported as a bad cursor, the same as a
            // cursor that fails to decode.
            return Results.Json(new { error = "draft_debug_cursor_invalid" },
                statusCode: StatusCodes.Status400BadRequest);
        }
        catch (WorkflowVNextValidationException)
        {
            // Validation, state and JSON failures while listing are all reported as 404.
            return NotFound();
        }
        catch (InvalidOperationException)
        {
            return NotFound();
        }
        catch (JsonException)
        {
            return NotFound();
        }
    }
}
