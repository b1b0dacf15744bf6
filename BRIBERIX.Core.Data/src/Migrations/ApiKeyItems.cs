/*
 * Moves the database schema one step forward or back. Up adds a required integer CompanyId column
 * to the ApiKeys table and rewrites the two timestamp columns of ten seeded Scales rows. Down
 * drops that column and writes earlier timestamps back into the same rows. BuildTargetModel
 * describes every table, column and seed row as they stand once Up has run, and Entity Framework
 * Core compares a later model against it to work out the next migration. The seed values declared
 * there for ApiKeys and Scales are the same values Up writes, so the stored rows and the model
 * agree after Up.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BRIBERIX.Core.Data.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to CoreContext, so the migrations runner applies
    /// it only for that context. The Migration attribute gives the ID that orders it among the
    /// context's migrations. Once Up succeeds, that ID is recorded in the migrations history table,
    /// and later runs skip it.
    /// </summary>
    [DbContext(typeof(CoreContext))]
    [Migration("20240411181015_ApiKeyItems")]
    public class ApiKeyItems : Migration
    {
        /// <summary>
        /// Runs the schema change first and the data updates after it. The ApiKeys update writes to
        /// CompanyId, so it would fail if it ran before the column existed. All operations here are
        /// turned into SQL for the provider in the order they are called.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so SQL Server needs a default to fill existing rows when
            // it is added. Without defaultValue, adding a NOT NULL column to a table that already
            // holds rows fails. With it, every existing API key, including the seeded row with Id
            // 1, gets CompanyId 0.
            migrationBuilder.AddColumn<int>(
                name: "CompanyId",
                table: "ApiKeys",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Sets CompanyId to 0 on the seeded ApiKeys row with Id 1, matching the HasData row in
            // BuildTargetModel. The column default has already put 0 there, so on a database whose
            // row 1 came from seeding this leaves the value unchanged. If no row with Id 1 exists,
            // the UPDATE affects no rows.
            migrationBuilder.UpdateData(
                table: "ApiKeys",
                keyColumn: "Id",
                keyValue: 1,
                column: "CompanyId",
                value: 0);

            // Rewrites InstallDateTime and LastReadDateTime for Scales row 1 so the stored values
            // equal the HasData values in BuildTargetModel. Both values share the same base time
            // and differ only by the ticks added. Here InstallDateTime gets 4010 extra ticks and
            // LastReadDateTime 4043, so LastRead is 33 ticks (3.3 microseconds) later. The
            // datetime2 columns keep 100-nanosecond precision by default, so these ticks survive
            // the round trip. The DateTimeKind.Local flag is not stored in datetime2.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4010), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4043) });

            // Row 2 follows the same pattern as row 1. The offsets are 4046 and 4048 ticks, so its
            // last read is 2 ticks after its install time.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 2,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4046), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4048) });

            // Row 3 uses offsets of 4049 and 4051 ticks. Across the ten rows the offsets rise with
            // Id, so Install and LastRead values also rise with Id.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 3,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4049), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4051) });

            // Row 4 uses offsets of 4053 and 4054 ticks, which puts only 1 tick (100 nanoseconds)
            // between its two values.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 4,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4053), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4054) });

            // Row 5 uses offsets of 4056 and 4057 ticks. Each update is keyed by Id alone, so it
            // changes exactly the row with that key if it exists.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 5,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4056), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4057) });

            // Row 6 uses offsets of 4059 and 4060 ticks. The values must stay identical to the
            // Scales HasData entry for Id 6, or the next model comparison will produce another
            // UpdateData for this row.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 6,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4059), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4060) });

            // Row 7 uses offsets of 4062 and 4063 ticks, keeping the same base time as every other
            // row in Up.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 7,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4062), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4063) });

            // Row 8 uses offsets of 4065 and 4067 ticks, a 2-tick gap between install and last
            // read.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 8,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4065), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4067) });

            // Row 9 uses offsets of 4068 and 4070 ticks.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 9,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4068), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4070) });

            // Row 10 is the last seeded scale, with offsets of 4071 and 4073 ticks. Scales rows
            // with Ids above 10 are never touched by this migration.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 10,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4071), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4073) });
        }

        /// <summary>
        /// Reverses Up for this step only. It removes the ApiKeys column and puts the Scales
        /// timestamps back to the values held before Up. Running Down takes the migration out of
        /// the history table, so Up can run again later.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every CompanyId value stored in ApiKeys, not only the
            // seeded 0. Running Up again afterwards restores the column with 0 in all existing
            // rows, not the values that were lost.
            migrationBuilder.DropColumn(
                name: "CompanyId",
                table: "ApiKeys");

            // Writes back the base time and tick offsets that Scales row 1 held before Up. Here
            // the offsets are 4073 and 4106 ticks, a 33-tick gap, the same gap Up writes for this
            // row. The SQL is an UPDATE keyed by Id, so rows added outside seeding are unaffected.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4073), new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4106) });

            // Row 2 goes back to offsets of 4108 and 4110 ticks, a 2-tick gap, as in Up.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 2,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4108), new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4110) });

            // Row 3 goes back to offsets of 4112 and 4113 ticks.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 3,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4112), new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4113) });

            // Row 4 goes back to offsets of 4115 and 4117 ticks.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 4,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4115), new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4117) });

            // Row 5 goes back to offsets of 4118 and 4120 ticks. All ten Down updates share one
            // base time that differs from the one Up uses.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 5,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4118), new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4120) });

            // Row 6 goes back to offsets of 4121 and 4123 ticks.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 6,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4121), new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4123) });

            // Row 7 goes back to offsets of 4125 and 4126 ticks.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 7,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4125), new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4126) });

            // Row 8 goes back to offsets of 4128 and 4129 ticks.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 8,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4128), new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4129) });

            // Row 9 goes back to offsets of 4131 and 4132 ticks.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 9,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4131), new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4132) });

            // Row 10 goes back to offsets of 4134 and 4136 ticks. This completes the rollback of
            // the ten rows Up changed.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 10,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4134), new DateTime(2024, 4, 5, 9, 2, 30, 623, DateTimeKind.Local).AddTicks(4136) });
        }

        /// <summary>
        /// Builds the full model the database should match after Up, using string entity names and
        /// anonymous seed objects instead of the model classes. Because of this, later edits to
        /// those classes do not change what this migration describes. No relationships or foreign
        /// keys are declared anywhere in this model, so columns such as CompanyId, SiteId,
        /// ComPortId and AssignedScaleId are plain integer columns.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Annotations on the whole model. The identifier length of 128 is the SQL Server limit
            // on names of tables, columns and constraints that EF may create.
            modelBuilder
                .HasAnnotation("ProductVersion", "8.0.3")
                .HasAnnotation("Relational:MaxIdentifierLength", (int?)128);

            // Makes SQL Server IDENTITY the default way integer keys get values across the model.
            // Each entity below also calls UseIdentityColumn on its own Id.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Maps agent configuration rows to the AgentConfigurations table. No seed data is
            // declared, so this migration writes no rows here.
            modelBuilder.Entity("BRIBERIX.Core.Models.AgentConfigurationModel", b =>
                {
                    // Marks the integer key as set by the database on insert. Code inserting a new
                    // row leaves Id at 0 and reads the generated value back after saving.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    // Marks Id as an IDENTITY column. On SQL Server the seed and increment default
                    // to 1 unless set otherwise.
                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    // Nullable, so a configuration can exist without a company. The same holds for
                    // SiteId below.
                    b.Property<int?>("CompanyId")
                        .HasColumnType("int");

                    // IsRequired makes Hash a NOT NULL column. Inserting a row whose Hash is null
                    // is rejected by the database.
                    b.Property<string>("Hash")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // IpAddress, Name and Version have no IsRequired, so they are nullable
                    // nvarchar(max) columns.
                    b.Property<string>("IpAddress")
                        .HasColumnType("nvarchar(max)");

                    // A non-nullable DateTime maps to a NOT NULL datetime2 column. A row saved
                    // without setting it stores DateTime.MinValue, which datetime2 can hold.
                    b.Property<DateTime>("LastEnd")
                        .HasColumnType("datetime2");

                    // LastStart has the same NOT NULL datetime2 mapping as LastEnd.
                    b.Property<DateTime>("LastStart")
                        .HasColumnType("datetime2");

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("SiteId")
                        .HasColumnType("int");

                    b.Property<string>("Version")
                        .HasColumnType("nvarchar(max)");

                    // Id is the primary key. SQL Server backs it with a clustered index by
                    // default.
                    b.HasKey("Id");

                    b.ToTable("AgentConfigurations");
                });

            // Maps API keys. This is the entity whose CompanyId column Up adds and Down drops.
            modelBuilder.Entity("BRIBERIX.Core.Models.ApiKeyModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    // The key text is a required nvarchar(max). Since nvarchar(max) columns cannot
                    // be index keys in SQL Server, no unique index is declared on it.
                    b.Property<string>("ApiKey")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Non-nullable int, matching the AddColumn call in Up, so the model and the
                    // schema agree once Up has run.
                    b.Property<int>("CompanyId")
                        .HasColumnType("int");

                    // Stored as SQL Server bit: true is 1 and false is 0.
                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("ApiKeys");

                    // A single seeded key with Id 1. Its CompanyId of 0 is the same value Up
                    // writes, and it does not match any seeded company, whose Ids run from 1 to
                    // 10.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            ApiKey = "YOUR_API_KEY",
                            CompanyId = 0,
                            IsActive = true
                        });
                });

            // Maps the ApplicationUpdater table, which holds one LatestVersion string per row.
            modelBuilder.Entity("BRIBERIX.Core.Models.ApplicationUpdaterModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    // Required text. The seed row sets it, and since this migration issues no
                    // UpdateData for this table, its stored value is left as it was.
                    b.Property<string>("LatestVersion")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("ApplicationUpdater");

                    // One seed row with Id 1. Changing its LatestVersion value in a later model
                    // would make the next migration update that row.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            LatestVersion = "1.0.8852.25354"
                        });
                });

            // Maps serial port settings to the ComPorts table. Each row names a port and the line
            // settings used to open it, plus the scale, site and company it belongs to.
            modelBuilder.Entity("BRIBERIX.Core.Models.ComPortModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    // AgentHash is nullable here and unset in every seed row, so the ten seeded
                    // ports start with null in this column.
                    b.Property<string>("AgentHash")
                        .HasColumnType("nvarchar(max)");

                    // AssignedScaleId is a plain required int with no foreign key. The database
                    // does not check that a Scales row with that Id exists.
                    b.Property<int>("AssignedScaleId")
                        .HasColumnType("int");

                    // BaudRate, DataBits, StopBits and ReceivedBytesThreshold are stored as plain
                    // ints. StopBits is an int column rather than an enum name.
                    b.Property<int>("BaudRate")
                        .HasColumnType("int");

                    b.Property<int>("CompanyId")
                        .HasColumnType("int");

                    b.Property<int>("DataBits")
                        .HasColumnType("int");

                    // Parity is required and stored as text. The seed rows store the word None.
                    b.Property<string>("Parity")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PortName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Every seed row sets this threshold to 1.
                    b.Property<int>("ReceivedBytesThreshold")
                        .HasColumnType("int");

                    b.Property<int>("SiteId")
                        .HasColumnType("int");

                    b.Property<int>("StopBits")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("ComPorts");

                    // Ten seeded ports pair one-to-one with scales and sites: port n has
                    // AssignedScaleId n and SiteId n, and scale n has ComPortId n. Companies take
                    // them two at a time. For example, ports 5 and 6 have CompanyId 3, and port 10
                    // has CompanyId 5. All share 9600 baud, 8 data bits, no parity and 1 stop bit.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            AssignedScaleId = 1,
                            BaudRate = 9600,
                            CompanyId = 1,
                            DataBits = 8,
                            Parity = "None",
                            PortName = "COM1",
                            ReceivedBytesThreshold = 1,
                            SiteId = 1,
                            StopBits = 1
                        },
                        new
                        {
                            Id = 2,
                            AssignedScaleId = 2,
                            BaudRate = 9600,
                            CompanyId = 1,
                            DataBits = 8,
                            Parity = "None",
                            PortName = "COM2",
                            ReceivedBytesThreshold = 1,
                            SiteId = 2,
                            StopBits = 1
                        },
                        new
                        {
                            Id = 3,
                            AssignedScaleId = 3,
                            BaudRate = 9600,
                            CompanyId = 2,
                            DataBits = 8,
                            Parity = "None",
                            PortName = "COM3",
                            ReceivedBytesThreshold = 1,
                            SiteId = 3,
                            StopBits = 1
                        },
                        new
                        {
                            Id = 4,
                            AssignedScaleId = 4,
                            BaudRate = 9600,
                            CompanyId = 2,
                            DataBits = 8,
                            Parity = "None",
                            PortName = "COM4",
                            ReceivedBytesThreshold = 1,
                            SiteId = 4,
                            StopBits = 1
                        },
                        new
                        {
                            Id = 5,
                            AssignedScaleId = 5,
                            BaudRate = 9600,
                            CompanyId = 3,
                            DataBits = 8,
                            Parity = "None",
                            PortName = "COM5",
                            ReceivedBytesThreshold = 1,
                            SiteId = 5,
                            StopBits = 1
                        },
                        new
                        {
                            Id = 6,
                            AssignedScaleId = 6,
                            BaudRate = 9600,
                            CompanyId = 3,
                            DataBits = 8,
                            Parity = "None",
                            PortName = "COM6",
                            ReceivedBytesThreshold = 1,
                            SiteId = 6,
                            StopBits = 1
                        },
                        new
                        {
                            Id = 7,
                            AssignedScaleId = 7,
                            BaudRate = 9600,
                            CompanyId = 4,
                            DataBits = 8,
                            Parity = "None",
                            PortName = "COM7",
                            ReceivedBytesThreshold = 1,
                            SiteId = 7,
                            StopBits = 1
                        },
                        new
                        {
                            Id = 8,
                            AssignedScaleId = 8,
                            BaudRate = 9600,
                            CompanyId = 4,
                            DataBits = 8,
                            Parity = "None",
                            PortName = "COM8",
                            ReceivedBytesThreshold = 1,
                            SiteId = 8,
                            StopBits = 1
                        },
                        new
                        {
                            Id = 9,
                            AssignedScaleId = 9,
                            BaudRate = 9600,
                            CompanyId = 5,
                            DataBits = 8,
                            Parity = "None",
                            PortName = "COM9",
                            ReceivedBytesThreshold = 1,
                            SiteId = 9,
                            StopBits = 1
                        },
                        new
                        {
                            Id = 10,
                            AssignedScaleId = 10,
                            BaudRate = 9600,
                            CompanyId = 5,
                            DataBits = 8,
                            Parity = "None",
                            PortName = "COM10",
                            ReceivedBytesThreshold = 1,
                            SiteId = 10,
                            StopBits = 1
                        });
                });

            // Maps companies. Every address field except Address2 is required.
            modelBuilder.Entity("BRIBERIX.Core.Models.CompanyModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("Address")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Address2 is the only nullable text column of this entity, and no seed row
                    // sets it.
                    b.Property<string>("Address2")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("City")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Phone")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ZipCode")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("Companies");

                    // Ten companies with Ids 1 to 10. Only companies 1 to 5 are referenced by the
                    // seeded ports and scales, two rows each. The seeded API key uses CompanyId 0,
                    // which matches none of them.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            Address = "123 Main St",
                            City = "Anytown",
                            Email = "info@abc.com",
                            Name = "ABC Company",
                            Phone = "555-1234",
                            State = "NY",
                            ZipCode = "12345"
                        },
                        new
                        {
                            Id = 2,
                            Address = "456 Elm St",
                            City = "Somewhere",
                            Email = "info@xyz.com",
                            Name = "XYZ Corporation",
                            Phone = "555-5678",
                            State = "CA",
                            ZipCode = "67890"
                        },
                        new
                        {
                            Id = 3,
                            Address = "789 Oak St",
                            City = "Nowhere",
                            Email = "info@lmn.com",
                            Name = "LMN Enterprises",
                            Phone = "555-9876",
                            State = "TX",
                            ZipCode = "54321"
                        },
                        new
                        {
                            Id = 4,
                            Address = "321 Pine St",
                            City = "Everywhere",
                            Email = "info@pqr.com",
                            Name = "PQR Inc.",
                            Phone = "555-4321",
                            State = "FL",
                            ZipCode = "09876"
                        },
                        new
                        {
                            Id = 5,
                            Address = "654 Cedar St",
                            City = "Anywhere",
                            Email = "info@def.com",
                            Name = "DEF Industries",
                            Phone = "555-8765",
                            State = "WA",
                            ZipCode = "13579"
                        },
                        new
                        {
                            Id = 6,
                            Address = "987 Birch St",
                            City = "Nowhere",
                            Email = "info@ghi.com",
                            Name = "GHI Ltd.",
                            Phone = "555-3456",
                            State = "CA",
                            ZipCode = "24680"
                        },
                        new
                        {
                            Id = 7,
                            Address = "159 Maple St",
                            City = "Somewhere",
                            Email = "info@jkl.com",
                            Name = "JKL Co.",
                            Phone = "555-6543",
                            State = "IL",
                            ZipCode = "97531"
                        },
                        new
                        {
                            Id = 8,
                            Address = "753 Walnut St",
                            City = "Anywhere",
                            Email = "info@rst.com",
                            Name = "RST Corporation",
                            Phone = "555-2345",
                            State = "MI",
                            ZipCode = "86420"
                        },
                        new
                        {
                            Id = 9,
                            Address = "258 Cherry St",
                            City = "Everywhere",
                            Email = "info@mno.com",
                            Name = "MNO Enterprises",
                            Phone = "555-7890",
                            State = "AZ",
                            ZipCode = "64208"
                        },
                        new
                        {
                            Id = 10,
                            Address = "369 Elm St",
                            City = "Anywhere",
                            Email = "info@uvw.com",
                            Name = "UVW Ltd.",
                            Phone = "555-9012",
                            State = "NV",
                            ZipCode = "10789"
                        });
                });

            // Maps job execution records. No seed rows are declared, so rows come only from
            // application inserts.
            modelBuilder.Entity("BRIBERIX.Core.Models.JobDataModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    // AgentHash is required here, unlike the nullable AgentHash columns on
                    // ComPorts and Scales.
                    b.Property<string>("AgentHash")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // CompanyId and SiteId are nullable on this entity, so a record can carry
                    // neither.
                    b.Property<int?>("CompanyId")
                        .HasColumnType("int");

                    // ExecutionTime is NOT NULL datetime2, with the same 100-nanosecond default
                    // precision as the Scales timestamps.
                    b.Property<DateTime>("ExecutionTime")
                        .HasColumnType("datetime2");

                    // Information is the only optional text on this entity. Name and AgentHash
                    // must be set.
                    b.Property<string>("Information")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("SiteId")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    // The table name is taken exactly as written in ToTable, and any raw SQL must
                    // use that same spelling.
                    b.ToTable("JobExcutionData");
                });

            // Maps job definitions. Each row carries a display name, the full type name of the job
            // to run, the agents it is assigned to and its parameters.
            modelBuilder.Entity("BRIBERIX.Core.Models.JobModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    // Nullable text that the seed rows fill with a JSON array of one string. All
                    // three seeded jobs hold the same array.
                    b.Property<string>("AssignedAgents")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)");

                    // Required, so every job row must name a type. The seed rows use fully
                    // qualified names under BRIBERIX.Core.Agent.Jobs.
                    b.Property<string>("InterfaceFullName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Stored as nvarchar(max) with no JSON check by the database. Each seed row
                    // holds a different short value.
                    b.Property<string>("ParametersJson")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("Jobs");

                    // Three seeded jobs with Ids 1 to 3. Description is unset, so it is null on
                    // all of them.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            AssignedAgents = "[\"7145268a721c95a050235167b49c4f60bf7707a6e3efc1f3880e3d4c615d20ae\"]",
                            Name = "Scale Data Pump",
                            InterfaceFullName = "BRIBERIX.Core.Agent.Jobs.ScalePumpJob",
                            ParametersJson = "ScalePump"
                        },
                        new
                        {
                            Id = 2,
                            AssignedAgents = "[\"7145268a721c95a050235167b49c4f60bf7707a6e3efc1f3880e3d4c615d20ae\"]",
                            Name = "Update the Agent Application",
                            InterfaceFullName = "BRIBERIX.Core.Agent.Jobs.UpdateAgentJob",
                            ParametersJson = "AgentUpdate"
                        },
                        new
                        {
                            Id = 3,
                            AssignedAgents = "[\"7145268a721c95a050235167b49c4f60bf7707a6e3efc1f3880e3d4c615d20ae\"]",
                            Name = "Send Agent Logs to FTP Server (logs.example)",
                            InterfaceFullName = "BRIBERIX.Core.Agent.Jobs.LogZipAndSendJob",
                            ParametersJson = "AgentLogs"
                        });
                });

            // Maps scales to the Scales table. These are the ten rows whose timestamps Up and Down
            // rewrite.
            modelBuilder.Entity("BRIBERIX.Core.Models.ScaleModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    // Nullable and unset in the seed rows, matching the AgentHash column on
                    // ComPorts.
                    b.Property<string>("AgentHash")
                        .HasColumnType("nvarchar(max)");

                    // A plain required int. Seed row n points at ComPorts row n, which in turn has
                    // AssignedScaleId n, but the database enforces neither direction.
                    b.Property<int>("ComPortId")
                        .HasColumnType("int");

                    b.Property<int>("CompanyId")
                        .HasColumnType("int");

                    // InstallDateTime and LastReadDateTime are NOT NULL datetime2 columns. Their
                    // seed values are fixed DateTime constants with tick offsets, not values read
                    // from the clock when the migration runs.
                    b.Property<DateTime>("InstallDateTime")
                        .HasColumnType("datetime2");

                    b.Property<string>("LaneDescription")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime>("LastReadDateTime")
                        .HasColumnType("datetime2");

                    // LastReadValue is stored as required text, not as a number. The seed rows use
                    // short text values.
                    b.Property<string>("LastReadValue")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Manufacturer")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Model")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("SerialNumber")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // SiteId is a required int. Seed row n uses site n, the same site as port n.
                    b.Property<int>("SiteId")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("Scales");

                    // These seed timestamps must stay equal to the values Up writes. If a later
                    // model declares different ones, EF emits another set of UpdateData calls for
                    // the rows that differ. Companies pair up two scales each, as with the ports:
                    // scales 1 and 2 belong to company 1, and so on up to scales 9 and 10 for
                    // company 5.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            CompanyId = 1,
                            ComPortId = 1,
                            InstallDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4010),
                            LaneDescription = "Lane1",
                            LastReadDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4043),
                            LastReadValue = "Value1",
                            Manufacturer = "Manufacturer1",
                            Model = "Model1",
                            SerialNumber = "SN001",
                            SiteId = 1
                        },
                        new
                        {
                            Id = 2,
                            CompanyId = 1,
                            ComPortId = 2,
                            InstallDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4046),
                            LaneDescription = "Lane2",
                            LastReadDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4048),
                            LastReadValue = "Value2",
                            Manufacturer = "Manufacturer2",
                            Model = "Model2",
                            SerialNumber = "SN002",
                            SiteId = 2
                        },
                        new
                        {
                            Id = 3,
                            CompanyId = 2,
                            ComPortId = 3,
                            InstallDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4049),
                            LaneDescription = "Lane3",
                            LastReadDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4051),
                            LastReadValue = "Value3",
                            Manufacturer = "Manufacturer3",
                            Model = "Model3",
                            SerialNumber = "SN003",
                            SiteId = 3
                        },
                        new
                        {
                            Id = 4,
                            CompanyId = 2,
                            ComPortId = 4,
                            InstallDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4053),
                            LaneDescription = "Lane4",
                            LastReadDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4054),
                            LastReadValue = "Value4",
                            Manufacturer = "Manufacturer4",
                            Model = "Model4",
                            SerialNumber = "SN004",
                            SiteId = 4
                        },
                        new
                        {
                            Id = 5,
                            CompanyId = 3,
                            ComPortId = 5,
                            InstallDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4056),
                            LaneDescription = "Lane5",
                            LastReadDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4057),
                            LastReadValue = "Value5",
                            Manufacturer = "Manufacturer5",
                            Model = "Model5",
                            SerialNumber = "SN005",
                            SiteId = 5
                        },
                        new
                        {
                            Id = 6,
                            CompanyId = 3,
                            ComPortId = 6,
                            InstallDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4059),
                            LaneDescription = "Lane6",
                            LastReadDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4060),
                            LastReadValue = "Value6",
                            Manufacturer = "Manufacturer6",
                            Model = "Model6",
                            SerialNumber = "SN006",
                            SiteId = 6
                        },
                        new
                        {
                            Id = 7,
                            CompanyId = 4,
                            ComPortId = 7,
                            InstallDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4062),
                            LaneDescription = "Lane7",
                            LastReadDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4063),
                            LastReadValue = "Value7",
                            Manufacturer = "Manufacturer7",
                            Model = "Model7",
                            SerialNumber = "SN007",
                            SiteId = 7
                        },
                        new
                        {
                            Id = 8,
                            CompanyId = 4,
                            ComPortId = 8,
                            InstallDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4065),
                            LaneDescription = "Lane8",
                            LastReadDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4067),
                            LastReadValue = "Value8",
                            Manufacturer = "Manufacturer8",
                            Model = "Model8",
                            SerialNumber = "SN008",
                            SiteId = 8
                        },
                        new
                        {
                            Id = 9,
                            CompanyId = 5,
                            ComPortId = 9,
                            InstallDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4068),
                            LaneDescription = "Lane9",
                            LastReadDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4070),
                            LastReadValue = "Value9",
                            Manufacturer = "Manufacturer9",
                            Model = "Model9",
                            SerialNumber = "SN009",
                            SiteId = 9
                        },
                        new
                        {
                            Id = 10,
                            CompanyId = 5,
                            ComPortId = 10,
                            InstallDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4071),
                            LaneDescription = "Lane10",
                            LastReadDateTime = new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4073),
                            LastReadValue = "Value10",
                            Manufacturer = "Manufacturer10",
                            Model = "Model10",
                            SerialNumber = "SN010",
                            SiteId = 10
                        });
                });

            // Maps sites with the same address fields and required flags as companies. No column
            // links a site to a company in this model.
            modelBuilder.Entity("BRIBERIX.Core.Models.SiteModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("Address")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Address2 is the only optional text column. The seed rows leave it null.
                    b.Property<string>("Address2")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("City")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Phone")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ZipCode")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("Sites");

                    // Ten sites with Ids 1 to 10. Each is used by exactly one seeded port and one
                    // seeded scale with the same number.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            Address = "123 Main St",
                            City = "City 1",
                            Email = "site1@example.com",
                            Name = "Site 1",
                            Phone = "123-456-7890",
                            State = "State 1",
                            ZipCode = "12345"
                        },
                        new
                        {
                            Id = 2,
                            Address = "456 Elm St",
                            City = "City 2",
                            Email = "site2@example.com",
                            Name = "Site 2",
                            Phone = "234-567-8901",
                            State = "State 2",
                            ZipCode = "23456"
                        },
                        new
                        {
                            Id = 3,
                            Address = "789 Oak St",
                            City = "City 3",
                            Email = "site3@example.com",
                            Name = "Site 3",
                            Phone = "345-678-9012",
                            State = "State 3",
                            ZipCode = "34567"
                        },
                        new
                        {
                            Id = 4,
                            Address = "321 Pine St",
                            City = "City 4",
                            Email = "site4@example.com",
                            Name = "Site 4",
                            Phone = "456-789-0123",
                            State = "State 4",
                            ZipCode = "45678"
                        },
                        new
                        {
                            Id = 5,
                            Address = "654 Maple St",
                            City = "City 5",
                            Email = "site5@example.com",
                            Name = "Site 5",
                            Phone = "567-890-1234",
                            State = "State 5",
                            ZipCode = "56789"
                        },
                        new
                        {
                            Id = 6,
                            Address = "987 Cedar St",
                            City = "City 6",
                            Email = "site6@example.com",
                            Name = "Site 6",
                            Phone = "678-901-2345",
                            State = "State 6",
                            ZipCode = "67890"
                        },
                        new
                        {
                            Id = 7,
                            Address = "159 Walnut St",
                            City = "City 7",
                            Email = "site7@example.com",
                            Name = "Site 7",
                            Phone = "789-012-3456",
                            State = "State 7",
                            ZipCode = "78901"
                        },
                        new
                        {
                            Id = 8,
                            Address = "357 Birch St",
                            City = "City 8",
                            Email = "site8@example.com",
                            Name = "Site 8",
                            Phone = "890-123-4567",
                            State = "State 8",
                            ZipCode = "89012"
                        },
                        new
                        {
                            Id = 9,
                            Address = "753 Ash St",
                            City = "City 9",
                            Email = "site9@example.com",
                            Name = "Site 9",
                            Phone = "901-234-5678",
                            State = "State 9",
                            ZipCode = "90123"
                        },
                        new
                        {
                            Id = 10,
                            Address = "258 Spruce St",
                            City = "City 10",
                            Email = "site10@example.com",
                            Name = "Site 10",
                            Phone = "012-345-6789",
                            State = "State 10",
                            ZipCode = "01234"
                        });
                });
#pragma warning restore 612, 618
        }
    }
}
