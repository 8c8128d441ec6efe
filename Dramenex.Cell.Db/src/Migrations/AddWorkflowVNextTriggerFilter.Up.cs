using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up its name and the model imply: the optional filter of a workflow instance trigger.
/// </summary>
public sealed partial class AddWorkflowVNextTriggerFilter
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "FilterJson",
            table: "workflow_vnext_instance_triggers",
            type: "TEXT",
            maxLength: 4096,
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(name: "FilterJson", table: "workflow_vnext_instance_triggers");
    }
}
