/*
 * Defines the EF Core model for projects, workspaces, sessions, session messages and per-account
 * key/value entries, all inside one static method that configures a ModelBuilder. Each table
 * repeats its column length limits as database check constraints. These constraints also limit
 * state values to fixed sets and keep timestamps in order, so rows written outside EF are held to
 * the same rules. Projects, workspaces and sessions declare composite alternate keys that begin
 * with AccountId. Child rows reference parents through foreign keys that include AccountId, so a
 * workspace, session or message can only point at a parent row in the same account.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext
{
    /// <summary>
    /// Configures all five entity types against the given builder; the relationships assume
    /// CellAccount and the execution environment type expose an AccountId plus Id key that can
    /// serve as a principal key.
    /// </summary>
    private static void ConfigureProjectsAndSessions(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellProject>(entity =>
        {
            // The origin rule rejects a row that has import columns filled while Origin is NULL.
            // The prompt rule rejects a mode of 'append' or 'override' paired with an empty prompt
            // string, and any mode outside those two values.
            entity.ToTable("projects", table => table
                .HasCheckConstraint(
                    "CK_projects_identity",
                    "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200")
                .HasCheckConstraint(
                    "CK_projects_timestamps",
                    "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"")
                .HasCheckConstraint(
                    "CK_projects_title",
                    "length(\"Title\") BETWEEN 1 AND 500")
                .HasCheckConstraint(
                    "CK_projects_origin",
                    "(\"Origin\" IS NULL AND \"ImportSourceKey\" IS NULL AND \"ImportMetadataJson\" IS NULL) OR (\"Origin\" = 'import' AND length(\"ImportSourceKey\") BETWEEN 1 AND 2000)")
                .HasCheckConstraint(
                    "CK_projects_prompt",
                    "(\"SystemPromptMode\" IS NULL AND \"SystemPrompt\" IS NULL) OR (\"SystemPromptMode\" IN ('append', 'override') AND length(\"SystemPrompt\") > 0)"));

            // Id alone is the primary key, so the (AccountId, Id) pair is unique as well; it
            // exists to be the principal key for the composite foreign keys from workspaces and
            // sessions.
            entity.HasKey(project => project.Id);
            entity.HasAlternateKey(project => new { project.AccountId, project.Id });
            entity.Property(project => project.Id).HasMaxLength(200);
            entity.Property(project => project.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(project => project.Title)
                .HasMaxLength(500)
                .IsRequired();
            entity.Property(project => project.RepositoryUrl)
                .HasMaxLength(4000);
            entity.Property(project => project.RepositoryDefaultBranch)
                .HasMaxLength(1024);
            entity.Property(project => project.GitConnectionId)
                .HasMaxLength(200);
            // The database supplies false when an insert leaves this column out.
            entity.Property(project => project.ProjectIntelligenceEnabled)
                .HasDefaultValue(false);
            entity.Property(project => project.Origin).HasMaxLength(40);
            entity.Property(project => project.ImportSourceKey).HasMaxLength(2000);
            // Stored as 64-bit integers; the timestamp check then requires, for example, CreatedAt
            // 100 with UpdatedAt 90 to be rejected, while UpdatedAt 100 is accepted.
            entity.Property(project => project.CreatedAt).HasColumnType("BIGINT");
            entity.Property(project => project.UpdatedAt).HasColumnType("BIGINT");
            // Serves listing one account's projects ordered by last update.
            entity.HasIndex(project => new { project.AccountId, project.UpdatedAt });
            // Allows at most one imported project per source key within an account; the filter
            // leaves non-import rows out, so their NULL keys never collide. The same key under two
            // different accounts is allowed.
            entity.HasIndex(project => new { project.AccountId, project.ImportSourceKey })
                .IsUnique()
                .HasFilter("\"Origin\" = 'import' AND \"ImportSourceKey\" IS NOT NULL");

            // Deleting an account deletes its projects, which in turn cascades to their
            // workspaces.
            entity.HasOne(project => project.Account)
                .WithMany(account => account.Projects)
                .HasForeignKey(project => project.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkspace>(entity =>
        {
            // The failure rule rejects a 'failed' row whose LastError is an empty string and any
            // non-failed row with a LastError set. LastSyncedAt, when present, must fall between
            // CreatedAt and UpdatedAt.
            entity.ToTable("workspaces", table => table
                .HasCheckConstraint(
                    "CK_workspaces_ids",
                    "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200")
                .HasCheckConstraint(
                    "CK_workspaces_state",
                    "\"State\" IN ('preparing', 'ready', 'stale', 'failed')")
                .HasCheckConstraint(
                    "CK_workspaces_revision",
                    "\"SyncRevision\" >= 0")
                .HasCheckConstraint(
                    "CK_workspaces_timestamps",
                    "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"LastSyncedAt\" IS NULL OR \"LastSyncedAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")")
                .HasCheckConstraint(
                    "CK_workspaces_failure",
                    "(\"State\" = 'failed' AND length(\"LastError\") > 0) OR (\"State\" <> 'failed' AND \"LastError\" IS NULL)")
                .HasCheckConstraint(
                    "CK_workspaces_identity",
                    "length(\"Title\") BETWEEN 1 AND 500 AND length(\"Cwd\") BETWEEN 1 AND 4000")
                .HasCheckConstraint(
                    "CK_workspaces_execution_environment",
                    "length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200"));

            entity.HasKey(workspace => workspace.Id);
            entity.HasAlternateKey(workspace => new
            {
                workspace.AccountId,
                workspace.Id,
                workspace.ProjectId
            });
            // This four-column key is the principal key for the session-to-workspace foreign key.
            // A session that names a workspace must therefore carry the same account, project and
            // execution environment as that workspace.
            entity.HasAlternateKey(workspace => new
            {
                workspace.AccountId,
                workspace.Id,
                workspace.ProjectId,
                workspace.ExecutionEnvironmentId
            });
            entity.Property(workspace => workspace.Id).HasMaxLength(200);
            entity.Property(workspace => workspace.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(workspace => workspace.ProjectId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(workspace => workspace.ExecutionEnvironmentId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(workspace => workspace.Title)
                .HasMaxLength(500)
                .IsRequired();
            // Holds one of 'preparing', 'ready', 'stale' or 'failed'; the 20-character limit fits
            // all of them.
            entity.Property(workspace => workspace.State)
                .HasMaxLength(20)
                .IsRequired();
            entity.Property(workspace => workspace.Cwd)
                .HasMaxLength(4000)
                .IsRequired();
            // The revision check keeps this at zero or above.
            entity.Property(workspace => workspace.SyncRevision).HasColumnType("BIGINT");
            entity.Property(workspace => workspace.LastSyncedAt).HasColumnType("BIGINT");
            entity.Property(workspace => workspace.CreatedAt).HasColumnType("BIGINT");
            entity.Property(workspace => workspace.UpdatedAt).HasColumnType("BIGINT");
            entity.HasIndex(workspace => new
            {
                workspace.AccountId,
                workspace.ProjectId,
                workspace.UpdatedAt
            });
            // Adds State ahead of UpdatedAt so that queries for one project's workspaces in a
            // given state can be ordered by recency from the index.
            entity.HasIndex(workspace => new
            {
                workspace.AccountId,
                workspace.ProjectId,
                workspace.State,
                workspace.UpdatedAt
            });
            entity.HasIndex(workspace => new
            {
                workspace.AccountId,
                workspace.ExecutionEnvironmentId,
                workspace.UpdatedAt
            });
            // Within an account, a project can have at most one workspace per execution
            // environment.
            entity.HasIndex(workspace => new
            {
                workspace.AccountId,
                workspace.ProjectId,
                workspace.ExecutionEnvironmentId
            }).IsUnique();

            // No inverse collection is configured on the account; removing the account cascades to
            // its workspaces.
            entity.HasOne<CellAccount>(workspace => workspace.Account)
                .WithMany()
                .HasForeignKey(workspace => workspace.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
            // The key includes AccountId, so a workspace cannot reference another account's
            // project. Deleting the project cascades to its workspaces, but sessions reference
            // both with Restrict, so the database refuses the delete while sessions still point at
            // them.
            entity.HasOne(workspace => workspace.Project)
                .WithMany(project => project.Workspaces)
                .HasForeignKey(workspace => new
                {
                    workspace.AccountId,
                    workspace.ProjectId
                })
                .HasPrincipalKey(project => new { project.AccountId, project.Id })
                .HasConstraintName("FK_workspace_project")
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict keeps an execution environment from being deleted while any workspace uses
            // it.
            entity.HasOne(workspace => workspace.ExecutionEnvironment)
                .WithMany(environment => environment.Workspaces)
                .HasForeignKey(workspace => new
                {
                    workspace.AccountId,
                    workspace.ExecutionEnvironmentId
                })
                .HasPrincipalKey(environment => new { environment.AccountId, environment.Id })
                .HasConstraintName("FK_workspace_execution_environment")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CellSession>(entity =>
        {
            // A workspace reference requires both ProjectId and ExecutionEnvironmentId. Without
            // that, the four-column workspace foreign key could be partly NULL, and SQL's default
            // matching skips such rows. Active and Archived cannot both be 1. LastActiveAt is
            // mandatory and bounded by CreatedAt and UpdatedAt.
            entity.ToTable("sessions", table => table
                .HasCheckConstraint(
                    "CK_sessions_identity",
                    "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200")
                .HasCheckConstraint(
                    "CK_sessions_attention",
                    "\"Attention\" IS NULL OR \"Attention\" IN ('warning', 'error')")
                .HasCheckConstraint(
                    "CK_sessions_workspace_project",
                    "\"WorkspaceId\" IS NULL OR \"ProjectId\" IS NOT NULL")
                .HasCheckConstraint(
                    "CK_sessions_execution_environment",
                    "(\"ExecutionEnvironmentId\" IS NULL OR length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200) AND (\"WorkspaceId\" IS NULL OR \"ExecutionEnvironmentId\" IS NOT NULL)")
                .HasCheckConstraint(
                    "CK_sessions_versions",
                    "\"MetadataVersion\" >= 0 AND \"AgentStateVersion\" >= 0 AND \"Seq\" >= 0")
                .HasCheckConstraint(
                    "CK_sessions_timestamps",
                    "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND \"LastActiveAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\" AND (\"LastMessageAt\" IS NULL OR \"LastMessageAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")")
                .HasCheckConstraint(
                    "CK_sessions_archived",
                    "NOT (\"Archived\" = 1 AND \"Active\" = 1)")
                .HasCheckConstraint(
                    "CK_sessions_boolean",
                    "\"Active\" IN (0, 1) AND \"Archived\" IN (0, 1)")
                .HasCheckConstraint(
                    "CK_sessions_kind",
                    "length(\"Kind\") BETWEEN 1 AND 80"));

            entity.HasKey(session => session.Id);
            // Acts as the principal key for messages, tying each message's AccountId to its
            // session's account.
            entity.HasAlternateKey(session => new { session.AccountId, session.Id });
            entity.Property(session => session.Id).HasMaxLength(200);
            entity.Property(session => session.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            // ProjectId, WorkspaceId and ExecutionEnvironmentId are optional here; the check
            // constraints decide which combinations of them are allowed.
            entity.Property(session => session.ProjectId).HasMaxLength(200);
            entity.Property(session => session.WorkspaceId).HasMaxLength(200);
            entity.Property(session => session.ExecutionEnvironmentId).HasMaxLength(200);
            entity.Property(session => session.ParentSessionId).HasMaxLength(200);
            entity.Property(session => session.CreatedByAgentId).HasMaxLength(80);
            entity.Property(session => session.SpawnReason).HasMaxLength(80);
            // Kind is required and must be 1 to 80 characters long, as the kind check also
            // requires.
            entity.Property(session => session.Kind)
                .HasMaxLength(80)
                .IsRequired();
            entity.Property(session => session.SessionPurpose).HasMaxLength(80);
            entity.Property(session => session.Attention).HasMaxLength(20);
            // Booleans are stored as 0 or 1, which is what the boolean and archived check
            // constraints compare against.
            entity.Property(session => session.Active)
                .HasConversion<int>()
                .HasColumnType("INTEGER");
            entity.Property(session => session.Archived)
                .HasConversion<int>()
                .HasColumnType("INTEGER");
            entity.Property(session => session.CreatedAt).HasColumnType("BIGINT");
            entity.Property(session => session.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(session => session.LastActiveAt).HasColumnType("BIGINT");
            entity.Property(session => session.LastMessageAt).HasColumnType("BIGINT");
            // Each of the following indexes starts with AccountId and ends with a time column.
            // Each one serves a per-account session list narrowed by one column and ordered by
            // activity or creation.
            entity.HasIndex(session => new
            {
                session.AccountId,
                session.Archived,
                session.LastActiveAt
            });
            entity.HasIndex(session => new
            {
                session.AccountId,
                session.Active,
                session.LastActiveAt
            });
            entity.HasIndex(session => new
            {
                session.AccountId,
                session.ProjectId,
                session.LastActiveAt
            });
            entity.HasIndex(session => new
            {
                session.AccountId,
                session.WorkspaceId,
                session.LastActiveAt
            });
            entity.HasIndex(session => new
            {
                session.AccountId,
                session.ExecutionEnvironmentId,
                session.LastActiveAt
            });
            // Serves listing the child sessions of a parent in creation order; ParentSessionId has
            // no foreign key in this configuration.
            entity.HasIndex(session => new
            {
                session.AccountId,
                session.ParentSessionId,
                session.CreatedAt
            });
            entity.HasIndex(session => new { session.AccountId, session.UpdatedAt });

            // Deleting an account deletes its sessions, and through them their messages.
            entity.HasOne(session => session.Account)
                .WithMany(account => account.Sessions)
                .HasForeignKey(session => session.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict blocks deleting a project that sessions still reference, even though the
            // project's workspaces would cascade.
            entity.HasOne(session => session.Project)
                .WithMany(project => project.Sessions)
                .HasForeignKey(session => new
                {
                    session.AccountId,
                    session.ProjectId
                })
                .HasPrincipalKey(project => new { project.AccountId, project.Id })
                .HasConstraintName("FK_session_project")
                .OnDelete(DeleteBehavior.Restrict);
            // The session's project and environment columns are part of this key. A session can
            // only attach to a workspace whose project and environment match the values stored on
            // the session.
            entity.HasOne(session => session.Workspace)
                .WithMany(workspace => workspace.Sessions)
                .HasForeignKey(session => new
                {
                    session.AccountId,
                    session.WorkspaceId,
                    session.ProjectId,
                    session.ExecutionEnvironmentId
                })
                .HasPrincipalKey(workspace => new
                {
                    workspace.AccountId,
                    workspace.Id,
                    workspace.ProjectId,
                    workspace.ExecutionEnvironmentId
                })
                .HasConstraintName("FK_session_workspace_project")
                .OnDelete(DeleteBehavior.Restrict);
            // Only the session side has a navigation. The environment cannot be deleted while
            // sessions reference it.
            entity.HasOne(session => session.ExecutionEnvironment)
                .WithMany()
                .HasForeignKey(session => new
                {
                    session.AccountId,
                    session.ExecutionEnvironmentId
                })
                .HasPrincipalKey(environment => new { environment.AccountId, environment.Id })
                .HasConstraintName("FK_session_execution_environment")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CellSessionMessage>(entity =>
        {
            // Messages carry their own AccountId, which the foreign key below forces to equal the
            // owning session's AccountId.
            entity.ToTable("session_messages", table => table
                .HasCheckConstraint(
                    "CK_session_messages_identity",
                    "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200")
                .HasCheckConstraint(
                    "CK_session_messages_seq",
                    "\"Seq\" >= 0")
                .HasCheckConstraint(
                    "CK_session_messages_timestamps",
                    "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"")
                .HasCheckConstraint(
                    "CK_session_messages_content_type",
                    "length(\"ContentType\") BETWEEN 1 AND 100"));
            entity.HasKey(message => message.Id);
            entity.Property(message => message.Id).HasMaxLength(200);
            entity.Property(message => message.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(message => message.SessionId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(message => message.ContentType)
                .HasMaxLength(100)
                .IsRequired();
            entity.Property(message => message.LocalId).HasMaxLength(500);
            entity.Property(message => message.CreatedAt).HasColumnType("BIGINT");
            entity.Property(message => message.UpdatedAt).HasColumnType("BIGINT");
            // Each sequence number appears at most once per session; a second message with Seq 7
            // in the same session is rejected.
            entity.HasIndex(message => new
            {
                message.AccountId,
                message.SessionId,
                message.Seq
            }).IsUnique();
            // A given LocalId can appear at most once per session, so inserting a message again
            // with a LocalId already stored collides on this index.
            entity.HasIndex(message => new
            {
                message.AccountId,
                message.SessionId,
                message.LocalId
            }).IsUnique();

            // Deleting a session deletes its messages.
            entity.HasOne(message => message.Session)
                .WithMany(session => session.Messages)
                .HasForeignKey(message => new
                {
                    message.AccountId,
                    message.SessionId
                })
                .HasPrincipalKey(session => new { session.AccountId, session.Id })
                .HasConstraintName("FK_session_message_session")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellUserKv>(entity =>
        {
            // Key length is limited to 1 to 1000 characters, matching its column limit, and
            // Version cannot go below zero.
            entity.ToTable("user_kv_store", table => table
                .HasCheckConstraint(
                    "CK_user_kv_store_identity",
                    "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Key\") BETWEEN 1 AND 1000")
                .HasCheckConstraint(
                    "CK_user_kv_store_version",
                    "\"Version\" >= 0"));

            // The composite primary key allows one value per key per account; the same key text
            // under two accounts gives two separate rows.
            entity.HasKey(entry => new { entry.AccountId, entry.Key });
            entity.Property(entry => entry.AccountId).HasMaxLength(200);
            entity.Property(entry => entry.Key).HasMaxLength(1000);
            // Neither side has a navigation property; the foreign key only ties entries to an
            // existing account and removes them when the account is deleted.
            entity.HasOne<CellAccount>()
                .WithMany()
                .HasForeignKey(entry => entry.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
        });
    }
}
