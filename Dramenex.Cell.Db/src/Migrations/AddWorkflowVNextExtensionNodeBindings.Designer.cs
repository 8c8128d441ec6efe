using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    public partial class AddWorkflowVNextExtensionNodeBindings
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "workflow_vnext_extension_node_bindings");

            migrationBuilder.DropTable(
                name: "workflow_vnext_published_extension_node_bindings");
        }
    }
}
