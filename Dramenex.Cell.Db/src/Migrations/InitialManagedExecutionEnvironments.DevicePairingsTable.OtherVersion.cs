/*
 * Creates the device_pairings table for the InitialManagedExecutionEnvironments migration,
 * recording a pairing that an approving device opens for a new device under one account. The check
 * constraints act as a state machine: waiting rows hold no key material, claimed rows add both
 * public keys and a product, approved rows also need a consumption time, an enrolled device and an
 * encrypted content key, and cancelled or expired rows need a consumption time. Two composite
 * foreign keys tie both devices to client_devices rows in the same account.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    public partial class InitialManagedExecutionEnvironments : Migration
    {
        /// <inheritdoc />
        private static void CreateDevicePairings(MigrationBuilder migrationBuilder)
        {
            // The DateTimeOffset columns are stored as TEXT, and the time checks below compare
            // these stored values directly.
            migrationBuilder.CreateTable(
                name: "device_pairings",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", nullable: false),
                    ApprovingDeviceId = table.Column<string>(type: "TEXT", nullable: false),
                    State = table.Column<string>(type: "TEXT", nullable: false),
                    ClaimSecretHash = table.Column<string>(type: "TEXT", nullable: false),
                    SigningPublicKey = table.Column<string>(type: "TEXT", nullable: true),
                    KeyExchangePublicKey = table.Column<string>(type: "TEXT", nullable: true),
                    Product = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ConsumedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    EnrolledDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    EncryptedContentKey = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_device_pairings", x => x.Id);
                    // A pairing cannot be consumed before it was created, but consumption at the
                    // same instant is allowed.
                    table.CheckConstraint("CK_device_pairings_consumed", "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");
                    // An empty string fails this check because the length must be at least 1.
                    table.CheckConstraint("CK_device_pairings_content_key", "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");
                    // The keys are compared only when both are present, so a row holding one key
                    // passes.
                    table.CheckConstraint("CK_device_pairings_distinct_keys", "\"SigningPublicKey\" IS NULL OR \"KeyExchangePublicKey\" IS NULL OR \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                    // The comparison is strict, so an expiry equal to the creation time is
                    // rejected.
                    table.CheckConstraint("CK_device_pairings_expiry", "\"ExpiresAt\" > \"CreatedAt\"");
                    // ClaimSecretHash must always be exactly 44 characters. Each public key must
                    // also be 44 characters, but only when it is non-null.
                    table.CheckConstraint("CK_device_pairings_hashes", "length(\"ClaimSecretHash\") = 44 AND (\"SigningPublicKey\" IS NULL OR length(\"SigningPublicKey\") = 44) AND (\"KeyExchangePublicKey\" IS NULL OR length(\"KeyExchangePublicKey\") = 44)");
                    // An Id must start with 'pair_' and have at least one character after it. For
                    // example, 'pair_' (5 characters) fails and 'pair_a' passes.
                    table.CheckConstraint("CK_device_pairings_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'pair_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApprovingDeviceId\") BETWEEN 5 AND 200");
                    // No clause limits keys or product for cancelled or expired rows, so a row can
                    // end from either waiting or claimed.
                    table.CheckConstraint("CK_device_pairings_payload", "(\"State\" = 'waiting' AND \"SigningPublicKey\" IS NULL AND \"KeyExchangePublicKey\" IS NULL\r\n    AND \"Product\" IS NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\r\n    AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'claimed' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\r\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\r\n    AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'approved' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\r\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL AND \"EnrolledDeviceId\" IS NOT NULL\r\n    AND \"EncryptedContentKey\" IS NOT NULL)\r\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledDeviceId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");
                    // Rejects 'dramenex-daemon' in any letter case.
                    table.CheckConstraint("CK_device_pairings_product", "\"Product\" IS NULL OR (length(\"Product\") > 0 AND lower(\"Product\") <> 'dramenex-daemon')");
                    // Any other state value is rejected here, and it would also fail every clause
                    // of the payload check.
                    table.CheckConstraint("CK_device_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");
                    // For example, with ExpiresAt at 10:00, a cancellation at 10:05 is rejected,
                    // and the row can only be recorded as expired.
                    table.CheckConstraint("CK_device_pairings_terminal_time", "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
                    // Pairing the approver with AccountId keeps the device in the same account.
                    // Deleting that client device also deletes its pairings.
                    table.ForeignKey(
                        name: "FK_device_pairing_approver",
                        columns: x => new { x.AccountId, x.ApprovingDeviceId },
                        principalTable: "client_devices",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Cascade);
                    // Restrict blocks deleting a device that an approved pairing enrolled. A null
                    // EnrolledDeviceId exempts the row from this key.
                    table.ForeignKey(
                        name: "FK_device_pairing_enrolled_device",
                        columns: x => new { x.AccountId, x.EnrolledDeviceId },
                        principalTable: "client_devices",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });
        }
    }
}
