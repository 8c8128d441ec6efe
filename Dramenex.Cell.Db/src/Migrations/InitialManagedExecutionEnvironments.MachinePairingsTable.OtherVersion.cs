/*
 * Creates the machine_pairings table for the InitialManagedExecutionEnvironments migration through
 * a private static helper that takes the migration's builder. Each row records one pairing
 * request, and its State column is waiting, claimed, approved, cancelled or expired. Check
 * constraints tie each state to which nullable columns must be set or empty. Two composite foreign
 * keys keep the approving device and the enrolled machine within the row's own account.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

public partial class InitialManagedExecutionEnvironments : Migration
{
    /// <summary>
    /// Both foreign keys point at client_devices and machine_memberships, so those tables must
    /// already exist when this runs.
    /// </summary>
    private static void CreateMachinePairings(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "machine_pairings",
            columns: table => new
            {
                Id = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                ClaimTokenHash = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                ClaimSecretHash = table.Column<string>(type: "character varying(44)", maxLength: 44, nullable: false),
                SigningPublicKey = table.Column<string>(type: "character varying(44)", maxLength: 44, nullable: false),
                KeyExchangePublicKey = table.Column<string>(type: "character varying(44)", maxLength: 44, nullable: false),
                ProjectRoot = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: false),
                State = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                AccountId = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                ApprovingDeviceId = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                EnrolledMachineId = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                EncryptedContentKey = table.Column<byte[]>(type: "bytea", nullable: true),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                ConsumedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_machine_pairings", x => x.Id);
                table.CheckConstraint("CK_machine_pairings_consumed", "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");
                // The length is counted in bytes, so an empty array fails the check. A row with no
                // content key must store null instead.
                table.CheckConstraint("CK_machine_pairings_content_key", "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");
                table.CheckConstraint("CK_machine_pairings_expiry", "\"ExpiresAt\" > \"CreatedAt\"");
                // The Id must start with 'mpair_' and have at least one more character. For
                // example, "mpair_" alone is 6 characters and is rejected, while "mpair_a" is
                // accepted.
                table.CheckConstraint("CK_machine_pairings_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'mpair_'");
                // The hash and both keys must be exactly 44 characters long, not just at most 44.
                // The signing key and the key-exchange key must also differ.
                table.CheckConstraint("CK_machine_pairings_keys", "length(\"ClaimSecretHash\") = 44 AND length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                // AccountId and ApprovingDeviceId are set together or left null together. This
                // matches the composite approver foreign key below.
                table.CheckConstraint("CK_machine_pairings_owner", "(\"AccountId\" IS NULL AND \"ApprovingDeviceId\" IS NULL) OR (\"AccountId\" IS NOT NULL AND \"ApprovingDeviceId\" IS NOT NULL)");
                table.CheckConstraint("CK_machine_pairings_project_root", "length(\"ProjectRoot\") BETWEEN 1 AND 2000");
                // Moving a row from claimed to approved must set ConsumedAt, EnrolledMachineId and
                // EncryptedContentKey in the same update, or the row fails this check. Cancelled
                // and expired rows may have AccountId set or null.
                table.CheckConstraint("CK_machine_pairings_payload", "(\"State\" = 'waiting' AND \"AccountId\" IS NULL AND \"ConsumedAt\" IS NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'claimed' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'approved' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledMachineId\" IS NOT NULL AND \"EncryptedContentKey\" IS NOT NULL)\r\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");
                table.CheckConstraint("CK_machine_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");
                // With ExpiresAt at 10:00, a cancellation stamped 10:05 is rejected, and the row
                // has to be marked expired instead.
                table.CheckConstraint("CK_machine_pairings_terminal_time", "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
                // When AccountId is null, PostgreSQL's default simple matching skips this check.
                // Deleting the approving device also deletes its pairing rows.
                table.ForeignKey(
                    name: "FK_machine_pairing_approver",
                    columns: x => new { x.AccountId, x.ApprovingDeviceId },
                    principalTable: "client_devices",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // EnrolledMachineId is null unless the row is approved, so only approved rows are
                // checked against machine_memberships. Those rows block deleting the membership
                // they reference.
                table.ForeignKey(
                    name: "FK_machine_pairing_enrolled_machine",
                    columns: x => new { x.AccountId, x.EnrolledMachineId },
                    principalTable: "machine_memberships",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });
    }
}
