/*
 * Creates the PostgreSQL table that stores per-account artifact collection receipts, and uses
 * check constraints to hold their sizes, digest lengths, grant fields, allowed dispositions and
 * seal fields to fixed rules. Each receipt belongs to one row of accounts, which cannot be deleted
 * while receipts still point at it.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20261010074454_AddExecutionNativeAuthority")]
    public partial class AddExecutionNativeAuthority : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All times except CreatedAt are stored as bigint Unix milliseconds. Only the
            // baseline, session, cancellation, sealed and consumed columns are nullable; every
            // other column must be supplied on insert.
            migrationBuilder.CreateTable(
                name: "execution_artifact_collection_receipts",
                columns: table => new
                {
                    Id = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    WorkIdentityDigest = table.Column<string>(type: "character varying(71)", maxLength: 71, nullable: false),
                    InvocationDigest = table.Column<string>(type: "character varying(71)", maxLength: 71, nullable: false),
                    AttemptNumber = table.Column<long>(type: "bigint", nullable: false),
                    InputDigest = table.Column<string>(type: "character varying(71)", maxLength: 71, nullable: false),
                    GranularityClass = table.Column<int>(type: "integer", nullable: false),
                    CollectionMode = table.Column<int>(type: "integer", nullable: false),
                    BaselineDigest = table.Column<string>(type: "character varying(71)", maxLength: 71, nullable: true),
                    BaselineSource = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    GrantId = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    GrantGeneration = table.Column<string>(type: "character varying(71)", maxLength: 71, nullable: false),
                    NativeFence = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    WriterFencingToken = table.Column<long>(type: "bigint", nullable: false),
                    SessionId = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    CancellationOperationId = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ResultDeadlineUnixMilliseconds = table.Column<long>(type: "bigint", nullable: false),
                    IssuedAtUnixMilliseconds = table.Column<long>(type: "bigint", nullable: false),
                    ExpiresAtUnixMilliseconds = table.Column<long>(type: "bigint", nullable: false),
                    InputSizeBytes = table.Column<long>(type: "bigint", nullable: false),
                    ContentDigest = table.Column<string>(type: "character varying(71)", maxLength: 71, nullable: false),
                    ContentSizeBytes = table.Column<long>(type: "bigint", nullable: false),
                    ObservationCardinality = table.Column<int>(type: "integer", nullable: false),
                    Disposition = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    SealedResultId = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SealedManifestDigest = table.Column<string>(type: "character varying(71)", maxLength: 71, nullable: true),
                    ConsumedAtUnixMilliseconds = table.Column<long>(type: "bigint", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key is Id alone, so two accounts cannot reuse the same receipt Id.
                    table.PrimaryKey("PK_execution_artifact_collection_receipts", x => x.Id);
                    // The (AccountId, Id) pair is an alternate key that a composite foreign key
                    // can target. A row referencing a receipt through it must then name the
                    // receipt's own account as well.
                    table.UniqueConstraint("AK_execution_artifact_collection_receipts_AccountId_Id", x => new { x.AccountId, x.Id });
                    // Both sizes must be from 1 to 33554432 bytes (32 MiB) inclusive, so zero-byte
                    // input or content is rejected. AttemptNumber starts at 1. Expiry must be
                    // strictly after issue: issued 1000 with expires 1000 fails, and expires 1001
                    // passes. A consumed time may equal the issue time but not precede it.
                    table.CheckConstraint("CK_execution_collection_bounds", "\"InputSizeBytes\" BETWEEN 1 AND 33554432 AND \"ContentSizeBytes\" BETWEEN 1 AND 33554432 AND \"AttemptNumber\" >= 1 AND \"ExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND (\"ConsumedAtUnixMilliseconds\" IS NULL OR \"ConsumedAtUnixMilliseconds\" >= \"IssuedAtUnixMilliseconds\")");
                    // Sealed fields may be set only once ConsumedAtUnixMilliseconds is set.
                    // SealedResultId and SealedManifestDigest are set together or left null
                    // together, so a row with only one of them is rejected. A consumed receipt may
                    // still have no seal.
                    table.CheckConstraint("CK_execution_collection_seal_link", "(\"ConsumedAtUnixMilliseconds\" IS NOT NULL OR (\"SealedResultId\" IS NULL AND \"SealedManifestDigest\" IS NULL)) AND ((\"SealedResultId\" IS NULL AND \"SealedManifestDigest\" IS NULL) OR (\"SealedResultId\" IS NOT NULL AND \"SealedManifestDigest\" IS NOT NULL AND length(\"SealedResultId\") BETWEEN 1 AND 200 AND length(\"SealedManifestDigest\") = 71))");
                    // The column types cap these digests at 71 characters, and this check also
                    // forbids shorter values, including the empty string. The nullable
                    // BaselineDigest and SealedManifestDigest are not covered here.
                    table.CheckConstraint("CK_execution_collection_digests", "length(\"WorkIdentityDigest\") = 71 AND length(\"InvocationDigest\") = 71 AND length(\"InputDigest\") = 71 AND length(\"ContentDigest\") = 71");
                    // Any other Disposition string is rejected on insert or update. PostgreSQL
                    // compares these values case-sensitively, so 'Clean' fails.
                    table.CheckConstraint("CK_execution_collection_disposition", "\"Disposition\" IN ('clean','redacted','unscanned_no_declared_secret_inputs')");
                    // GrantId and NativeFence must be non-empty within their column limits, and
                    // GrantGeneration must be exactly 71 characters. WriterFencingToken must be at
                    // least 1, so zero and negative tokens are refused.
                    table.CheckConstraint("CK_execution_collection_grant", "length(\"GrantId\") BETWEEN 1 AND 200 AND length(\"GrantGeneration\") = 71 AND length(\"NativeFence\") BETWEEN 1 AND 128 AND \"WriterFencingToken\" >= 1");
                    // Restrict blocks deleting an account that still has receipts, so those
                    // receipts must be removed first.
                    table.ForeignKey(
                        name: "FK_execution_artifact_collection_receipts_accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });
        }
    }
}
#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional
