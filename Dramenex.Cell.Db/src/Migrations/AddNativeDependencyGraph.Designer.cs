using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    public partial class AddNativeDependencyGraph : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "native_dependency_consents");

            migrationBuilder.DropTable(
                name: "native_dependency_generation_bindings");

            migrationBuilder.DropTable(
                name: "native_dependency_graph_nodes");

            migrationBuilder.DropTable(
                name: "native_dependency_service_bindings");

            migrationBuilder.DropTable(
                name: "native_dependency_active_pointers");

            migrationBuilder.DropTable(
                name: "native_dependency_graph_generations");
        }
    }
}
