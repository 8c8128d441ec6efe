/*
 * Defines the fixed JSON Schema inputs for the workflow SDK's operations (filesystem, command,
 * session, notification and HTTP), built once as static JsonElements. It also defines records that
 * bundle execution context, installed-tool metadata and native-result intents. AddFileOperation
 * pairs a file schema with a read or write permission and appends the resulting descriptor to a
 * caller-owned list.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextSdkActionExecutor : IWorkflowVNextSdkActionExecutor
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions WorkflowSessionTurnJsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Allows 1 to 128 characters: an ASCII letter or digit first, then up to 127 of letters,
    /// digits, '.', '_', ':' or '-'. For example "fs.read:v2" matches, while "-fs" or a
    /// 129-character id does not.
    /// </summary>
    private static readonly Regex CapabilityId = new("^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// With no properties and additionalProperties false, only an empty object validates.
    /// </summary>
    private static readonly JsonElement EmptyObjectSchema = JsonSerializer.SerializeToElement(new { type = "object", properties = new { }, additionalProperties = false });
    private static readonly JsonElement FileReadSchema = Schema("path", new { type = "string", minLength = 1 }, "path");
    /// <summary>
    /// The list and read operations share one schema instance, so changing FileReadSchema also
    /// changes the list input.
    /// </summary>
    private static readonly JsonElement FileListSchema = FileReadSchema;
    /// <summary>
    /// Both "path" and "content" are listed as required names.
    /// </summary>
    private static readonly JsonElement FileWriteSchema = Schema("path", new { type = "string", minLength = 1 }, "path", "content");
    private static readonly JsonElement FileCreateSchema = Schema("path", new { type = "string", minLength = 1 }, "path");
    /// <summary>
    /// Delete reuses the create schema and is also the fallback in AddFileOperation.
    /// </summary>
    private static readonly JsonElement FileDeleteSchema = FileCreateSchema;
    /// <summary>
    /// The oneOf with paired "not" clauses demands exactly one of "command" (a shell string) or
    /// "argv" (1 to 256 strings). Input with both or neither fails. timeoutMs spans 100 ms to
    /// 1,200,000 ms, which is 20 minutes.
    /// </summary>
    private static readonly JsonElement CommandSchema = JsonSerializer.SerializeToElement(new
    {
        type = "object",
        oneOf = new object[]
        {
            new { required = new[] { "command" }, not = new { required = new[] { "argv" } } },
            new { required = new[] { "argv" }, not = new { required = new[] { "command" } } }
        },
        properties = new
        {
            command = new { type = "string", minLength = 1, maxLength = 16_384 },
            argv = new { type = "array", minItems = 1, maxItems = 256, items = new { type = "string", maxLength = 16_384 } },
            cwd = new { type = "string", minLength = 1 },
            timeoutMs = new { type = "integer", minimum = 100, maximum = 1_200_000 },
            executionModel = new { type = "string", @enum = new[] { "durable-v1" } }
        },
        additionalProperties = false
    });
    /// <summary>
    /// modelId is optional, and no other property is accepted.
    /// </summary>
    private static readonly JsonElement SessionSchema = JsonSerializer.SerializeToElement(new
    {
        type = "object",
        properties = new { modelId = new { type = "string" } },
        additionalProperties = false
    });
    /// <summary>
    /// In JSON Schema, "default" is only an annotation: an omitted mode is not inserted by
    /// validation.
    /// </summary>
    private static readonly JsonElement SessionTurnSchema = JsonSerializer.SerializeToElement(new
    {
        type = "object",
        required = new[] { "prompt" },
        properties = new { prompt = new { type = "string", minLength = 1, maxLength = 65_536 }, mode = new { type = "string", @enum = new[] { "research", "fix" }, @default = "research" } },
        additionalProperties = false
    });
    /// <summary>
    /// Only message is required; level and severity are limited to their listed values.
    /// </summary>
    private static readonly JsonElement NotificationSchema = JsonSerializer.SerializeToElement(new
    {
        type = "object",
        required = new[] { "message" },
        properties = new
        {
            message = new { type = "string", minLength = 1, maxLength = 4_096 },
            title = new { type = "string", minLength = 1, maxLength = 160 },
            level = new { type = "string", @enum = new[] { "info", "success", "warning", "error" } },
            severity = new { type = "string", @enum = new[] { "normal", "urgent" } },
            url = new { type = "string", maxLength = 2_048 }
        },
        additionalProperties = false
    });
    /// <summary>
    /// timeoutMs is capped at 120,000 ms (2 minutes), and response.limitBytes at 1,048,576 (1 MiB).
    /// A bodyBase64 of at most 262,144 characters decodes to at most 196,608 bytes (262,144 × 3 /
    /// 4).
    /// </summary>
    private static readonly JsonElement HttpSchema = JsonSerializer.SerializeToElement(new
    {
        type = "object",
        required = new[] { "method", "url" },
        properties = new
        {
            method = new { type = "string", @enum = new[] { "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD" } },
            url = new { type = "string", format = "uri", maxLength = 8_192 },
            body = new { type = "string" },
            headers = new { type = "object", additionalProperties = new { type = "string" } },
            query = new { type = "object", additionalProperties = new { type = "string" } },
            pathParameters = new { type = "object", additionalProperties = new { type = "string" } },
            bodyBase64 = new { type = "string", maxLength = 262_144 },
            bodyMediaType = new { type = "string", maxLength = 256 },
            timeoutMs = new { type = "integer", minimum = 1, maximum = 120_000 },
            response = new { type = "object", properties = new { limitBytes = new { type = "integer", minimum = 16, maximum = 1_048_576 } }, additionalProperties = false },
            expectedStatusCodes = new { type = "object", required = new[] { "min", "max" }, properties = new { min = new { type = "integer", minimum = 100, maximum = 599 }, max = new { type = "integer", minimum = 100, maximum = 599 } }, additionalProperties = false },
            responseMode = new { type = "string", @enum = new[] { "json", "text", "status", "none" } },
            credential = new { type = "object", properties = new { mode = new { type = "string", @enum = new[] { "none", "optional", "required", "forbidden" } } }, additionalProperties = false },
            credentialRequirement = new { type = "object" }
        },
        additionalProperties = false
    });
    /// <summary>
    /// Carries who is running the node and against what. The two input snapshots are stored as
    /// serialized JSON strings, not parsed nodes.
    /// </summary>
    private sealed record WorkflowVNextSdkExecutionAuthority(
        WorkflowVNextMafNodeInvocation Invocation,
        string AccountId,
        string WorkflowId,
        CellWorkspace Workspace,
        WorkflowVNextExecutionSource Source,
        IReadOnlyList<AgentPermission> Permissions,
        string PrincipalId,
        string InstanceInputSnapshotJson,
        string RunInputSnapshotJson);

    /// <summary>
    /// Links an installed package and its verified authority to one tool contribution and its bound
    /// component. DigestHex holds the digest as a hex string.
    /// </summary>
    private sealed record WorkflowVNextSdkInstalledTool(
        InstalledPackage Package,
        VerifiedPackageAuthority Authority,
        InstalledToolContribution Tool,
        BoundComponent Component,
        string Scope,
        string DigestHex);

    /// <summary>
    /// Groups the operation intents recorded for one native execution, keyed by ExecutionId.
    /// </summary>
    private sealed record NativeResultConsumer(
        string ExecutionId,
        IReadOnlyList<WorkflowNativeExecutionResultOperationIntentEntry> Intents);

    /// <summary>
    /// The switch chooses the schema by operation name, and any unlisted name falls to
    /// FileDeleteSchema. The write flag only selects the permission: "machine.files.write" when
    /// true, otherwise "machine.files.read". For example, "filesystem.list" with write false gets
    /// FileListSchema and "machine.files.read".
    /// </summary>
    private static void AddFileOperation(List<WorkflowVNextSdkOperationDescriptor> result, WorkflowVNextSdkResourceRequirement resource, string name, string description, bool write)
        => result.Add(Descriptor(name, description, name switch { "filesystem.read" => FileReadSchema, "filesystem.list" => FileListSchema, "filesystem.write" => FileWriteSchema, "filesystem.create" => FileCreateSchema, _ => FileDeleteSchema }, [write ? "machine.files.write" : "machine.files.read"], [resource]));
}
