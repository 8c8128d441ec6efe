/*
 * Creates the execution_source_closures table in an EF Core migration's Up step. Each row records,
 * for one commit of a source repository, its tree SHA, a closure digest, the submodule and LFS
 * policies and a verification time. Check constraints enforce fixed lengths and allowed policy
 * values, and a foreign key ties each row to its repository.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public partial class AddExecutionNativeAuthority : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "execution_source_closures",
                columns: table => new
                {
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    ProjectId = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    RepositoryId = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    CommitSha = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    TreeSha = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    SourceClosureDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                    SubmodulePolicy = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    LfsPolicy = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    VerifiedAt = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one closure row per commit within a given account,
                    // project and repository, so a second insert for the same commit fails.
                    table.PrimaryKey("PK_execution_source_closures", x => new { x.AccountId, x.ProjectId, x.RepositoryId, x.CommitSha });
                    // The SHA columns allow 64 characters, but this check accepts exactly 40. The
                    // digest must be exactly 71 characters, and VerifiedAt must be positive, so
                    // zero is rejected.
                    table.CheckConstraint("CK_execution_source_closure_digests", "length(\"CommitSha\") = 40 AND length(\"TreeSha\") = 40 AND length(\"SourceClosureDigest\") = 71 AND \"VerifiedAt\" > 0");
                    // Only the exact strings 'deny' or 'pinned' for submodules and 'deny' or
                    // 'required' for LFS pass this check.
                    table.CheckConstraint("CK_execution_source_closure_policy", "\"SubmodulePolicy\" IN ('deny','pinned') AND \"LfsPolicy\" IN ('deny','required')");
                    // Restrict blocks deleting a repository row while closures still reference it.
                    table.ForeignKey(
                        name: "FK_execution_source_closures_execution_source_repositories_AccountId_ProjectId_RepositoryId",
                        columns: x => new { x.AccountId, x.ProjectId, x.RepositoryId },
                        principalTable: "execution_source_repositories",
                        principalColumns: new[] { "AccountId", "ProjectId", "RepositoryId" },
                        onDelete: ReferentialAction.Restrict);
                });
        }
    }
}
