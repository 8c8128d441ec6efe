/*
 * Maps the workflow vNext tables onto EF Core. The tables cover definitions with a single draft,
 * that draft's revision history and frozen execution snapshots, immutable published versions,
 * instances bound to a version with their trigger, state and binding history, runs with node
 * attempts, human tasks, and notification actions with their grants. Most child tables point at
 * their parent through the pair (AccountId, parent Id), using an alternate key on the parent, so a
 * foreign key cannot cross into another account. Check constraints enforce id prefixes, length
 * bounds, fixed status vocabularies and rules that span several columns, and Revision or Version
 * columns act as optimistic concurrency tokens. Owned history and state rows cascade with their
 * parent, while rows that runs, instances or snapshots depend on are guarded with Restrict.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext
{
    /// <summary>
    /// Configures every workflow vNext entity on the given builder in one pass, one lambda block
    /// per entity. Many relationships name composite principal keys such as (AccountId, Id), and EF
    /// Core turns those into alternate keys on the principal. Renaming or retyping AccountId or Id
    /// on a parent therefore also changes the keys its children reference. The block order does not
    /// matter to EF Core, because relationships are resolved once the whole model is built.
    /// </summary>
    private static void ConfigureWorkflowVNext(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellWorkflowVNextDefinition>(entity =>
        {
            // 'wdef_' is five characters, so the minimum length of six admits 'wdef_a' and rejects
            // a bare 'wdef_'. AccountId and WorkspaceId need at least five characters, and Slug
            // must be 1 to 80 characters, matching its max length below. The check constrains the
            // stored text itself, so a row written without going through EF Core is held to the
            // same rule.
            entity.ToTable(
                "workflow_vnext_definitions",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_definitions_identity",
                    "length(\"Id\") BETWEEN 6 AND 200 AND "
                    + "substr(\"Id\", 1, 5) = 'wdef_' AND "
                    + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "length(\"WorkspaceId\") BETWEEN 5 AND 200 AND "
                    + "length(\"Slug\") BETWEEN 1 AND 80"));
            // Each further ToTable call names the same table, so it only adds another check
            // constraint and does not remap the entity. LifecycleStatus accepts exactly three
            // lowercase words; any other spelling, including 'Active', fails the insert or update.
            entity.ToTable(
                "workflow_vnext_definitions",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_definitions_lifecycle",
                    "\"LifecycleStatus\" IN ('active', 'archived', 'deleted')"));
            // Revision starts at 1, and UpdatedAt may equal CreatedAt but may not precede it. A
            // row created and updated at 1000 passes, while UpdatedAt 999 against CreatedAt 1000
            // is rejected. CreatedAt itself may not be negative.
            entity.ToTable(
                "workflow_vnext_definitions",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_definitions_revision",
                    "\"Revision\" >= 1 AND "
                    + "length(\"Name\") BETWEEN 1 AND 200 AND "
                    + "\"CreatedAt\" >= 0 AND "
                    + "\"UpdatedAt\" >= \"CreatedAt\""));

            entity.HasKey(row => row.Id);
            // (AccountId, Id) is already unique because Id alone is the key. Declaring it as a key
            // lets drafts, versions and instances reference a definition by both columns, which
            // forces each child's AccountId to equal the definition's.
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
            });

            // These max lengths set the column sizes and match the upper bounds the checks above
            // use for the same columns.
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ProjectId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.WorkspaceId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.Slug)
                .HasMaxLength(80)
                .IsRequired();
            entity.Property(row => row.Name)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.Description).HasMaxLength(2000);
            // EF Core adds the original Revision to the WHERE clause of each UPDATE and DELETE, so
            // a write based on a stale read affects no row and throws
            // DbUpdateConcurrencyException. EF Core does not change this value itself, so each
            // update has to assign a new Revision for the next stale writer to be caught.
            entity.Property(row => row.Revision)
                .IsConcurrencyToken();
            // TemplateId and LegacyCatalogId are optional strings, and no relationship is declared
            // for them in this block.
            entity.Property(row => row.TemplateId).HasMaxLength(200);
            entity.Property(row => row.LegacyCatalogId).HasMaxLength(200);
            entity.Property(row => row.LifecycleStatus)
                .HasMaxLength(20)
                .IsRequired();
            entity.Property(row => row.CreatedAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.ArchivedAt)
                .HasColumnType("BIGINT");
            // With HasDefaultValue(0L), EF Core leaves the column out of the INSERT when the
            // property holds the CLR default 0, and the database default fills in 0. Either path
            // stores 0 for a new row.
            entity.Property(row => row.LastDebugRunNumber)
                .HasColumnType("BIGINT")
                .HasDefaultValue(0L);

            // Slugs are unique only within one account's workspace. The same slug may appear in
            // two workspaces, but a second insert of an existing (AccountId, WorkspaceId, Slug)
            // fails on this index.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.WorkspaceId,
                row.Slug,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_definitions_AccountId_WorkspaceId_Slug");

            // Deleting the account row cascades to its definitions. A definition that still has a
            // child under a Restrict relationship below, such as a published version or an
            // instance, makes the database refuse that delete.
            entity.HasOne(row => row.Account)
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
            // The three-column key requires a workspace whose Id equals WorkspaceId and whose
            // AccountId and ProjectId both equal this row's, so a definition cannot name a
            // workspace from another project or account. EF Core makes (AccountId, Id, ProjectId)
            // an alternate key on the workspace to serve as the principal.
            entity.HasOne(row => row.Workspace)
                .WithMany()
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.WorkspaceId,
                    row.ProjectId,
                })
                .HasPrincipalKey(workspace => new
                {
                    workspace.AccountId,
                    workspace.Id,
                    workspace.ProjectId,
                })
                .HasConstraintName("FK_workflow_vnext_definitions_workspace")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowVNextDraft>(entity =>
        {
            // 'wdraft_' is seven characters, so Id must be at least eight. DefinitionId is held
            // here to the same 'wdef_' prefix and minimum length as the definitions table.
            entity.ToTable(
                "workflow_vnext_drafts",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_drafts_identity",
                    "length(\"Id\") BETWEEN 8 AND 200 AND "
                    + "substr(\"Id\", 1, 7) = 'wdraft_' AND "
                    + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "length(\"DefinitionId\") BETWEEN 6 AND 200 AND "
                    + "substr(\"DefinitionId\", 1, 5) = 'wdef_'"));
            // A GraphJson of at least 2 characters admits the smallest JSON object or array, '{}'
            // or '[]', and rejects an empty string. Its upper bound of 262144 matches the column's
            // max length below.
            entity.ToTable(
                "workflow_vnext_drafts",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_drafts_revision",
                    "\"Revision\" >= 1 AND "
                    + "length(\"GraphJson\") BETWEEN 2 AND 262144"));

            entity.HasKey(row => row.Id);
            // (AccountId, Id) is the principal that draft revisions reference.
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
            });
            // This wider key adds DefinitionId, so execution sources can reference a draft
            // together with its definition. A snapshot naming draft D with a DefinitionId other
            // than D's fails the foreign key, even though D exists.
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
                row.DefinitionId,
            });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ProjectId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.WorkspaceId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.DefinitionId)
                .HasMaxLength(200)
                .IsRequired();
            // Revision is a concurrency token here too, so two editors saving the same draft
            // revision cannot both succeed.
            entity.Property(row => row.Revision)
                .IsConcurrencyToken();
            entity.Property(row => row.GraphJson)
                .HasMaxLength(262144)
                .IsRequired();
            entity.Property(row => row.CreatedAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt)
                .HasColumnType("BIGINT");

            // Unique on (AccountId, DefinitionId), so a definition has at most one draft, and
            // inserting a second draft for it fails.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.DefinitionId,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_drafts_AccountId_DefinitionId");
            // Deleting a definition cascades to its draft, and from the draft to its revisions.
            // The execution-source relationship further down is Restrict, so a draft that has
            // snapshot rows stops that cascade and the delete is refused.
            entity.HasOne(row => row.Definition)
                .WithMany(definition => definition.Drafts)
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.DefinitionId,
                })
                .HasPrincipalKey(definition => new
                {
                    definition.AccountId,
                    definition.Id,
                })
                .HasConstraintName("FK_workflow_vnext_drafts_definition")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowVNextDraftExecutionSource>(entity =>
        {
            // Id is capped at 64 characters, tighter than most ids here, and needs 'wdsnap_' plus
            // at least one more character. The DefinitionId and DraftId prefixes are repeated so
            // each snapshot row carries its own checks, and ContentHash must be exactly 64
            // characters.
            entity.ToTable(
                "workflow_vnext_draft_execution_sources",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_draft_execution_sources_identity",
                    "length(\"Id\") BETWEEN 8 AND 64 AND "
                    + "substr(\"Id\", 1, 7) = 'wdsnap_' AND "
                    + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "length(\"DefinitionId\") BETWEEN 6 AND 200 AND "
                    + "substr(\"DefinitionId\", 1, 5) = 'wdef_' AND "
                    + "length(\"DraftId\") BETWEEN 8 AND 200 AND "
                    + "substr(\"DraftId\", 1, 7) = 'wdraft_' AND "
                    + "length(\"ContentHash\") = 64"));
            // Every snapshot column in this check is mandatory. Each JSON blob needs at least 2
            // characters, and ExtensionBindingsJson may reach 2097152 characters, the largest
            // bound in this method. The creator ids and AdmissionCommandId must not be empty,
            // AdmissionFingerprint must be exactly 64 characters, and CreatedAt may not be
            // negative.
            entity.ToTable(
                "workflow_vnext_draft_execution_sources",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_draft_execution_sources_snapshot",
                    "\"DraftRevision\" >= 1 AND "
                    + "length(\"GraphJson\") BETWEEN 2 AND 262144 AND "
                    + "length(\"PermissionsJson\") BETWEEN 2 AND 8000 "
                    + "AND "
                    + "length(\"ExtensionBindingsJson\") "
                    + "BETWEEN 2 AND 2097152 AND "
                    + "length(\"CreatedByPrincipalId\") "
                    + "BETWEEN 1 AND 200 AND "
                    + "length(\"CreatedByApplicationId\") "
                    + "BETWEEN 1 AND 200 AND "
                    + "length(\"AdmissionCommandId\") "
                    + "BETWEEN 1 AND 200 AND "
                    + "length(\"AdmissionFingerprint\") = 64 AND "
                    + "\"CreatedAt\" >= 0"));
            // Each schema column is optional, but a value that is present must be at least 2
            // characters. NULL passes, while an empty string fails. RuntimeJson may hold up to
            // 16384 characters and each schema column up to 8000.
            entity.ToTable(
                "workflow_vnext_draft_execution_sources",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_draft_execution_sources_schema_json",
                    "(\"RuntimeJson\" IS NULL OR "
                    + "length(\"RuntimeJson\") BETWEEN 2 AND 16384) "
                    + "AND "
                    + "(\"InstanceInputSchemaJson\" IS NULL OR "
                    + "length(\"InstanceInputSchemaJson\") "
                    + "BETWEEN 2 AND 8000) AND "
                    + "(\"RunInputSchemaJson\" IS NULL OR "
                    + "length(\"RunInputSchemaJson\") "
                    + "BETWEEN 2 AND 8000) AND "
                    + "(\"OutputSchemaJson\" IS NULL OR "
                    + "length(\"OutputSchemaJson\") "
                    + "BETWEEN 2 AND 8000) AND "
                    + "(\"StateSchemaJson\" IS NULL OR "
                    + "length(\"StateSchemaJson\") "
                    + "BETWEEN 2 AND 8000)"));

            entity.HasKey(row => row.Id);
            // (AccountId, Id) is the principal that runs reference through their
            // DraftExecutionSourceId.
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
            });
            // The 64-character cap matches the identity check above and the DraftExecutionSourceId
            // column on runs.
            entity.Property(row => row.Id)
                .HasMaxLength(64)
                .IsRequired();
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ProjectId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.WorkspaceId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.DefinitionId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.DraftId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ContentHash)
                .HasMaxLength(64)
                .IsRequired();
            entity.Property(row => row.GraphJson)
                .HasMaxLength(262144)
                .IsRequired();
            entity.Property(row => row.RuntimeJson)
                .HasMaxLength(16384);
            entity.Property(row => row.PermissionsJson)
                .HasMaxLength(8000)
                .IsRequired();
            entity.Property(row => row.InstanceInputSchemaJson)
                .HasMaxLength(8000);
            entity.Property(row => row.RunInputSchemaJson)
                .HasMaxLength(8000);
            entity.Property(row => row.OutputSchemaJson)
                .HasMaxLength(8000);
            entity.Property(row => row.StateSchemaJson)
                .HasMaxLength(8000);
            entity.Property(row => row.ExtensionBindingsJson)
                .HasMaxLength(2097152)
                .IsRequired();
            entity.Property(row => row.CreatedByPrincipalId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.CreatedByApplicationId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.AdmissionCommandId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.AdmissionFingerprint)
                .HasMaxLength(64)
                .IsRequired();
            entity.Property(row => row.CreatedAt)
                .HasColumnType("BIGINT");
            // A principal may use an AdmissionCommandId only once per account. Repeating an
            // admission with the same (AccountId, CreatedByPrincipalId, AdmissionCommandId) fails
            // on this index, while a different principal may reuse the same command id.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.CreatedByPrincipalId,
                row.AdmissionCommandId,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_draft_execution_sources_AccountId_CreatedByPrincipalId_AdmissionCommandId");
            // Non-unique, so several snapshots may share one draft revision. The index speeds
            // lookups by definition, draft and draft revision.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.DefinitionId,
                row.DraftId,
                row.DraftRevision,
            })
                .HasDatabaseName(
                    "IX_workflow_vnext_draft_execution_sources_AccountId_DefinitionId_DraftId_DraftRevision");
            // No navigation property exists on either side. The three-column foreign key targets
            // the draft's wider alternate key. Restrict means a draft that has any snapshot rows
            // cannot be deleted while those rows remain.
            entity.HasOne<CellWorkflowVNextDraft>()
                .WithMany()
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.DraftId,
                    row.DefinitionId,
                })
                .HasPrincipalKey(draft => new
                {
                    draft.AccountId,
                    draft.Id,
                    draft.DefinitionId,
                })
                .HasConstraintName(
                    "FK_workflow_vnext_draft_execution_sources_draft")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CellWorkflowVNextDraftRevision>(entity =>
        {
            // 'wdrev_' is six characters, so Id must be at least seven. This table checks prefixes
            // only on its own Id.
            entity.ToTable(
                "workflow_vnext_draft_revisions",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_draft_revisions_identity",
                    "length(\"Id\") BETWEEN 7 AND 200 AND "
                    + "substr(\"Id\", 1, 6) = 'wdrev_' AND "
                    + "length(\"AccountId\") BETWEEN 5 AND 200"));
            entity.ToTable(
                "workflow_vnext_draft_revisions",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_draft_revisions_revision",
                    "\"Revision\" >= 1 AND "
                    + "length(\"GraphJson\") BETWEEN 2 AND 262144"));

            // Only Id is configured as a key here; no (AccountId, Id) alternate key is declared
            // for revision rows.
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.DraftId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.DefinitionId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.GraphJson)
                .HasMaxLength(262144)
                .IsRequired();
            entity.Property(row => row.CreatedAt)
                .HasColumnType("BIGINT");
            // Revision numbers are unique per draft within an account. Storing revision 3 twice
            // for the same (AccountId, DraftId) fails, so a draft's history cannot hold the same
            // revision twice.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.DraftId,
                row.Revision,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_draft_revisions_AccountId_DraftId_Revision");
            // Revisions are deleted with their draft. DefinitionId is stored but is not part of
            // this foreign key, so only AccountId and DraftId are checked against the draft.
            entity.HasOne(row => row.Draft)
                .WithMany(draft => draft.Revisions)
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.DraftId,
                })
                .HasPrincipalKey(draft => new
                {
                    draft.AccountId,
                    draft.Id,
                })
                .HasConstraintName(
                    "FK_workflow_vnext_draft_revisions_draft")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowVNextPublishedVersion>(entity =>
        {
            // Id needs 'wver_' plus at least one character. The same prefix is required wherever
            // VersionId is checked in instances, bindings and runs.
            entity.ToTable(
                "workflow_vnext_published_versions",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_published_versions_identity",
                    "length(\"Id\") BETWEEN 6 AND 200 AND "
                    + "substr(\"Id\", 1, 5) = 'wver_' AND "
                    + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "length(\"DefinitionId\") BETWEEN 6 AND 200 AND "
                    + "substr(\"DefinitionId\", 1, 5) = 'wdef_'"));
            // Immutable must equal 1. Because the bool is stored as 0 or 1, a version saved with
            // Immutable false becomes 0 and the insert fails. VersionNumber starts at 1,
            // ContentHash is exactly 64 characters, and RuntimeJson is optional but at least 2
            // characters when present.
            entity.ToTable(
                "workflow_vnext_published_versions",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_published_versions_immutable",
                    "\"Immutable\" = 1 AND \"VersionNumber\" >= 1 AND "
                    + "length(\"ContentHash\") = 64 AND "
                    + "length(\"GraphJson\") BETWEEN 2 AND 262144 AND "
                    + "(\"RuntimeJson\" IS NULL OR "
                    + "length(\"RuntimeJson\") BETWEEN 2 AND 16384)"));

            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
            });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ProjectId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.WorkspaceId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.DefinitionId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ContentHash)
                .HasMaxLength(64)
                .IsRequired();
            // The int converter stores false as 0 and true as 1 in an INTEGER column, which is
            // what lets the check above compare the column with 1.
            entity.Property(row => row.Immutable)
                .HasConversion<int>()
                .HasColumnType("INTEGER");
            entity.Property(row => row.GraphJson)
                .HasMaxLength(262144)
                .IsRequired();
            entity.Property(row => row.RuntimeJson).HasMaxLength(16384);
            // PermissionsJson and the schema columns are optional on published versions, while
            // execution snapshots require PermissionsJson.
            entity.Property(row => row.PermissionsJson).HasMaxLength(8000);
            entity.Property(row => row.InstanceInputSchemaJson)
                .HasMaxLength(8000);
            entity.Property(row => row.RunInputSchemaJson)
                .HasMaxLength(8000);
            entity.Property(row => row.OutputSchemaJson)
                .HasMaxLength(8000);
            entity.Property(row => row.StateSchemaJson)
                .HasMaxLength(8000);
            entity.Property(row => row.CreatedAt)
                .HasColumnType("BIGINT");

            // Version numbers are unique within one definition of an account. Publishing number 4
            // twice for the same definition fails on this index.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.DefinitionId,
                row.VersionNumber,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_versions_AccountId_DefinitionId_VersionNumber");
            // Non-unique, so two versions may carry the same ContentHash. The index serves lookups
            // by hash within an account.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.ContentHash,
            })
                .HasDatabaseName(
                    "IX_workflow_vnext_versions_AccountId_ContentHash");
            // Restrict: a definition cannot be deleted while any of its published versions exists.
            // Together with the Restrict link from instances, the definition-to-draft cascade
            // above can only complete for a definition with no version and no instance rows.
            entity.HasOne(row => row.Definition)
                .WithMany(definition => definition.Versions)
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.DefinitionId,
                })
                .HasPrincipalKey(definition => new
                {
                    definition.AccountId,
                    definition.Id,
                })
                .HasConstraintName("FK_workflow_vnext_versions_definition")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CellWorkflowVNextExtensionNodeBinding>(entity =>
        {
            // Revision must be at least 1. No other check constraint is configured for this table,
            // so the remaining columns are held only by the max lengths and required flags below.
            entity.ToTable(
                "workflow_vnext_extension_node_bindings",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_extension_node_bindings_revision",
                    "\"Revision\" >= 1"));

            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ProjectId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.DefinitionId)
                .HasMaxLength(200)
                .IsRequired();
            // NodeId is capped at 80 characters, the same limit node ids have on attempts, runs
            // and human tasks.
            entity.Property(row => row.NodeId)
                .HasMaxLength(80)
                .IsRequired();

            entity.Property(row => row.PackageId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.PackageVersion)
                .HasMaxLength(64)
                .IsRequired();
            entity.Property(row => row.PackageDigest)
                .HasMaxLength(80)
                .IsRequired();
            entity.Property(row => row.ContributionId)
                .HasMaxLength(200)
                .IsRequired();

            entity.Property(row => row.CreatedAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt)
                .HasColumnType("BIGINT");
            // The input and output schemas and the configuration are required and may reach 65536
            // characters each, while SecretSlotsJson is capped at 8192.
            entity.Property(row => row.InputSchemaJson)
                .HasMaxLength(65536)
                .IsRequired();
            entity.Property(row => row.OutputSchemaJson)
                .HasMaxLength(65536)
                .IsRequired();
            entity.Property(row => row.ConfigurationJson)
                .HasMaxLength(65536)
                .IsRequired();
            entity.Property(row => row.SecretSlotsJson)
                .HasMaxLength(8192)
                .IsRequired();
            entity.Property(row => row.ETag)
                .HasMaxLength(128)
                .IsRequired();
            // Unique on (AccountId, DefinitionId, NodeId), so a node of a definition has at most
            // one binding row, and adding a second binding for the same NodeId fails.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.DefinitionId,
                row.NodeId,
            })
                .IsUnique();
        });

        modelBuilder.Entity<CellWorkflowVNextPublishedExtensionNodeBinding>(
            entity =>
            {
                // This table has no check constraints, so its values are held only by the max
                // lengths and required flags below.
                entity.ToTable(
                    "workflow_vnext_published_extension_node_bindings");
                entity.HasKey(row => row.Id);
                entity.Property(row => row.Id).HasMaxLength(200);
                entity.Property(row => row.AccountId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.VersionId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.NodeId)
                    .HasMaxLength(80)
                    .IsRequired();

                entity.Property(row => row.BindingId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.PackageId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.PackageVersion)
                    .HasMaxLength(64)
                    .IsRequired();
                entity.Property(row => row.PackageDigest)
                    .HasMaxLength(80)
                    .IsRequired();
                entity.Property(row => row.ContributionId)
                    .HasMaxLength(200)
                    .IsRequired();

                entity.Property(row => row.CreatedAt)
                    .HasColumnType("BIGINT");
                entity.Property(row => row.InputSchemaJson)
                    .HasMaxLength(65536)
                    .IsRequired();
                entity.Property(row => row.OutputSchemaJson)
                    .HasMaxLength(65536)
                    .IsRequired();
                entity.Property(row => row.ConfigurationJson)
                    .HasMaxLength(65536)
                    .IsRequired();
                entity.Property(row => row.SecretSlotsJson)
                    .HasMaxLength(8192)
                    .IsRequired();
                // Unique on (AccountId, VersionId, NodeId), so each node of a published version
                // has at most one frozen binding.
                entity.HasIndex(row => new
                {
                    row.AccountId,
                    row.VersionId,
                    row.NodeId,
                })
                    .IsUnique();
                // No navigation property is configured. The binding is deleted with its published
                // version, and because versions are Restrict from their definition, these rows are
                // removed only when a version row is actually deleted.
                entity.HasOne<CellWorkflowVNextPublishedVersion>()
                    .WithMany()
                    .HasForeignKey(row => new
                    {
                        row.AccountId,
                        row.VersionId,
                    })
                    .HasPrincipalKey(version => new
                    {
                        version.AccountId,
                        version.Id,
                    })
                    .OnDelete(DeleteBehavior.Cascade);
            });

        modelBuilder.Entity<CellWorkflowVNextInstance>(entity =>
        {
            // 'winst_' is six characters, so Id needs at least seven. DefinitionId and VersionId
            // carry their own prefix rules, and Slug must be 1 to 80 characters.
            entity.ToTable(
                "workflow_vnext_instances",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_instances_identity",
                    "length(\"Id\") BETWEEN 7 AND 200 AND "
                    + "substr(\"Id\", 1, 6) = 'winst_' AND "
                    + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "length(\"DefinitionId\") BETWEEN 6 AND 200 AND "
                    + "substr(\"DefinitionId\", 1, 5) = 'wdef_' AND "
                    + "length(\"VersionId\") BETWEEN 6 AND 200 AND "
                    + "substr(\"VersionId\", 1, 5) = 'wver_' AND "
                    + "length(\"Slug\") BETWEEN 1 AND 80"));
            // LifecycleStatus uses the same three values as definitions.
            entity.ToTable(
                "workflow_vnext_instances",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_instances_lifecycle",
                    "\"LifecycleStatus\" IN "
                    + "('active', 'archived', 'deleted')"));
            // DesiredState must be one of ten values. ObservedState may be NULL, and otherwise
            // must be one of the same ten, so a value such as 'Running' or 'done' is rejected in
            // either column.
            entity.ToTable(
                "workflow_vnext_instances",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_instances_desired",
                    "\"DesiredState\" IN ('configured', 'invalid', "
                    + "'starting', 'running', 'paused', 'stopping', "
                    + "'stopped', 'degraded', 'failed', "
                    + "'awaiting-recovery') AND "
                    + "(\"ObservedState\" IS NULL OR "
                    + "\"ObservedState\" IN ('configured', 'invalid', "
                    + "'starting', 'running', 'paused', 'stopping', "
                    + "'stopped', 'degraded', 'failed', "
                    + "'awaiting-recovery'))"));
            // Revision starts at 1, CreatedAt may not be negative, and UpdatedAt may not precede
            // CreatedAt.
            entity.ToTable(
                "workflow_vnext_instances",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_instances_revision",
                    "\"Revision\" >= 1 AND \"CreatedAt\" >= 0 AND "
                    + "\"UpdatedAt\" >= \"CreatedAt\""));

            entity.HasKey(row => row.Id);
            // (AccountId, Id) is the principal for triggers, state namespaces, bindings, runs and
            // human task admissions.
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
            });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ProjectId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.WorkspaceId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.DefinitionId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.VersionId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.Slug)
                .HasMaxLength(80)
                .IsRequired();
            // Revision is a concurrency token, so a stale update of an instance matches no row and
            // EF Core throws.
            entity.Property(row => row.Revision)
                .IsConcurrencyToken();
            // As with LastDebugRunNumber, EF Core and the database default both give a new row 0.
            entity.Property(row => row.LastRunNumber)
                .HasColumnType("BIGINT")
                .HasDefaultValue(0L);
            entity.Property(row => row.InstanceInputsJson)
                .HasMaxLength(8000);
            entity.Property(row => row.ConcurrencyJson).HasMaxLength(2000);
            entity.Property(row => row.LifecycleStatus)
                .HasMaxLength(20)
                .IsRequired();
            entity.Property(row => row.DesiredState)
                .HasMaxLength(32)
                .IsRequired();
            // ObservedState is nullable, matching the NULL branch of the desired-state check.
            entity.Property(row => row.ObservedState).HasMaxLength(32);
            entity.Property(row => row.LegacyWorkflowId)
                .HasMaxLength(200);
            entity.Property(row => row.CreatedAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt)
                .HasColumnType("BIGINT");

            // Instance slugs are unique per account workspace in their own table, so an instance
            // may share a slug with a definition.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.WorkspaceId,
                row.Slug,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_instances_AccountId_WorkspaceId_Slug");
            // Non-unique, for finding the instances bound to a given version.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.VersionId,
            })
                .HasDatabaseName(
                    "IX_workflow_vnext_instances_AccountId_VersionId");
            // Restrict: a definition cannot be deleted while any instance of it exists.
            entity.HasOne(row => row.Definition)
                .WithMany(definition => definition.Instances)
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.DefinitionId,
                })
                .HasPrincipalKey(definition => new
                {
                    definition.AccountId,
                    definition.Id,
                })
                .HasConstraintName("FK_workflow_vnext_instances_definition")
                .OnDelete(DeleteBehavior.Restrict);
            // Restrict: a published version cannot be deleted while an instance is bound to it.
            entity.HasOne(row => row.Version)
                .WithMany(version => version.Instances)
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.VersionId,
                })
                .HasPrincipalKey(version => new
                {
                    version.AccountId,
                    version.Id,
                })
                .HasConstraintName("FK_workflow_vnext_instances_version")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CellWorkflowVNextInstanceVersionBinding>(entity =>
        {
            // 'wbind_' is six characters, so Id needs at least seven. InstanceId and VersionId are
            // held to their own prefixes.
            entity.ToTable(
                "workflow_vnext_instance_version_bindings",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_bindings_identity",
                    "length(\"Id\") BETWEEN 7 AND 200 AND "
                    + "substr(\"Id\", 1, 6) = 'wbind_' AND "
                    + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "length(\"InstanceId\") BETWEEN 7 AND 200 AND "
                    + "substr(\"InstanceId\", 1, 6) = 'winst_' AND "
                    + "length(\"VersionId\") BETWEEN 6 AND 200 AND "
                    + "substr(\"VersionId\", 1, 5) = 'wver_'"));
            // BindingKind is one of bind, migrate, clone or rollback, and BoundAt may not be
            // negative.
            entity.ToTable(
                "workflow_vnext_instance_version_bindings",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_bindings_kind",
                    "\"BindingKind\" IN ('bind', 'migrate', 'clone', "
                    + "'rollback') AND \"BoundAt\" >= 0"));

            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.InstanceId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.VersionId)
                .HasMaxLength(200)
                .IsRequired();
            // PreviousVersionId is optional, and no relationship is declared for it in this block.
            entity.Property(row => row.PreviousVersionId).HasMaxLength(200);
            entity.Property(row => row.BindingKind)
                .HasMaxLength(20)
                .IsRequired();
            entity.Property(row => row.BoundAt)
                .HasColumnType("BIGINT");
            // Non-unique and ordered by BoundAt after account and instance, so an instance's
            // binding history can be read in time order. Two bindings with the same BoundAt are
            // allowed.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.InstanceId,
                row.BoundAt,
            })
                .HasDatabaseName(
                    "IX_workflow_vnext_bindings_AccountId_InstanceId_BoundAt");
            // A binding row is deleted with its instance.
            entity.HasOne(row => row.Instance)
                .WithMany(instance => instance.Bindings)
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.InstanceId,
                })
                .HasPrincipalKey(instance => new
                {
                    instance.AccountId,
                    instance.Id,
                })
                .HasConstraintName("FK_workflow_vnext_bindings_instance")
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict on the version side: a version named by any binding record, current or
            // past, cannot be deleted.
            entity.HasOne(row => row.Version)
                .WithMany(version => version.Bindings)
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.VersionId,
                })
                .HasPrincipalKey(version => new
                {
                    version.AccountId,
                    version.Id,
                })
                .HasConstraintName("FK_workflow_vnext_bindings_version")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CellWorkflowVNextInstanceTrigger>(entity =>
        {
            // 'witrig_' is seven characters, so Id needs at least eight, and InstanceId must start
            // with 'winst_'.
            entity.ToTable(
                "workflow_vnext_instance_triggers",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_triggers_identity",
                    "length(\"Id\") BETWEEN 8 AND 200 AND "
                    + "substr(\"Id\", 1, 7) = 'witrig_' AND "
                    + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "length(\"InstanceId\") BETWEEN 7 AND 200 AND "
                    + "substr(\"InstanceId\", 1, 6) = 'winst_'"));
            // Kind is limited to manual, schedule or event. Runs accept a wider set of trigger
            // kinds in their own check.
            entity.ToTable(
                "workflow_vnext_instance_triggers",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_triggers_kind",
                    "\"Kind\" IN ('manual', 'schedule', 'event')"));

            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
            });

            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.InstanceId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.Kind)
                .HasMaxLength(20)
                .IsRequired();
            // The filter, schedule, source, publisher and consent columns are all optional and
            // have only max lengths here.
            entity.Property(row => row.InputSchemaJson)
                .HasMaxLength(8000);
            entity.Property(row => row.FilterJson).HasMaxLength(4096);
            entity.Property(row => row.Cron).HasMaxLength(80);
            entity.Property(row => row.Timezone).HasMaxLength(80);
            entity.Property(row => row.ScheduleJson)
                .HasMaxLength(16000);
            entity.Property(row => row.SourceConfigJson).HasMaxLength(16000);
            entity.Property(row => row.SourceKind).HasMaxLength(20);
            entity.Property(row => row.SourceId).HasMaxLength(200);
            entity.Property(row => row.Collection).HasMaxLength(200);
            entity.Property(row => row.ChangeKind).HasMaxLength(40);
            entity.Property(row => row.Observation).HasMaxLength(40);
            entity.Property(row => row.CursorJson).HasMaxLength(4000);
            entity.Property(row => row.PublisherPackageId)
                .HasMaxLength(200);
            entity.Property(row => row.PublisherPackageDigest)
                .HasMaxLength(80);
            entity.Property(row => row.PublisherEventType)
                .HasMaxLength(200);
            entity.Property(row => row.PublisherSchemaVersion);
            entity.Property(row => row.PublisherScope)
                .HasMaxLength(40);
            entity.Property(row => row.ConsentApplicationId)
                .HasMaxLength(200);
            entity.Property(row => row.ConsentedByPrincipalId)
                .HasMaxLength(200);
            // ConsentedAt is stored as a 64-bit integer, like the other timestamps in this
            // mapping.
            entity.Property(row => row.ConsentedAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt)
                .HasColumnType("BIGINT");

            // Unique on (AccountId, InstanceId) to back the one-to-one below. An instance has at
            // most one trigger row, and inserting a second fails.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.InstanceId,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_triggers_AccountId_InstanceId");
            // In a one-to-one relationship EF Core cannot infer which side holds the key, so the
            // generic HasForeignKey and HasPrincipalKey make the trigger the dependent. The
            // trigger is deleted with its instance.
            entity.HasOne(row => row.Instance)
                .WithOne(instance => instance.Trigger)
                .HasForeignKey<CellWorkflowVNextInstanceTrigger>(row => new
                {
                    row.AccountId,
                    row.InstanceId,
                })
                .HasPrincipalKey<CellWorkflowVNextInstance>(instance => new
                {
                    instance.AccountId,
                    instance.Id,
                })
                .HasConstraintName("FK_workflow_vnext_triggers_instance")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowVNextStateNamespace>(entity =>
        {
            // Id needs 'wvns_' plus at least one character, and InstanceId must start with
            // 'winst_'.
            entity.ToTable(
                "workflow_vnext_state_namespaces",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_state_namespaces_identity",
                    "length(\"Id\") BETWEEN 6 AND 200 AND "
                    + "substr(\"Id\", 1, 5) = 'wvns_' AND "
                    + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "length(\"InstanceId\") BETWEEN 7 AND 200 AND "
                    + "substr(\"InstanceId\", 1, 6) = 'winst_'"));

            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
            });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.WorkspaceId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.InstanceId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.SchemaJson)
                .HasMaxLength(8000)
                .IsRequired();
            entity.Property(row => row.MigratedAt)
                .HasColumnType("BIGINT");

            // Unique per instance: each instance has at most one state namespace.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.InstanceId,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_state_namespaces_AccountId_InstanceId");
            // One-to-one with the namespace as the dependent. Deleting the instance row deletes
            // its namespace.
            entity.HasOne(row => row.Instance)
                .WithOne(instance => instance.StateNamespace)
                .HasForeignKey<CellWorkflowVNextStateNamespace>(row => new
                {
                    row.AccountId,
                    row.InstanceId,
                })
                .HasPrincipalKey<CellWorkflowVNextInstance>(instance => new
                {
                    instance.AccountId,
                    instance.Id,
                })
                .HasConstraintName(
                    "FK_workflow_vnext_state_namespaces_instance")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowVNextStateItem>(entity =>
        {
            // This table has no check constraints; its limits are the max lengths below.
            entity.ToTable("workflow_vnext_state_items");
            // The composite primary key means a key string appears at most once per namespace.
            // Writing the same (AccountId, NamespaceId, Key) again must update the existing row,
            // because a second insert fails.
            entity.HasKey(row => new
            {
                row.AccountId,
                row.NamespaceId,
                row.Key,
            });
            entity.Property(row => row.AccountId).HasMaxLength(200);
            entity.Property(row => row.NamespaceId).HasMaxLength(200);
            entity.Property(row => row.Key).HasMaxLength(80);
            // ValueJson is required and capped at 4000 characters per item.
            entity.Property(row => row.ValueJson)
                .HasMaxLength(4000)
                .IsRequired();
            entity.Property(row => row.UpdatedAt)
                .HasColumnType("BIGINT");
            // Items cascade with their namespace, and namespaces cascade with their instance.
            // Deleting an instance row clears its state, but runs use Restrict on the instance, so
            // an instance that has runs cannot be deleted in the first place.
            entity.HasOne(row => row.Namespace)
                .WithMany(ns => ns.Items)
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.NamespaceId,
                })
                .HasPrincipalKey(ns => new
                {
                    ns.AccountId,
                    ns.Id,
                })
                .HasConstraintName("FK_workflow_vnext_state_items_namespace")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowVNextRun>(entity =>
        {
            // Id needs 'wrun_' plus at least one character. The OR splits runs by
            // ExecutionSourceKind: a 'published-version' run must carry both an InstanceId
            // ('winst_') and a VersionId ('wver_'), while a 'draft-snapshot' run must leave both
            // NULL. A row with any other kind fails both branches and is rejected.
            entity.ToTable(
                "workflow_vnext_runs",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_runs_identity",
                    "length(\"Id\") BETWEEN 6 AND 200 AND "
                    + "substr(\"Id\", 1, 5) = 'wrun_' AND "
                    + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "("
                    + "(\"ExecutionSourceKind\" = 'published-version' AND "
                    + "length(\"InstanceId\") BETWEEN 7 AND 200 AND "
                    + "substr(\"InstanceId\", 1, 6) = 'winst_' AND "
                    + "length(\"VersionId\") BETWEEN 6 AND 200 AND "
                    + "substr(\"VersionId\", 1, 5) = 'wver_'"
                    + ") OR ("
                    + "\"ExecutionSourceKind\" = 'draft-snapshot' AND "
                    + "\"InstanceId\" IS NULL AND \"VersionId\" IS NULL))"));
            // Ties ExecutionSourceId to the column that matches its kind. A published run with
            // VersionId 'wver_a' must store ExecutionSourceId 'wver_a', no DraftExecutionSourceId,
            // and any TriggerKind except 'draft-debug'. A draft run with DraftExecutionSourceId
            // 'wdsnap_b' must store ExecutionSourceId 'wdsnap_b' and TriggerKind 'draft-debug'. As
            // a result, draft-debug runs and draft snapshots always go together.
            entity.ToTable(
                "workflow_vnext_runs",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_runs_execution_source",
                    "("
                    + "\"ExecutionSourceKind\" = 'published-version' AND "
                    + "\"ExecutionSourceId\" = \"VersionId\" AND "
                    + "\"DraftExecutionSourceId\" IS NULL AND "
                    + "\"TriggerKind\" <> 'draft-debug'"
                    + ") OR ("
                    + "\"ExecutionSourceKind\" = 'draft-snapshot' AND "
                    + "\"ExecutionSourceId\" = \"DraftExecutionSourceId\" AND "
                    + "\"DraftExecutionSourceId\" IS NOT NULL AND "
                    + "\"TriggerKind\" = 'draft-debug'"
                    + ")"));
            // Either all five parent columns are NULL, or they are all set and TriggerKind is
            // 'sub-workflow'. When set, the parent run id needs 'wrun_', the node id 1 to 80
            // characters, the attempt number at least 1, and the parent source must be
            // 'published-version' with a 'wver_' id. A run from a draft snapshot therefore cannot
            // be recorded as a parent.
            entity.ToTable(
                "workflow_vnext_runs",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_runs_subworkflow_parent",
                    "("
                    + "\"SubworkflowParentRunId\" IS NULL AND "
                    + "\"SubworkflowParentNodeId\" IS NULL AND "
                    + "\"SubworkflowParentAttemptNumber\" IS NULL AND "
                    + "\"SubworkflowParentExecutionSourceKind\" IS NULL AND "
                    + "\"SubworkflowParentExecutionSourceId\" IS NULL"
                    + ") OR ("
                    + "\"TriggerKind\" = 'sub-workflow' AND "
                    + "\"SubworkflowParentRunId\" IS NOT NULL AND "
                    + "length(\"SubworkflowParentRunId\") "
                    + "BETWEEN 6 AND 200 AND "
                    + "substr(\"SubworkflowParentRunId\", 1, 5) = 'wrun_' "
                    + "AND \"SubworkflowParentNodeId\" IS NOT NULL AND "
                    + "length(\"SubworkflowParentNodeId\") "
                    + "BETWEEN 1 AND 80 AND "
                    + "\"SubworkflowParentAttemptNumber\" IS NOT NULL AND "
                    + "\"SubworkflowParentAttemptNumber\" >= 1 AND "
                    + "\"SubworkflowParentExecutionSourceKind\" "
                    + "IS NOT NULL AND "
                    + "\"SubworkflowParentExecutionSourceKind\" "
                    + "= 'published-version' AND "
                    + "\"SubworkflowParentExecutionSourceId\" "
                    + "IS NOT NULL AND "
                    + "length(\"SubworkflowParentExecutionSourceId\") "
                    + "BETWEEN 6 AND 200 AND "
                    + "substr(\"SubworkflowParentExecutionSourceId\", 1, 5) "
                    + "= 'wver_'"
                    + ")"));
            // State must be one of twelve values; node attempts use the same list.
            entity.ToTable(
                "workflow_vnext_runs",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_runs_state",
                    "\"State\" IN ('queued', 'running', "
                    + "'awaiting-human-input', 'waiting', "
                    + "'retry-scheduled', 'succeeded', 'failed', "
                    + "'cancelled', 'skipped', 'timed-out', 'denied', "
                    + "'outcome-unknown')"));
            // TriggerKind extends the trigger table's three kinds with 'sub-workflow',
            // 'service-event' and 'draft-debug', and Revision starts at 1.
            entity.ToTable(
                "workflow_vnext_runs",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_runs_trigger",
                    "\"TriggerKind\" IN ('manual', 'schedule', 'event', "
                    + "'sub-workflow', 'service-event', 'draft-debug') "
                    + "AND \"Revision\" >= 1"));

            entity.HasKey(row => row.Id);
            // (AccountId, Id) is the principal for node attempts and human tasks.
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
            });
            // This wider key lets draft state namespaces reference a run together with its source
            // kind and source id. A namespace can attach only to a run whose ExecutionSourceKind
            // and ExecutionSourceId match its own.
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
                row.ExecutionSourceKind,
                row.ExecutionSourceId,
            });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ProjectId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.WorkspaceId)
                .HasMaxLength(200)
                .IsRequired();
            // InstanceId and VersionId are nullable because draft-snapshot runs must leave both
            // empty under the identity check.
            entity.Property(row => row.InstanceId).HasMaxLength(200);
            entity.Property(row => row.VersionId).HasMaxLength(200);
            entity.Property(row => row.ExecutionSourceKind)
                .HasMaxLength(32)
                .IsRequired();
            entity.Property(row => row.ExecutionSourceId)
                .HasMaxLength(200)
                .IsRequired();
            // Capped at 64 characters to match the Id of the execution snapshot it refers to.
            entity.Property(row => row.DraftExecutionSourceId)
                .HasMaxLength(64);
            entity.Property(row => row.State)
                .HasMaxLength(32)
                .IsRequired();
            entity.Property(row => row.TriggerKind)
                .HasMaxLength(20)
                .IsRequired();
            entity.Property(row => row.InstanceInputsSnapshotJson)
                .HasMaxLength(8000);
            entity.Property(row => row.InputSnapshotJson)
                .HasMaxLength(8000);
            entity.Property(row => row.Cause).HasMaxLength(200);
            entity.Property(row => row.ParentActivationId)
                .HasMaxLength(200);
            entity.Property(row => row.SubworkflowParentRunId)
                .HasMaxLength(200);
            entity.Property(row => row.SubworkflowParentNodeId)
                .HasMaxLength(80);
            entity.Property(row => row.SubworkflowParentExecutionSourceKind)
                .HasMaxLength(32);
            entity.Property(row => row.SubworkflowParentExecutionSourceId)
                .HasMaxLength(200);
            entity.Property(row => row.Outcome).HasMaxLength(32);
            entity.Property(row => row.ErrorJson).HasMaxLength(4000);
            entity.Property(row => row.ResultJson).HasMaxLength(8000);
            entity.Property(row => row.LegacyRunId).HasMaxLength(200);
            entity.Property(row => row.ExecutionOwner)
                .HasMaxLength(200);
            entity.Property(row => row.ExecutionLeaseExpiresAt)
                .HasColumnType("BIGINT");
            // Revision is a concurrency token, so two writers updating the same run from the same
            // revision cannot both succeed.
            entity.Property(row => row.Revision)
                .IsConcurrencyToken();
            // RunNumber gets 0 from either EF Core or the database default when left unset.
            entity.Property(row => row.RunNumber)
                .HasColumnType("BIGINT")
                .HasDefaultValue(0L);
            entity.Property(row => row.CreatedAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.FinishedAt)
                .HasColumnType("BIGINT");
            // Non-unique, for listing an instance's runs ordered by UpdatedAt.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.InstanceId,
                row.UpdatedAt,
            })
                .HasDatabaseName(
                    "IX_workflow_vnext_runs_AccountId_InstanceId_UpdatedAt");
            // Run numbers are unique per instance. Draft runs have a NULL InstanceId, and NULLs
            // count as distinct in a SQLite unique index, so any number of draft runs may share a
            // RunNumber without clashing.
            entity.HasIndex(row => new
            {
                row.InstanceId,
                row.RunNumber,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_runs_InstanceId_RunNumber");
            // Filtered to rows that have a parent run, so only sub-workflow runs take part. At
            // most one child run may exist per (parent run, parent node, parent attempt number),
            // so starting a child twice for the same parent attempt fails instead of creating a
            // second child.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.SubworkflowParentRunId,
                row.SubworkflowParentNodeId,
                row.SubworkflowParentAttemptNumber,
            })
                .IsUnique()
                .HasFilter("\"SubworkflowParentRunId\" IS NOT NULL")
                .HasDatabaseName(
                    "IX_workflow_vnext_runs_subworkflow_parent_attempt");
            // Restrict: an instance that has runs cannot be deleted. For draft runs InstanceId is
            // NULL, and a composite foreign key with a NULL member is not checked.
            entity.HasOne(row => row.Instance)
                .WithMany(instance => instance.Runs)
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.InstanceId,
                })
                .HasPrincipalKey(instance => new
                {
                    instance.AccountId,
                    instance.Id,
                })
                .HasConstraintName("FK_workflow_vnext_runs_instance")
                .OnDelete(DeleteBehavior.Restrict);
            // Restrict: a version cannot be deleted while a run refers to it, and draft runs skip
            // this check through their NULL VersionId.
            entity.HasOne(row => row.Version)
                .WithMany(version => version.Runs)
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.VersionId,
                })
                .HasPrincipalKey(version => new
                {
                    version.AccountId,
                    version.Id,
                })
                .HasConstraintName("FK_workflow_vnext_runs_version")
                .OnDelete(DeleteBehavior.Restrict);
            // Restrict: an execution snapshot cannot be deleted while a run points at it.
            // Published runs leave DraftExecutionSourceId NULL, which skips this check.
            entity.HasOne(row => row.DraftExecutionSource)
                .WithMany(source => source.Runs)
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.DraftExecutionSourceId,
                })
                .HasPrincipalKey(source => new
                {
                    source.AccountId,
                    source.Id,
                })
                .HasConstraintName(
                    "FK_workflow_vnext_runs_draft_execution_source")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CellWorkflowVNextNodeAttempt>(entity =>
        {
            // 'wattempt_' is nine characters, so Id needs at least ten. RunId must start with
            // 'wrun_', and NodeId must be 1 to 80 characters.
            entity.ToTable(
                "workflow_vnext_node_attempts",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_node_attempts_identity",
                    "length(\"Id\") BETWEEN 10 AND 200 AND "
                    + "substr(\"Id\", 1, 9) = 'wattempt_' AND "
                    + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "length(\"RunId\") BETWEEN 6 AND 200 AND "
                    + "substr(\"RunId\", 1, 5) = 'wrun_' AND "
                    + "length(\"NodeId\") BETWEEN 1 AND 80"));
            // The same twelve states as runs.
            entity.ToTable(
                "workflow_vnext_node_attempts",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_node_attempts_state",
                    "\"State\" IN ('queued', 'running', "
                    + "'awaiting-human-input', 'waiting', 'retry-scheduled', "
                    + "'succeeded', 'failed', 'cancelled', 'skipped', "
                    + "'timed-out', 'denied', 'outcome-unknown')"));
            // AttemptNumber starts at 1. Outcome is either NULL or one of nine values, which
            // differ from the state list: Outcome uses 'success' where State uses 'succeeded', and
            // adds 'suppressed' and 'effect-started'.
            entity.ToTable(
                "workflow_vnext_node_attempts",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_node_attempts_number",
                    "\"AttemptNumber\" >= 1 AND "
                    + "(\"Outcome\" IS NULL OR \"Outcome\" IN "
                    + "('success', 'failed', 'cancelled', "
                    + "'skipped', 'timed-out', 'denied', "
                    + "'outcome-unknown', 'suppressed', "
                    + "'effect-started'))"));
            // Either all four receipt columns are NULL, or the JSON (2 to 131072 characters) and
            // the digest are both present. The digest is 'sha256:' followed by 64 characters, 7 +
            // 64 = 71, and the case-sensitive NOT GLOB rejects any character outside 0-9 and a-f,
            // so uppercase hex fails. The validation time and credential version must then be both
            // NULL or both positive; setting only one fails.
            entity.ToTable(
                "workflow_vnext_node_attempts",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_node_attempts_native_source_preparation_receipt",
                    "(\"NativeSourcePreparationReceiptJson\" IS NULL AND "
                    + "\"NativeSourcePreparationReceiptDigest\" IS NULL AND "
                    + "\"NativeSourcePreparationValidatedAtUnixMilliseconds\" IS NULL AND "
                    + "\"NativeSourcePreparationMachineCredentialVersion\" IS NULL) OR "
                    + "(\"NativeSourcePreparationReceiptJson\" IS NOT NULL AND "
                    + "length(\"NativeSourcePreparationReceiptJson\") BETWEEN 2 AND 131072 AND "
                    + "\"NativeSourcePreparationReceiptDigest\" IS NOT NULL AND "
                    + "length(\"NativeSourcePreparationReceiptDigest\") = 71 AND "
                    + "substr(\"NativeSourcePreparationReceiptDigest\", 1, 7) = 'sha256:' AND "
                    + "substr(\"NativeSourcePreparationReceiptDigest\", 8, 64) "
                    + "NOT GLOB '*[^0-9a-f]*' AND "
                    + "((\"NativeSourcePreparationValidatedAtUnixMilliseconds\" IS NULL AND "
                    + "\"NativeSourcePreparationMachineCredentialVersion\" IS NULL) OR "
                    + "(\"NativeSourcePreparationValidatedAtUnixMilliseconds\" IS NOT NULL AND "
                    + "\"NativeSourcePreparationMachineCredentialVersion\" IS NOT NULL AND "
                    + "\"NativeSourcePreparationValidatedAtUnixMilliseconds\" > 0 AND "
                    + "\"NativeSourcePreparationMachineCredentialVersion\" > 0)))"));

            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
            });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.RunId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.NodeId)
                .HasMaxLength(80)
                .IsRequired();
            entity.Property(row => row.State)
                .HasMaxLength(32)
                .IsRequired();
            entity.Property(row => row.Outcome).HasMaxLength(32);
            entity.Property(row => row.ErrorJson).HasMaxLength(4000);
            entity.Property(row => row.NativeSourcePreparationReceiptJson)
                .HasMaxLength(131072);
            // 71 is the exact digest length the check above demands.
            entity.Property(row => row.NativeSourcePreparationReceiptDigest)
                .HasMaxLength(71);
            entity.Property(row => row.NativeSourcePreparationValidatedAtUnixMilliseconds)
                .HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.FinishedAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.RetryScheduleId).HasMaxLength(200);
            // An attempt number is unique per node per run, so recording attempt 2 of node N twice
            // fails.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.RunId,
                row.NodeId,
                row.AttemptNumber,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_attempts_AccountId_RunId_NodeId_AttemptNumber");
            // Filtered to rows where both RetryScheduleId and RetryIteration are set. Within one
            // run, each node appears at most once per (schedule, iteration) pair. Rows missing
            // either value fall outside the index and are not limited by it.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.RunId,
                row.RetryScheduleId,
                row.RetryIteration,
                row.NodeId,
            })
                .IsUnique()
                .HasFilter("\"RetryScheduleId\" IS NOT NULL AND \"RetryIteration\" IS NOT NULL")
                .HasDatabaseName(
                    "IX_workflow_vnext_attempts_retry_group_member");
            // OutputJson is optional and shares the 262144-character cap used for graph JSON.
            entity.Property(row => row.OutputJson).HasMaxLength(262144);
            // Attempts are deleted with their run.
            entity.HasOne(row => row.Run)
                .WithMany(run => run.Attempts)
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.RunId,
                })
                .HasPrincipalKey(run => new
                {
                    run.AccountId,
                    run.Id,
                })
                .HasConstraintName("FK_workflow_vnext_attempts_run")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowVNextDraftStateNamespace>(entity =>
        {
            // 'wvdns_' is six characters, so Id needs at least seven. ExecutionSourceKind must be
            // 'draft-snapshot' and ExecutionSourceId an 8-to-64-character 'wdsnap_' id, so these
            // namespaces exist only for draft-snapshot runs. SchemaVersion starts at 1, and
            // MigratedAt may not be negative.
            entity.ToTable(
                "workflow_vnext_draft_state_namespaces",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_draft_state_namespaces_identity",
                    "length(\"Id\") BETWEEN 7 AND 200 AND "
                    + "substr(\"Id\", 1, 6) = 'wvdns_' AND "
                    + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "length(\"RunId\") BETWEEN 6 AND 200 AND "
                    + "substr(\"RunId\", 1, 5) = 'wrun_' AND "
                    + "\"ExecutionSourceKind\" = 'draft-snapshot' AND "
                    + "length(\"ExecutionSourceId\") BETWEEN 8 AND 64 AND "
                    + "substr(\"ExecutionSourceId\", 1, 7) = 'wdsnap_' AND "
                    + "\"SchemaVersion\" >= 1 AND \"MigratedAt\" >= 0"));

            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
            });
            entity.Property(row => row.Id)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.RunId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.WorkspaceId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ExecutionSourceKind)
                .HasMaxLength(32)
                .IsRequired();
            entity.Property(row => row.ExecutionSourceId)
                .HasMaxLength(64)
                .IsRequired();
            entity.Property(row => row.SchemaJson)
                .HasMaxLength(8000)
                .IsRequired();
            entity.Property(row => row.MigratedAt)
                .HasColumnType("BIGINT");
            // Unique per run: each draft run has at most one namespace.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.RunId,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_draft_state_namespaces_AccountId_RunId");
            // Non-unique index on the same four columns as the foreign key below.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.RunId,
                row.ExecutionSourceKind,
                row.ExecutionSourceId,
            })
                .HasDatabaseName(
                    "IX_workflow_vnext_draft_state_namespaces_run_source");
            // References the run through its four-column alternate key. A namespace with RunId
            // 'wrun_a', kind 'draft-snapshot' and source 'wdsnap_b' is accepted only if run
            // 'wrun_a' in the same account has exactly those source values. A published run can
            // never match, because its kind is 'published-version'. Deleting the run deletes the
            // namespace.
            entity.HasOne<CellWorkflowVNextRun>()
                .WithMany()
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.RunId,
                    row.ExecutionSourceKind,
                    row.ExecutionSourceId,
                })
                .HasPrincipalKey(run => new
                {
                    run.AccountId,
                    run.Id,
                    run.ExecutionSourceKind,
                    run.ExecutionSourceId,
                })
                .HasConstraintName(
                    "FK_workflow_vnext_draft_state_namespaces_run_source")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowVNextDraftStateItem>(entity =>
        {
            // NamespaceId needs at least seven characters, the minimum length of a 'wvdns_' id.
            // Key must be 1 to 80 characters, Version starts at 1, and UpdatedAt may not be
            // negative.
            entity.ToTable(
                "workflow_vnext_draft_state_items",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_draft_state_items_identity",
                    "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "length(\"NamespaceId\") BETWEEN 7 AND 200 AND "
                    + "length(\"Key\") BETWEEN 1 AND 80 AND "
                    + "\"Version\" >= 1 AND \"UpdatedAt\" >= 0"));
            // Composite key, so each key string appears once per draft namespace.
            entity.HasKey(row => new
            {
                row.AccountId,
                row.NamespaceId,
                row.Key,
            });
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.NamespaceId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.Key)
                .HasMaxLength(80)
                .IsRequired();
            entity.Property(row => row.ValueJson)
                .HasMaxLength(4000)
                .IsRequired();
            // Version is stored as INTEGER and is held at 1 or more by the check above.
            entity.Property(row => row.Version)
                .HasColumnType("INTEGER");
            entity.Property(row => row.UpdatedAt)
                .HasColumnType("BIGINT");
            // Items are deleted with their draft namespace, and through it with the run.
            entity.HasOne(row => row.Namespace)
                .WithMany(ns => ns.Items)
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.NamespaceId,
                })
                .HasPrincipalKey(ns => new
                {
                    ns.AccountId,
                    ns.Id,
                })
                .HasConstraintName(
                    "FK_workflow_vnext_draft_state_items_namespace")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowVNextHumanTask>(entity =>
        {
            // 'whtask_' is seven characters, so Id needs at least eight. RunId has only a minimum
            // length of six here. Version starts at 1, and UpdatedAt may not precede CreatedAt.
            entity.ToTable(
                "workflow_vnext_human_tasks",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_human_tasks_identity",
                    "length(\"Id\") BETWEEN 8 AND 200 AND "
                    + "substr(\"Id\", 1, 7) = 'whtask_' AND "
                    + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "length(\"RunId\") >= 6 AND "
                    + "\"Version\" >= 1 AND \"CreatedAt\" >= 0 AND "
                    + "\"UpdatedAt\" >= \"CreatedAt\""));
            // Status is one of pending, resolved, expired or cancelled.
            entity.ToTable(
                "workflow_vnext_human_tasks",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_human_tasks_status",
                    "\"Status\" IN ('pending', 'resolved', 'expired', "
                    + "'cancelled')"));

            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
            });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.InstanceId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.RunId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.NodeId)
                .HasMaxLength(80)
                .IsRequired();
            // The continuation columns are optional; ContinuationInputJson may reach 262144
            // characters.
            entity.Property(row => row.ContinuationNodeId)
                .HasMaxLength(200);
            entity.Property(row => row.ContinuationInputJson)
                .HasMaxLength(262144);
            entity.Property(row => row.ContinuationRunRevision);
            // CreateKey is required and may be up to 400 characters, twice the usual id limit.
            entity.Property(row => row.CreateKey)
                .HasMaxLength(400)
                .IsRequired();
            entity.Property(row => row.Status)
                .HasMaxLength(20)
                .IsRequired();
            // Version is a concurrency token, so two writers resolving the same task from the same
            // Version cannot both succeed.
            entity.Property(row => row.Version)
                .IsConcurrencyToken();
            entity.Property(row => row.ExpiresAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt)
                .HasColumnType("BIGINT");
            entity.Property(row => row.RecordJson)
                .HasMaxLength(262144)
                .IsRequired();
            // CreateKey is unique per account, so creating a task twice with the same key fails on
            // the insert instead of producing a duplicate task.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.CreateKey,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_human_tasks_AccountId_CreateKey");
            // Non-unique, for listing a node's tasks in a run by creation time.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.RunId,
                row.NodeId,
                row.CreatedAt,
            })
                .HasDatabaseName(
                    "IX_workflow_vnext_human_tasks_AccountId_RunId_NodeId_CreatedAt");
            // Non-unique, for finding a run's tasks by status and continuation revision.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.RunId,
                row.Status,
                row.ContinuationRunRevision,
            })
                .HasDatabaseName(
                    "IX_workflow_vnext_human_tasks_AccountId_RunId_Status_ContinuationRunRevision");
            // Status comes before ExpiresAt, so an account's tasks in one status can be scanned in
            // expiry order.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.Status,
                row.ExpiresAt,
            })
                .HasDatabaseName(
                    "IX_workflow_vnext_human_tasks_AccountId_Status_ExpiresAt");
            // An account relationship without a navigation property. Both this link and the run
            // link cascade, so a task is deleted with either its account or its run.
            entity.HasOne<CellAccount>()
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .HasPrincipalKey(account => account.Id)
                .HasConstraintName(
                    "FK_workflow_vnext_human_tasks_account")
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<CellWorkflowVNextRun>()
                .WithMany()
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.RunId,
                })
                .HasPrincipalKey(run => new
                {
                    run.AccountId,
                    run.Id,
                })
                .HasConstraintName("FK_workflow_vnext_human_tasks_run")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowVNextHumanTaskAdmission>(entity =>
        {
            // InstanceId needs at least seven characters, the minimum length of a 'winst_' id, and
            // UpdatedAt may not be negative.
            entity.ToTable(
                "workflow_vnext_human_task_admissions",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_human_task_admissions_identity",
                    "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                    + "length(\"InstanceId\") BETWEEN 7 AND 200 AND "
                    + "\"UpdatedAt\" >= 0"));
            // Keyed by (AccountId, InstanceId), so each instance has at most one row holding its
            // Paused flag.
            entity.HasKey(row => new
            {
                row.AccountId,
                row.InstanceId,
            });
            entity.Property(row => row.AccountId).HasMaxLength(200);
            entity.Property(row => row.InstanceId).HasMaxLength(200);
            // The bool is stored as INTEGER 0 or 1.
            entity.Property(row => row.Paused)
                .HasConversion<int>()
                .HasColumnType("INTEGER");
            entity.Property(row => row.UpdatedAt)
                .HasColumnType("BIGINT");
            // The principal-key lambda's parameter is named row but refers to the instance. The
            // flag row is deleted with its instance.
            entity.HasOne<CellWorkflowVNextInstance>()
                .WithMany()
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.InstanceId,
                })
                .HasPrincipalKey(row => new
                {
                    row.AccountId,
                    row.Id,
                })
                .HasConstraintName(
                    "FK_workflow_vnext_human_task_admissions_instance")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowVNextNotificationAction>(entity =>
        {
            // A single ToTable call with a block body adds both checks here. This has the same
            // effect as the one-call-per-check form used above.
            entity.ToTable(
                "workflow_vnext_notification_actions",
                table =>
                {
                    // 'ntact_' is six characters but the minimum is eight, so at least two
                    // characters must follow it. NotificationId needs 'ntf_' plus at least one
                    // character, and TaskId the 'whtask_' prefix. TokenHash is exactly 64
                    // characters, TaskVersion and BindingVersion start at 1, and UpdatedAt may not
                    // precede CreatedAt.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_notification_actions_identity",
                        "length(\"Id\") BETWEEN 8 AND 200 AND "
                        + "substr(\"Id\", 1, 6) = 'ntact_' AND "
                        + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                        + "length(\"NotificationId\") BETWEEN 5 AND 200 "
                        + "AND substr(\"NotificationId\", 1, 4) = 'ntf_' AND "
                        + "length(\"TaskId\") BETWEEN 8 AND 200 AND "
                        + "substr(\"TaskId\", 1, 7) = 'whtask_' AND "
                        + "length(\"ChoiceId\") BETWEEN 1 AND 80 AND "
                        + "length(\"TokenHash\") = 64 AND "
                        + "\"TaskVersion\" >= 1 AND "
                        + "\"BindingVersion\" >= 1 AND "
                        + "\"CreatedAt\" >= 0 AND "
                        + "\"UpdatedAt\" >= \"CreatedAt\"");
                    // State is one of active, resolved, expired or revoked.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_notification_actions_state",
                        "\"State\" IN "
                        + "('active', 'resolved', 'expired', 'revoked')");
                });

            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new
            {
                row.AccountId,
                row.Id,
            });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.NotificationId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.TaskId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ChoiceId)
                .HasMaxLength(80)
                .IsRequired();
            entity.Property(row => row.TokenHash)
                .HasMaxLength(64)
                .IsRequired();
            entity.Property(row => row.SourceApplicationId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.SourcePrincipalId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.IdempotencyKey)
                .HasMaxLength(200)
                .IsRequired();
            // DeepLink is optional and capped at 2000 characters.
            entity.Property(row => row.DeepLink).HasMaxLength(2000);
            entity.Property(row => row.State)
                .HasMaxLength(20)
                .IsRequired();
            // Both version columns are concurrency tokens, so an update issued with a stale value
            // for either one matches no row and EF Core throws.
            entity.Property(row => row.TaskVersion).IsConcurrencyToken();
            entity.Property(row => row.BindingVersion).IsConcurrencyToken();
            entity.Property(row => row.ExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.ResolvedAt).HasColumnType("BIGINT");
            // One action per choice per notification within an account.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.NotificationId,
                row.ChoiceId,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_notification_actions_AccountId_NotificationId_ChoiceId");
            // A source application can use an idempotency key once per choice. A retried request
            // repeating (AccountId, SourceApplicationId, IdempotencyKey, ChoiceId) fails on this
            // index.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.SourceApplicationId,
                row.IdempotencyKey,
                row.ChoiceId,
            })
                .IsUnique()
                .HasDatabaseName(
                    "IX_workflow_vnext_notification_actions_AccountId_Source_Idempotency_Choice");
            // TokenHash is unique across the whole table, not per account, so a lookup by hash
            // alone finds at most one action.
            entity.HasIndex(row => row.TokenHash)
                .IsUnique()
                .HasDatabaseName(
                    "UX_workflow_vnext_notification_actions_TokenHash");
            // Non-unique, for finding a task's actions by state.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.TaskId,
                row.State,
            })
                .HasDatabaseName(
                    "IX_workflow_vnext_notification_actions_AccountId_TaskId_State");
            // Both this account link and the task link cascade, so an action is deleted with
            // either its account or its human task.
            entity.HasOne<CellAccount>()
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .HasPrincipalKey(account => account.Id)
                .HasConstraintName(
                    "FK_workflow_vnext_notification_actions_account")
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<CellWorkflowVNextHumanTask>()
                .WithMany()
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.TaskId,
                })
                .HasPrincipalKey(task => new
                {
                    task.AccountId,
                    task.Id,
                })
                .HasConstraintName(
                    "FK_workflow_vnext_notification_actions_task")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowVNextNotificationActionGrant>(
            entity =>
            {
                entity.ToTable(
                    "workflow_vnext_notification_action_grants",
                    table =>
                    {
                        // 'ntgrant_' is eight characters and the minimum is ten, so two more must
                        // follow. ExpiresAt must be strictly after IssuedAt: a grant issued at
                        // 1000 may expire at 1001 but not at 1000. UpdatedAt may not precede
                        // IssuedAt.
                        table.HasCheckConstraint(
                            "CK_workflow_vnext_notification_action_grants_identity",
                            "length(\"Id\") BETWEEN 10 AND 200 AND "
                            + "substr(\"Id\", 1, 8) = 'ntgrant_' AND "
                            + "length(\"AccountId\") BETWEEN 5 AND 200 AND "
                            + "length(\"ActionId\") BETWEEN 8 AND 200 AND "
                            + "substr(\"ActionId\", 1, 6) = 'ntact_' AND "
                            + "length(\"NotificationId\") BETWEEN 5 AND "
                            + "200 AND substr(\"NotificationId\", 1, 4) = 'ntf_' "
                            + "AND length(\"TaskId\") BETWEEN 8 AND 200 AND "
                            + "substr(\"TaskId\", 1, 7) = 'whtask_' AND "
                            + "length(\"ChoiceId\") BETWEEN 1 AND 80 AND "
                            + "length(\"TokenHash\") = 64 AND "
                            + "\"TaskVersion\" >= 1 AND "
                            + "\"IssuedAt\" >= 0 AND "
                            + "\"ExpiresAt\" > \"IssuedAt\" AND "
                            + "\"UpdatedAt\" >= \"IssuedAt\"");
                        // Grant states omit 'resolved', which actions allow.
                        table.HasCheckConstraint(
                            "CK_workflow_vnext_notification_action_grants_state",
                            "\"State\" IN ('active', 'expired', 'revoked')");
                    });

                entity.HasKey(row => row.Id);
                entity.HasAlternateKey(row => new
                {
                    row.AccountId,
                    row.Id,
                });
                entity.Property(row => row.Id).HasMaxLength(200);
                entity.Property(row => row.AccountId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.ActionId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.NotificationId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.TaskId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.ChoiceId)
                    .HasMaxLength(80)
                    .IsRequired();
                entity.Property(row => row.TokenHash)
                    .HasMaxLength(64)
                    .IsRequired();
                entity.Property(row => row.State)
                    .HasMaxLength(20)
                    .IsRequired();
                // TaskVersion is a concurrency token, so an update with a stale task version
                // matches no row and EF Core throws.
                entity.Property(row => row.TaskVersion).IsConcurrencyToken();
                entity.Property(row => row.IssuedAt).HasColumnType("BIGINT");
                entity.Property(row => row.ExpiresAt).HasColumnType("BIGINT");
                entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
                entity.Property(row => row.RevokedAt).HasColumnType("BIGINT");
                // Token hashes are unique across all grants, independent of account.
                entity.HasIndex(row => row.TokenHash)
                    .IsUnique()
                    .HasDatabaseName(
                        "UX_workflow_vnext_notification_action_grants_TokenHash");
                // Non-unique, for finding an action's grants by state.
                entity.HasIndex(row => new
                {
                    row.AccountId,
                    row.ActionId,
                    row.State,
                })
                    .HasDatabaseName(
                        "IX_workflow_vnext_notification_action_grants_AccountId_ActionId_State");
                entity.HasIndex(row => new
                {
                    row.AccountId,
                    row.TaskId,
                    row.State,
                })
                    .HasDatabaseName(
                        "IX_workflow_vnext_notification_action_grants_AccountId_TaskId_State");
                // A grant cascades from its action, its account and its human task, so deleting
                // any one of those removes it.
                entity.HasOne<CellWorkflowVNextNotificationAction>()
                    .WithMany()
                    .HasForeignKey(row => new
                    {
                        row.AccountId,
                        row.ActionId,
                    })
                    .HasPrincipalKey(action => new
                    {
                        action.AccountId,
                        action.Id,
                    })
                    .HasConstraintName(
                        "FK_workflow_vnext_notification_action_grants_action")
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasOne<CellAccount>()
                    .WithMany()
                    .HasForeignKey(row => row.AccountId)
                    .HasPrincipalKey(account => account.Id)
                    .HasConstraintName(
                        "FK_workflow_vnext_notification_action_grants_account")
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasOne<CellWorkflowVNextHumanTask>()
                    .WithMany()
                    .HasForeignKey(row => new
                    {
                        row.AccountId,
                        row.TaskId,
                    })
                    .HasPrincipalKey(task => new
                    {
                        task.AccountId,
                        task.Id,
                    })
                    .HasConstraintName(
                        "FK_workflow_vnext_notification_action_grants_task")
                    .OnDelete(DeleteBehavior.Cascade);
            });

        // Runs after every vNext entity is configured and passes the same model builder on to the
        // package configuration.
        ConfigureWorkflowPackages(modelBuilder);
    }
}
