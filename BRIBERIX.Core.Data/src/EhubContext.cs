/*
 * Maps the ehub tables for Entity Framework Core over SQL Server and sets up their relationships
 * in code. Tickets point to a vessel, a vessel direction and a material; vessels point to a vessel
 * type and a tag type; materials point to a unit of measure. Each link sets what happens to
 * dependent rows when the parent row is deleted, and the model also adds named indexes and
 * database-side defaults.
 */
using BRIBERIX.Core.Models.Windows.Desktop;
using Microsoft.EntityFrameworkCore;

namespace BRIBERIX.Core.Data;

public class EhubContext : DbContext
{
    /// <summary>
    /// EhubContextFactory builds these options from the EhubConnection string, or from
    /// DefaultConnection when EhubConnection is absent.
    /// </summary>
    public EhubContext(DbContextOptions<EhubContext> options)
        : base(options)
    {
    }

    // DbSets for ehub tables
    public DbSet<EhubTicket> Tickets { get; set; }
    public DbSet<EhubVessel> Vessels { get; set; }
    public DbSet<EhubVesselType> VesselTypes { get; set; }
    public DbSet<EhubVesselDirection> VesselDirections { get; set; }
    public DbSet<EhubTagType> TagTypes { get; set; }
    public DbSet<EhubMaterial> Materials { get; set; }
    public DbSet<EhubUnitOfMeasure> UnitsOfMeasure { get; set; }
    public DbSet<EhubApplicationAudit> ApplicationAudits { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Configure relationships
        modelBuilder.Entity<EhubTicket>(entity =>
        {
            // Restrict means a vessel that still has tickets cannot be deleted; the delete fails
            // instead of removing the tickets.
            entity.HasOne(t => t.Vessel)
                .WithMany(v => v.Tickets)
                .HasForeignKey(t => t.VesselId)
                .OnDelete(DeleteBehavior.Restrict);

            // SetNull keeps the tickets when their direction is deleted and clears
            // VesselDirectionId on them.
            entity.HasOne(t => t.VesselDirection)
                .WithMany(vd => vd.Tickets)
                .HasForeignKey(t => t.VesselDirectionId)
                .OnDelete(DeleteBehavior.SetNull);

            entity.HasOne(t => t.Material)
                .WithMany(m => m.Tickets)
                .HasForeignKey(t => t.MaterialId)
                .OnDelete(DeleteBehavior.SetNull);

            // Add indexes for performance
            entity.HasIndex(t => t.DatetimeIn).HasDatabaseName("IX_ehub_ticket_datetime_in");
            // Index names are set explicitly, so the database names stay fixed instead of
            // following EF naming conventions.
            entity.HasIndex(t => t.VesselId).HasDatabaseName("IX_ehub_ticket_vessel_id");
            entity.HasIndex(t => t.MaterialId).HasDatabaseName("IX_ehub_ticket_material_id");
        });

        modelBuilder.Entity<EhubVessel>(entity =>
        {
            entity.HasOne(v => v.VesselType)
                .WithMany(vt => vt.Vessels)
                .HasForeignKey(v => v.VesselTypeId)
                .OnDelete(DeleteBehavior.Restrict);

            // The foreign key property is TagInformationTypeId, not TagTypeId, so EF cannot infer
            // it by convention and it is named here.
            entity.HasOne(v => v.TagType)
                .WithMany(tt => tt.Vessels)
                .HasForeignKey(v => v.TagInformationTypeId)
                .OnDelete(DeleteBehavior.SetNull);

            // Add indexes
            entity.HasIndex(v => v.VesselTypeId).HasDatabaseName("IX_ehub_vessel_vessel_type_id");
            entity.HasIndex(v => v.Active).HasDatabaseName("IX_ehub_vessel_active");
        });

        modelBuilder.Entity<EhubMaterial>(entity =>
        {
            // Restrict blocks deleting a unit of measure while any material still uses it.
            entity.HasOne(m => m.UnitOfMeasure)
                .WithMany(uom => uom.Materials)
                .HasForeignKey(m => m.UnitOfMeasureId)
                .OnDelete(DeleteBehavior.Restrict);

            // Add indexes
            entity.HasIndex(m => m.Active).HasDatabaseName("IX_ehub_material_active");
            entity.HasIndex(m => m.UnitOfMeasureId).HasDatabaseName("IX_ehub_material_unit_of_measure_id");
        });

        // Configure default values
        modelBuilder.Entity<EhubVessel>()
            .Property(v => v.Active)
            .HasDefaultValue(true);

        // For a bool whose database default is true, EF Core takes true as the unset value, so it
        // leaves only true to the default and sends Active = false on insert.
        modelBuilder.Entity<EhubMaterial>()
            .Property(m => m.Active)
            .HasDefaultValue(true);

        // Configure audit table
        modelBuilder.Entity<EhubApplicationAudit>(entity =>
        {
            // When EF sends no ActionDatetime on insert, the database fills in the UTC time; an
            // unset DateTime is default(DateTime), which EF treats as no value.
            entity.Property(a => a.ActionDatetime)
                .HasDefaultValueSql("SYSUTCDATETIME()");

            // Add indexes for audit queries
            entity.HasIndex(a => a.ActionDatetime).HasDatabaseName("IX_ehub_application_audit_action_datetime");
            entity.HasIndex(a => a.UserName).HasDatabaseName("IX_ehub_application_audit_user_name");
            entity.HasIndex(a => a.TableName).HasDatabaseName("IX_ehub_application_audit_table_name");
        });
    }
}
