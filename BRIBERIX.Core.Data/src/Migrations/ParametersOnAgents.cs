/*
 * Adds a nullable Parameters text column to the AgentConfigurations table and rewrites the
 * InstallDateTime and LastReadDateTime values of the seeded Scales rows with Id 1 to 10, while
 * Down drops that column and writes back a second set of timestamps for the same ten rows. EF Core
 * calls Up when a database is migrated forward past this migration and Down when it is migrated
 * back below it. BuildTargetModel describes the whole model as it stands once Up has run: every
 * table, column type, nullability, identity key and seed row. EF compares that description with
 * the model of the next migration to work out later changes. The timestamps Up writes are the same
 * values seeded for Scales in BuildTargetModel, so a migrated database and this target model
 * agree.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BRIBERIX.Core.Data.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to CoreContext, so migration tooling only
    /// applies it to databases managed through that context. The Migration attribute's id string is
    /// what EF sorts migrations by and what it records in the migrations history table once Up
    /// completes. The leading digit run keeps ordinal order equal to creation order.
    /// </summary>
    [DbContext(typeof(CoreContext))]
    [Migration("20240814133643_ParametersOnAgents")]
    public class ParametersOnAgents : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because nullable is true, rows already in AgentConfigurations simply take NULL, so
            // the ALTER needs no default value and cannot fail on existing data. nvarchar(max) is
            // unbounded Unicode text and matches the Parameters property declared for the entity
            // in BuildTargetModel.
            migrationBuilder.AddColumn<string>(
                name: "Parameters",
                table: "AgentConfigurations",
                type: "nvarchar(max)",
                nullable: true);

            // UpdateData changes only the row whose Id equals keyValue, setting each named column
            // to the value at the same position in values, so the two arrays must keep the same
            // length and order. Row 1's InstallDateTime is the base time plus 6607 ticks; a tick
            // is 100 nanoseconds, so that is 660.7 microseconds past the millisecond. datetime2
            // does not store DateTimeKind, so only the clock value reaches the column.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6607), new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6646) });

            // Row 2 gets the same base time with tick offsets 6648 and 6650, so its
            // LastReadDateTime is 2 ticks, or 200 nanoseconds, later than its InstallDateTime. In
            // row 1 the gap is 39 ticks, from 6607 to 6646.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 2,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6648), new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6650) });

            // The key values 1 to 10 are the same Ids as the Scales seed rows in BuildTargetModel,
            // so only seeded rows change and any Scales rows with other Ids are left as they are.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 3,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6651), new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6653) });

            // Row 4's pair, 6655 and 6657, must stay equal to the InstallDateTime and
            // LastReadDateTime seeded for Id 4 in BuildTargetModel, or the database and the target
            // model would disagree after Up.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 4,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6655), new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6657) });

            // Each UpdateData call here touches only the Scales table, not AgentConfigurations, so
            // moving these calls before or after the AddColumn step gives the same end state.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 5,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6658), new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6660) });

            // Row 6 uses offsets 6661 and 6663. The offsets climb across the rows, so
            // InstallDateTime rises with Id through the ten rows.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 6,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6661), new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6663) });

            // Row 7's values, 6664 and 6666, keep the 2-tick gap seen in most rows; rows 1, 8 and
            // 9 are the only rows that differ from it.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 7,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6664), new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6666) });

            // In row 8 the two offsets, 6668 and 6669, differ by a single tick, so the two stored
            // times are 100 nanoseconds apart.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 8,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6668), new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6669) });

            // Row 9 also has a one-tick gap, from 6671 to 6672. datetime2 with its default
            // precision keeps all seven fractional digits, so the gap survives in the database.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 9,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6671), new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6672) });

            // Row 10 is the last seeded Scales row. Its offsets 6674 and 6676 close the ten
            // updates, after which all seeded rows hold the timestamps of this target model.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 10,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6674), new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6676) });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column deletes whatever Parameters text any agent row held, and nothing
            // in Down saves it first. Migrating down and then up again leaves Parameters NULL for
            // every row.
            migrationBuilder.DropColumn(
                name: "Parameters",
                table: "AgentConfigurations");

            // Down writes a second set of timestamps back into the same ten rows, so after a
            // revert Scales rows 1 to 10 hold these values rather than the ones Up wrote. Row 1
            // uses offsets 4010 and 4043, which are 33 ticks apart.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4010), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4043) });

            // Row 2 goes back to offsets 4046 and 4048, a 2-tick gap. Like Up, this step touches
            // only Scales, so its order relative to DropColumn on AgentConfigurations does not
            // matter.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 2,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4046), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4048) });

            // Row 3 returns to 4049 and 4051. Each Down call uses the same key column and column
            // list as the matching Up call, so every row Up changed is written again here.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 3,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4049), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4051) });

            // Row 4's restored pair, 4053 and 4054, is one tick apart, unlike the 2-tick gap Up
            // wrote for the same row.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 4,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4053), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4054) });

            // Row 5 returns to offsets 4056 and 4057, again a single tick apart.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 5,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4056), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4057) });

            // Row 6 is restored to 4059 and 4060. Rows with an Id outside 1 to 10 are not touched
            // by Down either.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 6,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4059), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4060) });

            // Row 7 goes back to 4062 and 4063, so its two timestamps end up 100 nanoseconds apart
            // after the revert.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 7,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4062), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4063) });

            // Row 8 returns to 4065 and 4067, a 2-tick gap, where Up gave it a one-tick gap.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 8,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4065), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4067) });

            // Row 9 is restored to offsets 4068 and 4070.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 9,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4068), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4070) });

            // Row 10 is the last restored row, at 4071 and 4073. This completes the reverse of all
            // ten Up updates.
            migrationBuilder.UpdateData(
                table: "Scales",
                keyColumn: "Id",
                keyValue: 10,
                columns: new[] { "InstallDateTime", "LastReadDateTime" },
                values: new object[] { new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4071), new DateTime(2024, 4, 11, 13, 10, 14, 908, DateTimeKind.Local).AddTicks(4073) });
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // MaxIdentifierLength 128 matches SQL Server's limit on identifier length, so EF
            // shortens any key, index or constraint name it builds that would run past 128
            // characters.
            modelBuilder
                .HasAnnotation("ProductVersion", "8.0.3")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // This makes SQL Server IDENTITY columns, starting at 1 and stepping by 1, the default
            // value strategy for integer keys throughout this model.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder, 1L, 1);

            // Agent configurations carry no seed rows, so no migration data step ever inserts into
            // this table. All of its rows come from the application at run time.
            modelBuilder.Entity("BRIBERIX.Core.Models.AgentConfigurationModel", b =>
                {
                    // ValueGeneratedOnAdd means the database supplies Id on insert. The
                    // application leaves Id at 0 on a new entity and reads the assigned value back
                    // after saving.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    // IDENTITY(1,1) gives the first inserted row Id 1 and each later row the next
                    // integer, even after deletes leave gaps.
                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    // CompanyId and SiteId are int? here, so the columns allow NULL and an agent
                    // row can exist without a company or site. Several other tables declare them
                    // as plain int, which makes them NOT NULL.
                    b.Property<int?>("CompanyId")
                        .HasColumnType("int");

                    // Hash is the only string in this entity marked IsRequired, so it becomes NOT
                    // NULL. Under #nullable disable, the other string properties default to
                    // nullable columns.
                    b.Property<string>("Hash")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("IpAddress")
                        .HasColumnType("nvarchar(max)");

                    // LastStart and LastEnd are non-nullable DateTime, so every row needs a value.
                    // An unset DateTime.MinValue, year 1, still fits datetime2, whose range starts
                    // at year 1.
                    b.Property<DateTime>("LastEnd")
                        .HasColumnType("datetime2");

                    b.Property<DateTime>("LastStart")
                        .HasColumnType("datetime2");

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(max)");

                    // This property declares the same name, type and nullability as the column Up
                    // adds, which keeps the database after Up and this target model in agreement.
                    b.Property<string>("Parameters")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("SiteId")
                        .HasColumnType("int");

                    b.Property<string>("Version")
                        .HasColumnType("nvarchar(max)");

                    // Id is the only key column, so UpdateData calls and seed rows for this and
                    // the other tables find rows by Id alone.
                    b.HasKey("Id");

                    // The table name comes from ToTable rather than the entity type name, so
                    // renaming the entity class would not change the table.
                    b.ToTable("AgentConfigurations");
                });

            // API keys belong to a company through a non-null int CompanyId. No relationship is
            // declared in this model, so the database does not check that the company exists.
            modelBuilder.Entity("BRIBERIX.Core.Models.ApiKeyModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    // The key text is NOT NULL and nvarchar(max), so the database puts no length
                    // limit on stored keys.
                    b.Property<string>("ApiKey")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("CompanyId")
                        .HasColumnType("int");

                    // IsActive maps to bit, so false and true are stored as 0 and 1.
                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("ApiKeys");

                    // HasData rows must give explicit key values even though Id is an identity
                    // column. EF inserts seed rows with IDENTITY_INSERT switched on, and later
                    // migrations compare seed rows by Id to decide between inserting, updating and
                    // deleting them.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            ApiKey = "<API_KEY>",
                            CompanyId = 0,
                            IsActive = true
                        });
                });

            // This table holds a single seeded row, Id 1, whose LatestVersion is a required text
            // column.
            modelBuilder.Entity("BRIBERIX.Core.Models.ApplicationUpdaterModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    b.Property<string>("LatestVersion")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("ApplicationUpdater");

                    // The seeded version is stored as text in dotted form, so any comparison of
                    // versions has to parse it rather than rely on SQL string order.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            LatestVersion = "1.0.8852.25354"
                        });
                });

            // Each ComPorts row stores serial-port settings as plain columns. BaudRate, DataBits,
            // ReceivedBytesThreshold and StopBits are ints, while Parity and PortName are required
            // text.
            modelBuilder.Entity("BRIBERIX.Core.Models.ComPortModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    // AgentHash is nullable here, while JobExcutionData marks its AgentHash as
                    // required, so a port row can exist without an agent.
                    b.Property<string>("AgentHash")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("AssignedScaleId")
                        .HasColumnType("int");

                    b.Property<int>("BaudRate")
                        .HasColumnType("int");

                    b.Property<int>("CompanyId")
                        .HasColumnType("int");

                    b.Property<int>("DataBits")
                        .HasColumnType("int");

                    // Parity is stored as text, and every seed row uses "None", so the database
                    // does not restrict it to any fixed set of values.
                    b.Property<string>("Parity")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PortName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // ReceivedBytesThreshold is a plain NOT NULL int, and each seed row sets it to
                    // 1.
                    b.Property<int>("ReceivedBytesThreshold")
                        .HasColumnType("int");

                    b.Property<int>("SiteId")
                        .HasColumnType("int");

                    b.Property<int>("StopBits")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("ComPorts");

                    // In the seed rows, AssignedScaleId, SiteId and the digits of PortName all
                    // equal Id, and CompanyId is (Id + 1) / 2 in integer division. For example, Id
                    // 7 gives 8 / 2 = 4, so ports are paired two per company across companies 1 to
                    // 5. Every row uses 9600 baud, 8 data bits, no parity and 1 stop bit.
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

            // Companies hold contact and address data, and Address2 is the only optional column.
            // All other strings are IsRequired and so NOT NULL.
            modelBuilder.Entity("BRIBERIX.Core.Models.CompanyModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    b.Property<string>("Address")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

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

                    // Ten companies are seeded with Ids 1 to 10. None of the seed rows sets
                    // Address2, so that column is NULL for each of them.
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

            // The entity maps to the table name given in ToTable below, which differs from the
            // entity name. Raw SQL has to use that table name exactly as written.
            modelBuilder.Entity("BRIBERIX.Core.Models.JobDataModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    // AgentHash is required here, so an execution record cannot be saved without
                    // an agent hash, while CompanyId and SiteId may be NULL.
                    b.Property<string>("AgentHash")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("CompanyId")
                        .HasColumnType("int");

                    // ExecutionTime is a non-nullable datetime2, so every execution record stores
                    // a time.
                    b.Property<DateTime>("ExecutionTime")
                        .HasColumnType("datetime2");

                    b.Property<string>("Information")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("SiteId")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    // No seed rows are declared, so execution records come only from the
                    // application.
                    b.ToTable("JobExcutionData");
                });

            // Jobs store a name, a type name as text and two optional text fields, AssignedAgents
            // and ParametersJson.
            modelBuilder.Entity("BRIBERIX.Core.Models.JobModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    // AssignedAgents is free nvarchar(max) text. The seed rows put a JSON array of
                    // strings in it, but the database does not check the format.
                    b.Property<string>("AssignedAgents")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)");

                    // InterfaceFullName is required text holding a namespace-qualified type name.
                    // The column only stores the string and does not check that the type exists.
                    b.Property<string>("InterfaceFullName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // ParametersJson is nullable and none of the seed rows set it, so the three
                    // seeded jobs have NULL here.
                    b.Property<string>("ParametersJson")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("Jobs");

                    // Three jobs are seeded with Ids 1 to 3. Each AssignedAgents value is a JSON
                    // array holding the same single string, so all three jobs are assigned to one
                    // agent.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            AssignedAgents = "[\"7145268a721c95a050235167b49c4f60bf7707a6e3efc1f3880e3d4c615d20ae\"]",
                            Description = "Scale Data Pump",
                            InterfaceFullName = "BRIBERIX.Core.Agent.Jobs.ScalePumpJob",
                            Name = "ScalePump"
                        },
                        new
                        {
                            Id = 2,
                            AssignedAgents = "[\"7145268a721c95a050235167b49c4f60bf7707a6e3efc1f3880e3d4c615d20ae\"]",
                            Description = "Update the Agent Application",
                            InterfaceFullName = "BRIBERIX.Core.Agent.Jobs.UpdateAgentJob",
                            Name = "AgentUpdate"
                        },
                        new
                        {
                            Id = 3,
                            AssignedAgents = "[\"7145268a721c95a050235167b49c4f60bf7707a6e3efc1f3880e3d4c615d20ae\"]",
                            Description = "Send Agent Logs to FTP Server (files.example)",
                            InterfaceFullName = "BRIBERIX.Core.Agent.Jobs.LogZipAndSendJob",
                            Name = "AgentLogs"
                        });
                });

            // Scales record device details plus the last reading. LastReadValue is required text
            // and LastReadDateTime is a required datetime2.
            modelBuilder.Entity("BRIBERIX.Core.Models.ScaleModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    b.Property<string>("AgentHash")
                        .HasColumnType("nvarchar(max)");

                    // ComPortId points back to a ComPorts row just as AssignedScaleId points the
                    // other way. This model declares no foreign key between them, so nothing keeps
                    // the two in step.
                    b.Property<int>("ComPortId")
                        .HasColumnType("int");

                    b.Property<int>("CompanyId")
                        .HasColumnType("int");

                    // InstallDateTime and LastReadDateTime are the two columns Up and Down rewrite
                    // for the seeded rows. Both are NOT NULL datetime2.
                    b.Property<DateTime>("InstallDateTime")
                        .HasColumnType("datetime2");

                    b.Property<string>("LaneDescription")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime>("LastReadDateTime")
                        .HasColumnType("datetime2");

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

                    b.Property<int>("SiteId")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("Scales");

                    // These seed timestamps are the exact values Up writes. ComPortId and SiteId
                    // equal Id, and CompanyId follows the same (Id + 1) / 2 rule as ComPorts, so
                    // Scales row 5 uses port 5, site 5 and company 3. A later target model with
                    // different values here would lead EF to emit UpdateData again.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            ComPortId = 1,
                            CompanyId = 1,
                            InstallDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6607),
                            LaneDescription = "Lane1",
                            LastReadDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6646),
                            LastReadValue = "Value1",
                            Manufacturer = "Manufacturer1",
                            Model = "Model1",
                            SerialNumber = "SN001",
                            SiteId = 1
                        },
                        new
                        {
                            Id = 2,
                            ComPortId = 2,
                            CompanyId = 1,
                            InstallDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6648),
                            LaneDescription = "Lane2",
                            LastReadDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6650),
                            LastReadValue = "Value2",
                            Manufacturer = "Manufacturer2",
                            Model = "Model2",
                            SerialNumber = "SN002",
                            SiteId = 2
                        },
                        new
                        {
                            Id = 3,
                            ComPortId = 3,
                            CompanyId = 2,
                            InstallDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6651),
                            LaneDescription = "Lane3",
                            LastReadDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6653),
                            LastReadValue = "Value3",
                            Manufacturer = "Manufacturer3",
                            Model = "Model3",
                            SerialNumber = "SN003",
                            SiteId = 3
                        },
                        new
                        {
                            Id = 4,
                            ComPortId = 4,
                            CompanyId = 2,
                            InstallDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6655),
                            LaneDescription = "Lane4",
                            LastReadDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6657),
                            LastReadValue = "Value4",
                            Manufacturer = "Manufacturer4",
                            Model = "Model4",
                            SerialNumber = "SN004",
                            SiteId = 4
                        },
                        new
                        {
                            Id = 5,
                            ComPortId = 5,
                            CompanyId = 3,
                            InstallDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6658),
                            LaneDescription = "Lane5",
                            LastReadDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6660),
                            LastReadValue = "Value5",
                            Manufacturer = "Manufacturer5",
                            Model = "Model5",
                            SerialNumber = "SN005",
                            SiteId = 5
                        },
                        new
                        {
                            Id = 6,
                            ComPortId = 6,
                            CompanyId = 3,
                            InstallDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6661),
                            LaneDescription = "Lane6",
                            LastReadDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6663),
                            LastReadValue = "Value6",
                            Manufacturer = "Manufacturer6",
                            Model = "Model6",
                            SerialNumber = "SN006",
                            SiteId = 6
                        },
                        new
                        {
                            Id = 7,
                            ComPortId = 7,
                            CompanyId = 4,
                            InstallDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6664),
                            LaneDescription = "Lane7",
                            LastReadDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6666),
                            LastReadValue = "Value7",
                            Manufacturer = "Manufacturer7",
                            Model = "Model7",
                            SerialNumber = "SN007",
                            SiteId = 7
                        },
                        new
                        {
                            Id = 8,
                            ComPortId = 8,
                            CompanyId = 4,
                            InstallDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6668),
                            LaneDescription = "Lane8",
                            LastReadDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6669),
                            LastReadValue = "Value8",
                            Manufacturer = "Manufacturer8",
                            Model = "Model8",
                            SerialNumber = "SN008",
                            SiteId = 8
                        },
                        new
                        {
                            Id = 9,
                            ComPortId = 9,
                            CompanyId = 5,
                            InstallDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6671),
                            LaneDescription = "Lane9",
                            LastReadDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6672),
                            LastReadValue = "Value9",
                            Manufacturer = "Manufacturer9",
                            Model = "Model9",
                            SerialNumber = "SN009",
                            SiteId = 9
                        },
                        new
                        {
                            Id = 10,
                            ComPortId = 10,
                            CompanyId = 5,
                            InstallDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6674),
                            LaneDescription = "Lane10",
                            LastReadDateTime = new DateTime(2024, 8, 14, 8, 36, 43, 129, DateTimeKind.Local).AddTicks(6676),
                            LastReadValue = "Value10",
                            Manufacturer = "Manufacturer10",
                            Model = "Model10",
                            SerialNumber = "SN010",
                            SiteId = 10
                        });
                });

            // Sites share the same column layout as Companies, with Address2 the only optional
            // string.
            modelBuilder.Entity("BRIBERIX.Core.Models.SiteModel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    b.Property<string>("Address")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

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

                    // Ten sites are seeded with Ids 1 to 10. Each one is referenced by the
                    // ComPorts and Scales rows that have the same Id, for example site 4 by port 4
                    // and scale 4.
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
