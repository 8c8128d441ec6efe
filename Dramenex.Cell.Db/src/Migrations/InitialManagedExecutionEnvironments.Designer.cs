using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    public partial class InitialManagedExecutionEnvironments : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_account_default_project",
                table: "accounts");

            migrationBuilder.DropForeignKey(
                name: "FK_session_project",
                table: "sessions");

            migrationBuilder.DropForeignKey(
                name: "FK_workspace_project",
                table: "workspaces");

            migrationBuilder.DropForeignKey(
                name: "FK_account_default_session",
                table: "accounts");

            migrationBuilder.DropForeignKey(
                name: "FK_account_default_workspace",
                table: "accounts");

            migrationBuilder.DropTable(
                name: "auth_signature_nonces");

            migrationBuilder.DropTable(
                name: "background_tasks");

            migrationBuilder.DropTable(
                name: "browser_sessions");

            migrationBuilder.DropTable(
                name: "device_pairings");

            migrationBuilder.DropTable(
                name: "execution_grants");

            migrationBuilder.DropTable(
                name: "integration_auto_models");

            migrationBuilder.DropTable(
                name: "integration_preferences");

            migrationBuilder.DropTable(
                name: "launch_witnesses");

            migrationBuilder.DropTable(
                name: "machine_pairings");

            migrationBuilder.DropTable(
                name: "project_writer_leases");

            migrationBuilder.DropTable(
                name: "provider_credential_leases");

            migrationBuilder.DropTable(
                name: "recovery_challenges");

            migrationBuilder.DropTable(
                name: "refresh_sessions");

            migrationBuilder.DropTable(
                name: "security_audit_events");

            migrationBuilder.DropTable(
                name: "session_messages");

            migrationBuilder.DropTable(
                name: "signing_keys");

            migrationBuilder.DropTable(
                name: "user_kv_store");

            migrationBuilder.DropTable(
                name: "client_devices");

            migrationBuilder.DropTable(
                name: "integration_accounts");

            migrationBuilder.DropTable(
                name: "recovery_credentials");

            migrationBuilder.DropTable(
                name: "projects");

            migrationBuilder.DropTable(
                name: "sessions");

            migrationBuilder.DropTable(
                name: "workspaces");

            migrationBuilder.DropTable(
                name: "execution_environments");

            migrationBuilder.DropTable(
                name: "machine_memberships");

            migrationBuilder.DropTable(
                name: "auth_principals");

            migrationBuilder.DropTable(
                name: "accounts");
        }
    }
}
