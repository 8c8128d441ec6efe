using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    partial class AddProjectIntelligenceReadGrants
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.8")
                .HasAnnotation("Relational:MaxIdentifierLength", int.MaxValue);

            modelBuilder.Entity("Dramenex.Cell.Db.CellDbCapabilitySchemaMigrationEntity", b =>
                {
                    b.Property<int>("MigrationOrdinal")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    b.Property<string>("Checksum")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)");

                    b.Property<long>("ObservedAt")
                        .HasColumnType("bigint");

                    b.Property<int>("SchemaVersion")
                        .HasColumnType("integer");

                    b.HasKey("MigrationOrdinal");

                    b.ToTable("capability_schema_migrations", (string)null);
                });

            modelBuilder.Entity("Dramenex.Cell.Db.CellDbLifecycleStateEntity", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    b.Property<bool>("AcceptingTraffic")
                        .HasColumnType("boolean");

                    b.Property<string>("CellKind")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)");

                    b.Property<bool>("Consumed")
                        .HasColumnType("boolean");

                    b.Property<string>("RuntimeRecord")
                        .IsRequired()
                        .HasColumnType("text");

                    b.HasKey("Id");

                    b.ToTable("lifecycle_state", (string)null);
                });

            modelBuilder.Entity("Dramenex.Cell.Db.CellDbRuntimeRecordEntity", b =>
                {
                    b.Property<string>("CellKind")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)");

                    b.Property<string>("RuntimeRecord")
                        .IsRequired()
                        .HasColumnType("text");

                    b.HasKey("CellKind");

                    b.ToTable("runtime_records", (string)null);
                });

            modelBuilder.Entity("Dramenex.Cell.Db.CellDbTableMetadataEntity", b =>
                {
                    b.Property<string>("ColumnName")
                        .HasMaxLength(63)
                        .HasColumnType("character varying(63)");

                    b.Property<string>("TableName")
                        .HasMaxLength(63)
                        .HasColumnType("character varying(63)");

                    b.Property<bool>("IsPrimaryKey")
                        .HasColumnType("boolean");

                    b.Property<string>("ConceptName")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)");

                    b.Property<long>("CreatedOn")
                        .HasColumnType("bigint");

                    b.Property<string>("CreationType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)");

                    b.Property<string>("Persona")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)");

                    b.Property<string>("Platform")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)");

                    b.Property<long>("UpdatedOn")
                        .HasColumnType("bigint");

                    b.HasKey("TableName", "ColumnName");

                    b.ToTable("table_metadata", (string)null);
                });

            modelBuilder.Entity("Dramenex.ControlPlane.project_intelligence_read_grants", b =>
                {
                    b.Property<string>("project_id")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)");

                    b.Property<string>("source_id")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)");

                    b.Property<string>("created_by")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)");

                    b.Property<long>("created_on")
                        .HasColumnType("bigint");

                    b.Property<string>("user_id")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)");

                    b.HasKey("project_id", "source_id", "user_id");

                    b.ToTable("project_intelligence_read_grants", "project_intelligence");
                });
#pragma warning restore 612, 618
        }
    }
}
