/*
 * Evolves the PostgreSQL schema behind CellDbContext: Up tightens three existing workflow-runtime
 * columns and adds provenance columns that record who created and what submitted each row.
 * Creator-identity kind/ref pairs go on subflow requests, nodes, workflow instances, drafts,
 * decision claims, gate evaluation records, human interaction requests and external intake
 * receipts. Five of those tables also get a source kind/ref pair and a jsonb ExternalSubmission,
 * and the two runturtle tables get NOT NULL owner and idempotency columns. Down drops all 39 added
 * columns and restores the earlier types and comments. Npgsql writes each comment argument as a
 * PostgreSQL column comment.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20261002169000_AddWorkflowVNextDraftExecutionSources")]
    public partial class AddWorkflowVNextDraftExecutionSources : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Changes ProjectionKind from nullable text to NOT NULL varchar(64). PostgreSQL checks
            // both changes against rows already in the table, so Up needs every current row to
            // hold a non-null value of at most 64 characters. No defaultValue is given, so
            // existing nulls are not filled in, and a single null or longer value makes the ALTER
            // fail. Down reverts to nullable text.
            migrationBuilder.AlterColumn<string>(
                name: "ProjectionKind",
                table: "workflowruntime_operations",
                type: "character varying(64)",
                maxLength: 64,
                nullable: false,
                comment: "Projection family evaluated by this operation.",
                oldClrType: typeof(string),
                oldType: "text",
                oldNullable: true,
                oldComment: "Projection family evaluated by this operation, when projection scope is present.");

            // The type is jsonb before and after, so stored JSON is not converted. The visible
            // change is the replaced column comment, and the column ends nullable. Down restores
            // the earlier comment text.
            migrationBuilder.AlterColumn<string>(
                name: "ExternalCommand",
                table: "workflowruntime_commands",
                type: "jsonb",
                nullable: true,
                comment: "Canonical external-intake bytes and hash, when this command was opened through ingress.",
                oldClrType: typeof(string),
                oldType: "jsonb",
                oldComment: "Deterministic external-intake command snapshot retained for accepted receipt recovery.");

            // ActorRef narrows from text to varchar(256) and stays nullable. Null rows pass
            // unchanged, but any existing actor reference longer than 256 characters makes the
            // type change fail. The matching step in Down widens back to text, which cannot fail
            // on length.
            migrationBuilder.AlterColumn<string>(
                name: "ActorRef",
                table: "workflowruntime_commands",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Authenticated actor for human/agent commands. Null for deterministic external planning before actor identity bridge.",
                oldClrType: typeof(string),
                oldType: "text",
                oldNullable: true,
                oldComment: "Authenticated actor for human/agent commands. Null for deterministic external planning until activation wiring has an actor identity bridge.");

            // Begins the creator-identity pairs. Every table in this group gets
            // CreatedByIdentityKind as varchar(64) and CreatedByIdentityRef as varchar(256), both
            // nullable, so rows already present read NULL for both and nothing is backfilled. The
            // accepted kind values are recorded only in the column comment, and this migration
            // adds no check constraint to enforce them.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_subflow_requests",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                comment: "Authority family that created this durable parent/child subflow handoff. Accepted values are deterministic_template, authenticated_actor, and external_producer.");

            // Read a ref together with the kind on the same row. The comment states that a ref
            // from one family must not be matched against a ref from another.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_subflow_requests",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Stable identity reference for the authority that created this durable parent/child subflow handoff. Actor ids, external producer ids, and deterministic template refs are not interchangeable.");

            // Same pair on workflowruntime_nodes, but it describes the authority behind the node's
            // active draft, not the node row itself.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_nodes",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                comment: "Authority family that created the active draft for this Node Instance. Accepted values are deterministic_template, authenticated_actor, and external_producer.");

            // Same 256-character cap as every other identity ref column added here, so one ref
            // value fits in any of them.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_nodes",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Stable identity reference for the authority that created the active draft for this Node Instance. Actor ids, external producer ids, and deterministic template refs are not interchangeable.");

            // Creator-identity pair for workflowruntime_workflowinstances, using the same three
            // kind values as subflow requests and nodes.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_workflowinstances",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                comment: "Authority family that started this WorkflowInstance. Accepted values are deterministic_template, authenticated_actor, and external_producer.");

            // Existing instances keep NULL here until a writer sets it, so readers must accept a
            // missing creator ref on older rows.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_workflowinstances",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Stable identity reference for the authority that started this WorkflowInstance. WorkflowDefinition provenance and top-level requester authority are intentionally separate.");

            // Drafts get five columns: the creator-identity pair, a jsonb ExternalSubmission, and
            // a SourceKind/SourceRef pair. The source pair names the submitting command, and the
            // identity pair names the authoring authority, so the two pairs can differ on one row.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_drafts",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                comment: "Identity authority family that authored this Draft. Accepted durable writers record deterministic_template, authenticated_actor, external_producer, or a constrained future family.");

            // Nullable with a 256-character cap, which matches the other ref columns on this
            // table.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_drafts",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Stable identity reference for the Draft authority. Actor ids, external producer ids, and deterministic template refs are not interchangeable.");

            // Stored as jsonb, so PostgreSQL accepts only well-formed JSON here. It is nullable,
            // so existing drafts and actor-submitted drafts read NULL.
            migrationBuilder.AddColumn<string>(
                name: "ExternalSubmission",
                table: "workflowruntime_drafts",
                type: "jsonb",
                nullable: true,
                comment: "Canonical full failed external Draft submission retained for diagnostic inspection. Null for actor-submitted Drafts.");

            // Kind width is 64 characters, the same cap as every kind column added in this
            // migration.
            migrationBuilder.AddColumn<string>(
                name: "SourceKind",
                table: "workflowruntime_drafts",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                comment: "Kind of command that submitted this Draft. Accepted rollout states are authenticated actor or external producer.");

            // Worked size: the described CanonicalSha256 form is a 16-character prefix plus 64 hex
            // digits, 80 characters in all, which is well under the 256 cap.
            migrationBuilder.AddColumn<string>(
                name: "SourceRef",
                table: "workflowruntime_drafts",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Stable identity reference for the Draft source. External references are opaque CanonicalSha256:<64 hex> values, not raw source bytes.");

            // Decision claims get the same five columns as drafts. Their comments add processor
            // completion as a source kind alongside actor and external producer.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_decisionclaims",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                comment: "Identity authority family that committed this processor-completed decision. External producer authority is not interchangeable with an authenticated actor reference.");

            // Same nullable varchar(256) ref shape as on drafts.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_decisionclaims",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Stable identity reference for the Decision Claim authority. Actor ids, external producer principal ids, and deterministic template refs are not interchangeable.");

            // Stays NULL for claims that did not come from a failed external submission, including
            // all rows that exist before this migration.
            migrationBuilder.AddColumn<string>(
                name: "ExternalSubmission",
                table: "workflowruntime_decisionclaims",
                type: "jsonb",
                nullable: true,
                comment: "Canonical full failed external Decision submission retained for diagnostic inspection. Null for actor-submitted or processor-completed claims.");

            // Kind column for the decision source, capped at 64 characters.
            migrationBuilder.AddColumn<string>(
                name: "SourceKind",
                table: "workflowruntime_decisionclaims",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                comment: "Kind of command that submitted the Decision. Accepted rollout states are authenticated actor, processor completion, or external producer.");

            // Source ref for decisions, with the same 256-character cap and hash-form reference as
            // the other source refs.
            migrationBuilder.AddColumn<string>(
                name: "SourceRef",
                table: "workflowruntime_decisionclaims",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Stable identity reference for the Decision source. External references are opaque CanonicalSha256:<64 hex> values, not raw source bytes.");

            // Gate evaluation records get the same five-column set. The comment ties creator
            // identity to completed-state evidence.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_gateevaluationrecords",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                comment: "Fact authority that owns completed-state gate evidence, normally Processor-authored. Definitions and validation claims cannot author identity or evaluation records.");

            // Nullable, so evidence rows written before this migration have no recorded authority
            // ref.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_gateevaluationrecords",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Durable authority identity reference for completed-state gate evidence.");

            // jsonb copy of a failed external gate-evaluation submission, and NULL otherwise.
            migrationBuilder.AddColumn<string>(
                name: "ExternalSubmission",
                table: "workflowruntime_gateevaluationrecords",
                type: "jsonb",
                nullable: true,
                comment: "Canonical full failed external gate-evaluation submission retained for diagnostic inspection. Null for internally reported evidence.");

            // Source kind for gate evidence. The accepted set named in the comment excludes
            // authenticated actors.
            migrationBuilder.AddColumn<string>(
                name: "SourceKind",
                table: "workflowruntime_gateevaluationrecords",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                comment: "Kind of trusted source that supplied gate-evaluation evidence. Accepted rollout states are processor completion or external producer.");

            // Same opaque hash-form reference and 256-character cap as the other source refs.
            migrationBuilder.AddColumn<string>(
                name: "SourceRef",
                table: "workflowruntime_gateevaluationrecords",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Stable identity reference for the gate-evaluation source. External references are opaque CanonicalSha256:<64 hex> values, not raw source bytes.");

            // Human interaction requests get six columns: the usual five plus Title.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_humaninteractionrequests",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                comment: "Identity authority family that rendered this HumanInteractionRequest. Accepted values are deterministic_template, authenticated_actor, and external_producer.");

            // Creator ref for the request, with the same nullable 256-character shape.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_humaninteractionrequests",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Stable identity reference for the authority that rendered this HumanInteractionRequest. Actor ids, external producer ids, and deterministic template refs are not interchangeable.");

            // Title is unbounded text, unlike the capped kind and ref columns. It is nullable, so
            // NULL covers both older rows and requests sent without a title.
            migrationBuilder.AddColumn<string>(
                name: "Title",
                table: "workflowruntime_humaninteractionrequests",
                type: "text",
                nullable: true,
                comment: "Optional origin-supplied stable presentation title. Null when no title was supplied.");

            // jsonb copy of a failed external request submission. It is NULL for actor-supplied
            // requests and for pre-existing rows.
            migrationBuilder.AddColumn<string>(
                name: "ExternalSubmission",
                table: "workflowruntime_humaninteractionrequests",
                type: "jsonb",
                nullable: true,
                comment: "Canonical full failed external HumanInteractionRequest submission retained for diagnostic inspection. Null for actor-supplied requests.");

            // Source kind for the request, capped at 64 characters.
            migrationBuilder.AddColumn<string>(
                name: "SourceKind",
                table: "workflowruntime_humaninteractionrequests",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                comment: "Kind of command that supplied the HumanInteractionRequest. Accepted rollout states are authenticated actor or external producer.");

            // Source ref for the request, with the same hash-form convention and 256-character
            // cap.
            migrationBuilder.AddColumn<string>(
                name: "SourceRef",
                table: "workflowruntime_humaninteractionrequests",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Stable identity reference for the HumanInteractionRequest source. External references are opaque CanonicalSha256:<64 hex> values, not raw source bytes.");

            // External intake receipts get six columns: the usual five plus InputHash.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_externalintakereceipts",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                comment: "Fixed authority family for a recoverable failed or rejected receipt. External producer values are used only after no authority identity was durably committed.");

            // Receipt authority ref, nullable with a 256-character cap like the other identity
            // refs.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_externalintakereceipts",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Stable receipt authority reference. Deterministic template, actor, and external producer ids are not interchangeable.");

            // Holds the full submission for failed receipts, so a retry from the wrong owner can
            // be examined later. It is nullable, so accepted and older receipts read NULL.
            migrationBuilder.AddColumn<string>(
                name: "ExternalSubmission",
                table: "workflowruntime_externalintakereceipts",
                type: "jsonb",
                nullable: true,
                comment: "Canonical full submission preserved for failed external receipts, including wrong-owner retry diagnostics.");

            // InputHash is capped at 513 characters, wider than the 256-character refs. It is
            // nullable, so only receipts whose writer sets it carry a value.
            migrationBuilder.AddColumn<string>(
                name: "InputHash",
                table: "workflowruntime_externalintakereceipts",
                type: "character varying(513)",
                maxLength: 513,
                nullable: true,
                comment: "Creator-submission hash preserved for an unopened failed external receipt.");

            // Unlike the other tables, the comment here lists all three families, including
            // deterministic template, as source kinds.
            migrationBuilder.AddColumn<string>(
                name: "SourceKind",
                table: "workflowruntime_externalintakereceipts",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                comment: "Kind of external command source. Accepted rollout states are deterministic template, authenticated actor, and external producer.");

            // Source ref for the receipt, 256 characters in the same hash-form convention.
            migrationBuilder.AddColumn<string>(
                name: "SourceRef",
                table: "workflowruntime_externalintakereceipts",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true,
                comment: "Stable identity reference for the receipt source. External references are opaque CanonicalSha256:<64 hex> values, not raw source bytes.");

            // The runturtle tables each get three NOT NULL columns. PostgreSQL cannot add a NOT
            // NULL column to a populated table unless existing rows get a value, so each column
            // declares a defaultValue that is written into every existing row during ADD COLUMN.
            migrationBuilder.AddColumn<string>(
                name: "IdempotencyKey",
                table: "runturtle_worker_attempts",
                type: "character varying(256)",
                maxLength: 256,
                nullable: false,
                defaultValue: "",
                comment: "Encoded receipt key that owns this worker attempt, including owner tenant, producer, and canonical owner reference.");

            // OwnerRef has its own 464-character cap, wider than the 256-character IdempotencyKey
            // that also encodes the owner reference.
            migrationBuilder.AddColumn<string>(
                name: "OwnerRef",
                table: "runturtle_worker_attempts",
                type: "character varying(464)",
                maxLength: 464,
                nullable: false,
                defaultValue: "",
                comment: "Canonical producer identity reference, persisted separately so tenant/producer support filtering cannot lose the proven owner identity.");

            // Tenant key capped at 128 characters, stored next to the encoded key so filtering by
            // tenant does not need to decode IdempotencyKey.
            migrationBuilder.AddColumn<string>(
                name: "OwnerTenantId",
                table: "runturtle_worker_attempts",
                type: "character varying(128)",
                maxLength: 128,
                nullable: false,
                defaultValue: "",
                comment: "Producer tenant isolation key from WorkerAttemptScope, independent from the encoded receipt key.");

            // runturtle_runs gets the same three columns with the same widths and defaults as
            // worker attempts. Only the scope type named in the tenant comment differs.
            migrationBuilder.AddColumn<string>(
                name: "IdempotencyKey",
                table: "runturtle_runs",
                type: "character varying(256)",
                maxLength: 256,
                nullable: false,
                defaultValue: "",
                comment: "Encoded receipt key that owns the native run, including owner tenant, producer, and canonical owner reference.");

            // Owner reference for runs, NOT NULL with a default, capped at 464 characters like its
            // worker-attempt counterpart.
            migrationBuilder.AddColumn<string>(
                name: "OwnerRef",
                table: "runturtle_runs",
                type: "character varying(464)",
                maxLength: 464,
                nullable: false,
                defaultValue: "",
                comment: "Canonical producer identity reference, persisted separately so tenant/producer support filtering cannot lose the proven owner identity.");

            // Rows created before this migration hold the default here, not a real tenant, until
            // some writer replaces it.
            migrationBuilder.AddColumn<string>(
                name: "OwnerTenantId",
                table: "runturtle_runs",
                type: "character varying(128)",
                maxLength: 128,
                nullable: false,
                defaultValue: "",
                comment: "Producer tenant isolation key from CreateRunScope, independent from the encoded receipt key.");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes the columns in the same table and column order that Up added them.
            // Dropping a column discards its data, so after a rollback and a reapply the nullable
            // columns come back NULL and the NOT NULL ones come back at their defaults.
            migrationBuilder.DropColumn(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_subflow_requests");

            migrationBuilder.DropColumn(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_subflow_requests");

            migrationBuilder.DropColumn(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_nodes");

            migrationBuilder.DropColumn(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_nodes");

            migrationBuilder.DropColumn(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_workflowinstances");

            migrationBuilder.DropColumn(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_workflowinstances");

            // Removes all five draft columns, including any stored ExternalSubmission JSON.
            migrationBuilder.DropColumn(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_drafts");

            migrationBuilder.DropColumn(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_drafts");

            migrationBuilder.DropColumn(
                name: "ExternalSubmission",
                table: "workflowruntime_drafts");

            migrationBuilder.DropColumn(
                name: "SourceKind",
                table: "workflowruntime_drafts");

            migrationBuilder.DropColumn(
                name: "SourceRef",
                table: "workflowruntime_drafts");

            // Removes all five decision-claim columns.
            migrationBuilder.DropColumn(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_decisionclaims");

            migrationBuilder.DropColumn(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_decisionclaims");

            migrationBuilder.DropColumn(
                name: "ExternalSubmission",
                table: "workflowruntime_decisionclaims");

            migrationBuilder.DropColumn(
                name: "SourceKind",
                table: "workflowruntime_decisionclaims");

            migrationBuilder.DropColumn(
                name: "SourceRef",
                table: "workflowruntime_decisionclaims");

            // Removes all five gate-evaluation columns.
            migrationBuilder.DropColumn(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_gateevaluationrecords");

            migrationBuilder.DropColumn(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_gateevaluationrecords");

            migrationBuilder.DropColumn(
                name: "ExternalSubmission",
                table: "workflowruntime_gateevaluationrecords");

            migrationBuilder.DropColumn(
                name: "SourceKind",
                table: "workflowruntime_gateevaluationrecords");

            migrationBuilder.DropColumn(
                name: "SourceRef",
                table: "workflowruntime_gateevaluationrecords");

            // Removes all six human-interaction columns, including Title.
            migrationBuilder.DropColumn(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_humaninteractionrequests");

            migrationBuilder.DropColumn(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_humaninteractionrequests");

            migrationBuilder.DropColumn(
                name: "Title",
                table: "workflowruntime_humaninteractionrequests");

            migrationBuilder.DropColumn(
                name: "ExternalSubmission",
                table: "workflowruntime_humaninteractionrequests");

            migrationBuilder.DropColumn(
                name: "SourceKind",
                table: "workflowruntime_humaninteractionrequests");

            migrationBuilder.DropColumn(
                name: "SourceRef",
                table: "workflowruntime_humaninteractionrequests");

            // Removes all six intake-receipt columns, including InputHash.
            migrationBuilder.DropColumn(
                name: "CreatedByIdentityKind",
                table: "workflowruntime_externalintakereceipts");

            migrationBuilder.DropColumn(
                name: "CreatedByIdentityRef",
                table: "workflowruntime_externalintakereceipts");

            migrationBuilder.DropColumn(
                name: "ExternalSubmission",
                table: "workflowruntime_externalintakereceipts");

            migrationBuilder.DropColumn(
                name: "InputHash",
                table: "workflowruntime_externalintakereceipts");

            migrationBuilder.DropColumn(
                name: "SourceKind",
                table: "workflowruntime_externalintakereceipts");

            migrationBuilder.DropColumn(
                name: "SourceRef",
                table: "workflowruntime_externalintakereceipts");

            // Removes the three NOT NULL worker-attempt columns. Nothing else in this migration
            // depends on them.
            migrationBuilder.DropColumn(
                name: "IdempotencyKey",
                table: "runturtle_worker_attempts");

            migrationBuilder.DropColumn(
                name: "OwnerRef",
                table: "runturtle_worker_attempts");

            migrationBuilder.DropColumn(
                name: "OwnerTenantId",
                table: "runturtle_worker_attempts");

            // Removes the matching three columns from runturtle_runs.
            migrationBuilder.DropColumn(
                name: "IdempotencyKey",
                table: "runturtle_runs");

            migrationBuilder.DropColumn(
                name: "OwnerRef",
                table: "runturtle_runs");

            migrationBuilder.DropColumn(
                name: "OwnerTenantId",
                table: "runturtle_runs");

            // Reverses the ProjectionKind change by widening back to nullable text. This succeeds
            // for any stored data, and values written while the column was NOT NULL remain.
            migrationBuilder.AlterColumn<string>(
                name: "ProjectionKind",
                table: "workflowruntime_operations",
                type: "text",
                nullable: true,
                comment: "Projection family evaluated by this operation, when projection scope is present.",
                oldClrType: typeof(string),
                oldType: "character varying(64)",
                oldMaxLength: 64,
                oldComment: "Projection family evaluated by this operation.");

            // Only the column comment changes back; the type and nullability stay jsonb and
            // nullable.
            migrationBuilder.AlterColumn<string>(
                name: "ExternalCommand",
                table: "workflowruntime_commands",
                type: "jsonb",
                nullable: true,
                comment: "Deterministic external-intake command snapshot retained for accepted receipt recovery.",
                oldClrType: typeof(string),
                oldType: "jsonb",
                oldNullable: true,
                oldComment: "Canonical external-intake bytes and hash, when this command was opened through ingress.");

            // Widens ActorRef back to nullable text. oldMaxLength 256 describes the column as Up
            // left it, so the reversal cannot truncate values.
            migrationBuilder.AlterColumn<string>(
                name: "ActorRef",
                table: "workflowruntime_commands",
                type: "text",
                nullable: true,
                comment: "Authenticated actor for human/agent commands. Null for deterministic external planning until activation wiring has an actor identity bridge.",
                oldClrType: typeof(string),
                oldType: "character varying(256)",
                oldMaxLength: 256,
                oldNullable: true,
                oldComment: "Authenticated actor for human/agent commands. Null for deterministic external planning before actor identity bridge.");
        }
    }
}
