/*
 * Maps the platform's entity classes to database tables through EF Core and seeds a fixed set of
 * sample rows. The DbSet properties set the default table names. OnModelCreating then overrides
 * table names, keys, column types, relationships and indexes, and declares seed rows that
 * migrations insert by primary key. The seeded companies, sites, COM ports and scales refer to one
 * another by id, so changing the ids in one block means changing them in the others. A private
 * helper can create the OperationalInventory table with raw SQL, and its column list mirrors the
 * mapping that OnModelCreating sets up.
 */
using BRIBERIX.Core.Models;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace BRIBERIX.Core.Data {
    /// <summary>
    /// The EF Core context for the platform. It inherits the ASP.NET Core Identity tables keyed on
    /// BRIBERIXIdentityModel and adds the application tables below.
    /// </summary>
    public class CoreContext : IdentityDbContext<BRIBERIXIdentityModel> {

        /// <summary>
        /// The options are typed to CoreContext, so the database provider and connection string
        /// come from whatever registered this context, not from code here. Passing them to the base
        /// class also gives the inherited Identity tables the same connection.
        /// </summary>
        public CoreContext(DbContextOptions<CoreContext> options) : base(options) { }

        /// <summary>
        /// Unless OnModelCreating calls ToTable, EF names each table after its DbSet property, not
        /// after the entity class. For example, AgentProfiles would map to a table called
        /// AgentProfiles, but OnModelCreating renames it to AgentProfile. Renaming one of these
        /// properties renames its table in the next migration.
        /// </summary>
        public DbSet<AgentConfigurationModel> AgentConfigurations { get; set; }
        public DbSet<AgentInfoExt> AgentInfoExts { get; set; }
        public DbSet<AgentProfileModel> AgentProfiles { get; set; }
        public DbSet<CompanySiteAgentJobConfig> CompanySiteAgentJobConfigs { get; set; }
        public DbSet<ApiKeyParamsModel> ApiKeyParams { get; set; }
        /// <summary>
        /// SoldeliaExceptionModel rows live in a table named TransferStatus, because EF takes the
        /// table name from this property name and not from the class name.
        /// </summary>
        public DbSet<SoldeliaExceptionModel> TransferStatus { get; set; }
        public DbSet<TicketPhoto> TicketPhotos { get; set; }
        public DbSet<VehliceModel> Vehlice { get; set; }

        public DbSet<CarrierModel> Carrier { get; set; }

        public DbSet<ScalecomModel> Scalecom { get; set; }

        public DbSet<DecalsModel> Decals { get; set; }

        public DbSet<CustomerModel> Customer { get; set; }

        /// <summary>
        /// SNSeqnumModel rows are stored under the name SNTicketNumber, which is taken from this
        /// property.
        /// </summary>
        public DbSet<SNSeqnumModel> SNTicketNumber { get; set; }

        public DbSet<FiservVaultModel> FiservVaultProfiles { get; set; }

        /// <summary>
        /// The timein and timeout columns of this entity get a value converter at the end of
        /// OnModelCreating, so they do not behave like ordinary DateTime columns.
        /// </summary>
        public DbSet<SoldeliaMelterenTicket> SoldeliaMelterenTicket { get; set; }

        public DbSet<ApiKeyModel> ApiKeys { get; set; }
        public DbSet<ApplicationUpdaterModel> ApplicationUpdater { get; set; }
        public DbSet<CodeReviewModel> CodeReviews { get; set; }
        public DbSet<CompanyModel> Companies { get; set; }
        public DbSet<CompanySiteModel> CompanySites { get; set; }
        public DbSet<ComPortModel> ComPorts { get; set; }
        public DbSet<InventoryItemModel> InventoryItems { get; set; }
        public DbSet<InventoryTransactionModel> InventoryTransactions { get; set; }
        public DbSet<ReportSettings> ReportSettings { get; set; }
        public DbSet<InventoryTransferModel> InventoryTransfers { get; set; }
        public DbSet<InventoryWarehouseModel> InventoryWarehouses { get; set; }
        /// <summary>
        /// The table name comes from this property and is spelled JobExcutionData, so raw SQL or
        /// reports that use the table must spell it the same way.
        /// </summary>
        public DbSet<JobDataModel> JobExcutionData { get; set; }
        public DbSet<JobModel> Jobs { get; set; }
        public DbSet<JobGroupModel> JobGroups { get; set; }
        public DbSet<JobGroupMembershipModel> JobGroupMemberships { get; set; }
        public DbSet<AgentJobGroupAssignmentModel> AgentJobGroupAssignments { get; set; }
        public DbSet<ScaleModel> Scales { get; set; }
        public DbSet<SiteModel> Sites { get; set; }
        public DbSet<UserAgentConfigurationModel> UserAgentConfigurations { get; set; }
        public DbSet<JobInterfaceModel> JobInterfaces { get; set; }
        public DbSet<eHUBSubModel> eHUBSubscriptions { get; set; }
        public DbSet<TenantConfigurationModel> TenantConfigurations { get; set; }

        // ScaleSim subscription / billing
        public DbSet<ScaleSimSubscriptionModel> ScaleSimSubscriptions { get; set; }
        /// <summary>
        /// Plans, subscriptions and usage are separate tables here. Any relationships among them
        /// come from the model classes, because nothing in OnModelCreating configures them.
        /// </summary>
        public DbSet<ScaleSimSubscriptionPlanModel> ScaleSimSubscriptionPlans { get; set; }
        public DbSet<ScaleSimSubscriptionUsageModel> ScaleSimSubscriptionUsage { get; set; }

        // Operational Inventory
        public DbSet<OperationalInventoryModel> OperationalInventory { get; set; }
        /// <summary>
        /// The parent OperationalInventory table has its key and column types set in
        /// OnModelCreating. This images table gets no explicit configuration here.
        /// </summary>
        public DbSet<OperationalInventoryImageModel> OperationalInventoryImages { get; set; }

        // Entra ID App Role authorization
        public DbSet<UserEntraGroup> UserEntraGroups { get; set; }
        public DbSet<EntraGroupRoleMapping> EntraGroupRoleMappings { get; set; }
        /// <summary>
        /// These three authorization types sit in a sub-namespace that the using directives do not
        /// import, so they are written with full names.
        /// </summary>
        public DbSet<BRIBERIX.Core.Models.Authorization.EntraTenantConfiguration> EntraTenantConfigurations { get; set; }
        public DbSet<BRIBERIX.Core.Models.Authorization.TenantRoleDefinition> TenantRoleDefinitions { get; set; }
        public DbSet<BRIBERIX.Core.Models.Authorization.EntraAuthenticationLog> EntraAuthenticationLogs { get; set; }

        /// <summary>
        /// EF builds the model once and caches it for the context type, so this method does not run
        /// for every CoreContext instance. Values computed inside it, such as the seed dates, are
        /// fixed for that built model.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder) {
            // The Identity base class configures the user, role, claim, login and token tables
            // here, including their keys. It has to run before anything else, or EF reports
            // Identity entities without primary keys.
            base.OnModelCreating(modelBuilder);

            // The table name is singular, AgentProfile, although the DbSet property is plural.
            modelBuilder.Entity<AgentProfileModel>().ToTable("AgentProfile");

            // Configure the self-referencing many-to-many relationship on AgentProfileModel using an explicit linking entity

            modelBuilder.Entity<AgentProfileModel>()
                .HasMany(a => a.ModulesAssigned)
                .WithMany(a => a.AssignedTo)
                .UsingEntity<Dictionary<string, Object>>(
                "AgentProfileModules",
                j => j
                    .HasOne<AgentProfileModel>()
                    .WithMany()
                    .HasForeignKey("ModuleAssignedId"),
                j => j
                    .HasOne<AgentProfileModel>()
                    .WithMany()
                    .HasForeignKey("AgentProfileId")
                );

            // The key and the singular table name are set explicitly, so this entity does not
            // depend on EF's naming conventions.
            modelBuilder.Entity<CompanySiteAgentJobConfig>(entity => {
                entity.ToTable("CompanySiteAgentJobConfig");
                entity.HasKey(e => e.Id);
            });

            // The key column OperationalInventoryId is named explicitly because it does not follow
            // EF's Id or ClassNameId convention. Every text column is nvarchar(max), so none has a
            // length limit enforced by the schema.
            modelBuilder.Entity<OperationalInventoryModel>(entity => {
                entity.ToTable("OperationalInventory");
                entity.HasKey(e => e.OperationalInventoryId);
                entity.Property(e => e.DeviceSpecs).HasColumnType("nvarchar(max)");
                entity.Property(e => e.DeviceName).HasColumnType("nvarchar(max)");
                entity.Property(e => e.Description).HasColumnType("nvarchar(max)");
                entity.Property(e => e.Memo).HasColumnType("nvarchar(max)");
                entity.Property(e => e.Location).HasColumnType("nvarchar(max)");
                entity.Property(e => e.PO).HasColumnType("nvarchar(max)");
                entity.Property(e => e.Warranty).HasColumnType("nvarchar(max)");
                entity.Property(e => e.Customer).HasColumnType("nvarchar(max)");
                // The SQL Server datetime type covers a smaller range than .NET DateTime and
                // rounds fractional seconds. A DateOfAction earlier than the year 1753 fails when
                // saved, and stored times lose sub-millisecond precision.
                entity.Property(e => e.DateOfAction).HasColumnType("datetime");
            });

            // ============================================
            // Entra ID: User->Entra group link
            // ============================================
            modelBuilder.Entity<UserEntraGroup>(entity =>
            {
                // Each row links one Identity user to one Entra group id.
                entity.ToTable("UserEntraGroups");
                entity.HasKey(e => e.Id);

                // Cascade delete means that deleting an Identity user also deletes all of that
                // user's group links in the database.
                entity.HasOne(e => e.User)
                    .WithMany(u => u.EntraGroups)
                    .HasForeignKey(e => e.UserId)
                    .OnDelete(DeleteBehavior.Cascade);

                // All three indexes are non-unique. The schema therefore allows the same user and
                // group pair more than once, and any rule against duplicates has to be kept by the
                // code that writes these rows.
                entity.HasIndex(e => e.UserId);
                entity.HasIndex(e => e.EntraGroupId);
                entity.HasIndex(e => e.IsActive);
            });

            // ============================================
            // Entra ID: Group->App Role mapping
            // ============================================
            modelBuilder.Entity<EntraGroupRoleMapping>(entity =>
            {
                // Group ids here are plain values with no foreign key configured. A mapping can
                // name a group that no user row refers to.
                entity.ToTable("EntraGroupRoleMappings");
                entity.HasKey(e => e.Id);

                // The indexes are non-unique, so one Entra group can map to several application
                // roles, and one role can be reached from several groups.
                entity.HasIndex(e => e.EntraGroupId);
                entity.HasIndex(e => e.ApplicationRole);
                entity.HasIndex(e => e.IsActive);
            });

            // Seed initial data: a placeholder key, stored inactive so that it authenticates nothing
            modelBuilder.Entity<ApiKeyModel>().HasData(
                new ApiKeyModel {
                    Id = 1,
                    ApiKey = "YOUR_API_KEY",
                    IsActive = false
                });

            // Seed initial data
            modelBuilder.Entity<ApplicationUpdaterModel>().HasData(
                new ApplicationUpdaterModel {
                    Id = 1,
                    LatestVersion = "1.0.8852.25354",
                });

            // All three seeded jobs list the same single agent identifier in AssignedAgents.
            // Because seeds are matched on Id, changing a field here produces a migration that
            // updates the existing row instead of inserting a new one.
            modelBuilder.Entity<JobModel>().HasData(
                new JobModel {
                    Id = 1,
                    InterfaceFullName = "BRIBERIX.Core.Agent.Jobs.ScalePumpJob",
                    Name = "ScalePump",
                    Description = "Scale Data Pump",
                    AssignedAgents = new List<string> { "7145268a721c95a050235167b49c4f60bf7707a6e3efc1f3880e3d4c615d20ae" }
                },
                new JobModel {
                    Id = 2,
                    InterfaceFullName = "BRIBERIX.Core.Agent.Jobs.UpdateAgentJob",
                    Name = "AgentUpdate",
                    Description = "Update the Agent Application",
                    AssignedAgents = new List<string> { "7145268a721c95a050235167b49c4f60bf7707a6e3efc1f3880e3d4c615d20ae" }
                },
                new JobModel {
                    Id = 3,
                    InterfaceFullName = "BRIBERIX.Core.Agent.Jobs.LogZipAndSendJob",
                    Name = "AgentLogs",
                    Description = "Send Agent Logs to FTP Server (app.logserver.example)",
                    AssignedAgents = new List<string> { "7145268a721c95a050235167b49c4f60bf7707a6e3efc1f3880e3d4c615d20ae" }
                }
            );

            // Each of the ten seeded ports uses 9600 baud, 8 data bits, no parity, 1 stop bit and
            // a received-bytes threshold of 1. Port n points at site n and scale n, and the ports
            // come in pairs per company, for example COM3 and COM4 belong to company 2. Companies
            // 1 to 5 have two ports each.
            modelBuilder.Entity<ComPortModel>().HasData(
                new ComPortModel {
                    Id = 1,
                    PortName = "COM1",
                    BaudRate = 9600,
                    DataBits = 8,
                    Parity = "None",
                    StopBits = 1,
                    ReceivedBytesThreshold = 1,
                    CompanyId = 1,
                    SiteId = 1,
                    AssignedScaleId = 1
                },
                new ComPortModel {
                    Id = 2,
                    PortName = "COM2",
                    BaudRate = 9600,
                    DataBits = 8,
                    Parity = "None",
                    StopBits = 1,
                    ReceivedBytesThreshold = 1,
                    CompanyId = 1,
                    SiteId = 2,
                    AssignedScaleId = 2
                },
                new ComPortModel {
                    Id = 3,
                    PortName = "COM3",
                    BaudRate = 9600,
                    DataBits = 8,
                    Parity = "None",
                    StopBits = 1,
                    ReceivedBytesThreshold = 1,
                    CompanyId = 2,
                    SiteId = 3,
                    AssignedScaleId = 3
                },
                new ComPortModel {
                    Id = 4,
                    PortName = "COM4",
                    BaudRate = 9600,
                    DataBits = 8,
                    Parity = "None",
                    StopBits = 1,
                    ReceivedBytesThreshold = 1,
                    CompanyId = 2,
                    SiteId = 4,
                    AssignedScaleId = 4
                },
                new ComPortModel {
                    Id = 5,
                    PortName = "COM5",
                    BaudRate = 9600,
                    DataBits = 8,
                    Parity = "None",
                    StopBits = 1,
                    ReceivedBytesThreshold = 1,
                    CompanyId = 3,
                    SiteId = 5,
                    AssignedScaleId = 5
                },
                new ComPortModel {
                    Id = 6,
                    PortName = "COM6",
                    BaudRate = 9600,
                    DataBits = 8,
                    Parity = "None",
                    StopBits = 1,
                    ReceivedBytesThreshold = 1,
                    CompanyId = 3,
                    SiteId = 6,
                    AssignedScaleId = 6
                },
                new ComPortModel {
                    Id = 7,
                    PortName = "COM7",
                    BaudRate = 9600,
                    DataBits = 8,
                    Parity = "None",
                    StopBits = 1,
                    ReceivedBytesThreshold = 1,
                    CompanyId = 4,
                    SiteId = 7,
                    AssignedScaleId = 7
                },
                new ComPortModel {
                    Id = 8,
                    PortName = "COM8",
                    BaudRate = 9600,
                    DataBits = 8,
                    Parity = "None",
                    StopBits = 1,
                    ReceivedBytesThreshold = 1,
                    CompanyId = 4,
                    SiteId = 8,
                    AssignedScaleId = 8
                },
                new ComPortModel {
                    Id = 9,
                    PortName = "COM9",
                    BaudRate = 9600,
                    DataBits = 8,
                    Parity = "None",
                    StopBits = 1,
                    ReceivedBytesThreshold = 1,
                    CompanyId = 5,
                    SiteId = 9,
                    AssignedScaleId = 9
                },
                new ComPortModel {
                    Id = 10,
                    PortName = "COM10",
                    BaudRate = 9600,
                    DataBits = 8,
                    Parity = "None",
                    StopBits = 1,
                    ReceivedBytesThreshold = 1,
                    CompanyId = 5,
                    SiteId = 10,
                    AssignedScaleId = 10
                }
            );

            // No seeded site carries a company id. Sites are tied to companies only through the
            // ports and scales that reference both.
            modelBuilder.Entity<SiteModel>().HasData(
                new SiteModel {
                    Id = 1,
                    Name = "Site 1",
                    Address = "123 Main St",
                    City = "City 1",
                    State = "State 1",
                    ZipCode = "12345",
                    Phone = "123-456-7890",
                    Email = "site1@example.com",
                },
                new SiteModel {
                    Id = 2,
                    Name = "Site 2",
                    Address = "456 Elm St",
                    City = "City 2",
                    State = "State 2",
                    ZipCode = "23456",
                    Phone = "234-567-8901",
                    Email = "site2@example.com",
                },
                new SiteModel {
                    Id = 3,
                    Name = "Site 3",
                    Address = "789 Oak St",
                    City = "City 3",
                    State = "State 3",
                    ZipCode = "34567",
                    Phone = "345-678-9012",
                    Email = "site3@example.com",
                },
                new SiteModel {
                    Id = 4,
                    Name = "Site 4",
                    Address = "321 Pine St",
                    City = "City 4",
                    State = "State 4",
                    ZipCode = "45678",
                    Phone = "456-789-0123",
                    Email = "site4@example.com"
                },
                new SiteModel {
                    Id = 5,
                    Name = "Site 5",
                    Address = "654 Maple St",
                    City = "City 5",
                    State = "State 5",
                    ZipCode = "56789",
                    Phone = "567-890-1234",
                    Email = "site5@example.com"
                },
                new SiteModel {
                    Id = 6,
                    Name = "Site 6",
                    Address = "987 Cedar St",
                    City = "City 6",
                    State = "State 6",
                    ZipCode = "67890",
                    Phone = "678-901-2345",
                    Email = "site6@example.com"
                },
                new SiteModel {
                    Id = 7,
                    Name = "Site 7",
                    Address = "159 Walnut St",
                    City = "City 7",
                    State = "State 7",
                    ZipCode = "78901",
                    Phone = "789-012-3456",
                    Email = "site7@example.com"
                },
                new SiteModel {
                    Id = 8,
                    Name = "Site 8",
                    Address = "357 Birch St",
                    City = "City 8",
                    State = "State 8",
                    ZipCode = "89012",
                    Phone = "890-123-4567",
                    Email = "site8@example.com"
                },
                new SiteModel {
                    Id = 9,
                    Name = "Site 9",
                    Address = "753 Ash St",
                    City = "City 9",
                    State = "State 9",
                    ZipCode = "90123",
                    Phone = "901-234-5678",
                    Email = "site9@example.com"
                },
                new SiteModel {
                    Id = 10,
                    Name = "Site 10",
                    Address = "258 Spruce St",
                    City = "City 10",
                    State = "State 10",
                    ZipCode = "01234",
                    Phone = "012-345-6789",
                    Email = "site10@example.com"
                });

            // Scale n is linked to port n, and port n is linked back to scale n, so the two seeds
            // have to change together. The dates count back from the fixed seedTime, so every build
            // of the model seeds the same values. Scale n is set as installed n-1 days earlier and
            // last read n-1 hours earlier. For example, scale 4 gets seedTime minus 3 days and
            // seedTime minus 3 hours.
            var seedTime = new DateTime(2024, 8, 14);
            // Scale n carries the same company id and site id as port n, so the port and the scale
            // agree on placement. For example, scale 3 and COM3 are both company 2, site 3.
            // Changing the placement in one block without the other leaves a scale and its port at
            // different sites.
            modelBuilder.Entity<ScaleModel>().HasData(
                new ScaleModel {
                    Id = 1,
                    Model = "Model1",
                    SerialNumber = "SN001",
                    Manufacturer = "Manufacturer1",
                    InstallDateTime = seedTime,
                    CompanyId = 1,
                    SiteId = 1,
                    LaneDescription = "Lane1",
                    ComPortId = 1,
                    LastReadValue = "Value1",
                    LastReadDateTime = seedTime
                },
                new ScaleModel {
                    Id = 2,
                    Model = "Model2",
                    SerialNumber = "SN002",
                    Manufacturer = "Manufacturer2",
                    InstallDateTime = seedTime.AddDays(-1),
                    CompanyId = 1,
                    SiteId = 2,
                    LaneDescription = "Lane2",
                    ComPortId = 2,
                    LastReadValue = "Value2",
                    LastReadDateTime = seedTime.AddHours(-1)
                },
                new ScaleModel {
                    Id = 3,
                    Model = "Model3",
                    SerialNumber = "SN003",
                    Manufacturer = "Manufacturer3",
                    InstallDateTime = seedTime.AddDays(-2),
                    CompanyId = 2,
                    SiteId = 3,
                    LaneDescription = "Lane3",
                    ComPortId = 3,
                    LastReadValue = "Value3",
                    LastReadDateTime = seedTime.AddHours(-2)
                },
                new ScaleModel {
                    Id = 4,
                    Model = "Model4",
                    SerialNumber = "SN004",
                    Manufacturer = "Manufacturer4",
                    InstallDateTime = seedTime.AddDays(-3),
                    CompanyId = 2,
                    SiteId = 4,
                    LaneDescription = "Lane4",
                    ComPortId = 4,
                    LastReadValue = "Value4",
                    LastReadDateTime = seedTime.AddHours(-3)
                },
                new ScaleModel {
                    Id = 5,
                    Model = "Model5",
                    SerialNumber = "SN005",
                    Manufacturer = "Manufacturer5",
                    InstallDateTime = seedTime.AddDays(-4),
                    CompanyId = 3,
                    SiteId = 5,
                    LaneDescription = "Lane5",
                    ComPortId = 5,
                    LastReadValue = "Value5",
                    LastReadDateTime = seedTime.AddHours(-4)
                },
                new ScaleModel {
                    Id = 6,
                    Model = "Model6",
                    SerialNumber = "SN006",
                    Manufacturer = "Manufacturer6",
                    InstallDateTime = seedTime.AddDays(-5),
                    CompanyId = 3,
                    SiteId = 6,
                    LaneDescription = "Lane6",
                    ComPortId = 6,
                    LastReadValue = "Value6",
                    LastReadDateTime = seedTime.AddHours(-5)
                },
                new ScaleModel {
                    Id = 7,
                    Model = "Model7",
                    SerialNumber = "SN007",
                    Manufacturer = "Manufacturer7",
                    InstallDateTime = seedTime.AddDays(-6),
                    CompanyId = 4,
                    SiteId = 7,
                    LaneDescription = "Lane7",
                    ComPortId = 7,
                    LastReadValue = "Value7",
                    LastReadDateTime = seedTime.AddHours(-6)
                },
                new ScaleModel {
                    Id = 8,
                    Model = "Model8",
                    SerialNumber = "SN008",
                    Manufacturer = "Manufacturer8",
                    InstallDateTime = seedTime.AddDays(-7),
                    CompanyId = 4,
                    SiteId = 8,
                    LaneDescription = "Lane8",
                    ComPortId = 8,
                    LastReadValue = "Value8",
                    LastReadDateTime = seedTime.AddHours(-7)
                },
                new ScaleModel {
                    Id = 9,
                    Model = "Model9",
                    SerialNumber = "SN009",
                    Manufacturer = "Manufacturer9",
                    InstallDateTime = seedTime.AddDays(-8),
                    CompanyId = 5,
                    SiteId = 9,
                    LaneDescription = "Lane9",
                    ComPortId = 9,
                    LastReadValue = "Value9",
                    LastReadDateTime = seedTime.AddHours(-8)
                },
                new ScaleModel {
                    Id = 10,
                    Model = "Model10",
                    SerialNumber = "SN010",
                    Manufacturer = "Manufacturer10",
                    InstallDateTime = seedTime.AddDays(-9),
                    CompanyId = 5,
                    SiteId = 10,
                    LaneDescription = "Lane10",
                    ComPortId = 10,
                    LastReadValue = "Value10",
                    LastReadDateTime = seedTime.AddHours(-9)
                });

            // Seeded ports and scales use only companies 1 to 5. Companies 6 to 10 are seeded with
            // no ports or scales that refer to them.
            modelBuilder.Entity<CompanyModel>().HasData(
                new CompanyModel {
                    Id = 1,
                    Name = "ABC Company",
                    Address = "123 Main St",
                    City = "Anytown",
                    State = "NY",
                    ZipCode = "12345",
                    Phone = "555-1234",
                    Email = "info@abc.com",
                },
                new CompanyModel {
                    Id = 2,
                    Name = "XYZ Corporation",
                    Address = "456 Elm St",
                    City = "Somewhere",
                    State = "CA",
                    ZipCode = "67890",
                    Phone = "555-5678",
                    Email = "info@xyz.com",
                },
                new CompanyModel {
                    Id = 3,
                    Name = "LMN Enterprises",
                    Address = "789 Oak St",
                    City = "Nowhere",
                    State = "TX",
                    ZipCode = "54321",
                    Phone = "555-9876",
                    Email = "info@lmn.com"
                },
                new CompanyModel {
                    Id = 4,
                    Name = "PQR Inc.",
                    Address = "321 Pine St",
                    City = "Everywhere",
                    State = "FL",
                    ZipCode = "09876",
                    Phone = "555-4321",
                    Email = "info@pqr.com"
                },
                new CompanyModel {
                    Id = 5,
                    Name = "DEF Industries",
                    Address = "654 Cedar St",
                    City = "Anywhere",
                    State = "WA",
                    ZipCode = "13579",
                    Phone = "555-8765",
                    Email = "info@def.com"
                },
                new CompanyModel {
                    Id = 6,
                    Name = "GHI Ltd.",
                    Address = "987 Birch St",
                    City = "Nowhere",
                    State = "CA",
                    ZipCode = "24680",
                    Phone = "555-3456",
                    Email = "info@ghi.com"
                },
                new CompanyModel {
                    Id = 7,
                    Name = "JKL Co.",
                    Address = "159 Maple St",
                    City = "Somewhere",
                    State = "IL",
                    ZipCode = "97531",
                    Phone = "555-6543",
                    Email = "info@jkl.com"
                },
                new CompanyModel {
                    Id = 8,
                    Name = "RST Corporation",
                    Address = "753 Walnut St",
                    City = "Anywhere",
                    State = "MI",
                    ZipCode = "86420",
                    Phone = "555-2345",
                    Email = "info@rst.com"
                },
                new CompanyModel {
                    Id = 9,
                    Name = "MNO Enterprises",
                    Address = "258 Cherry St",
                    City = "Everywhere",
                    State = "AZ",
                    ZipCode = "64208",
                    Phone = "555-7890",
                    Email = "info@mno.com"
                },
                new CompanyModel {
                    Id = 10,
                    Name = "UVW Ltd.",
                    Address = "369 Elm St",
                    City = "Anywhere",
                    State = "NV",
                    ZipCode = "10789",
                    Phone = "555-9012",
                    Email = "info@uvw.com"
                });

            // On write, only the time of day is kept and stored in a SQL time column, so the date
            // part is dropped. On read, the stored time is added to DateTime.Today as the local
            // clock gives it when the row is loaded. For example, a timein of 14:30 saved on one
            // day and read on a later day comes back as 14:30 on the later day. Null passes
            // through unchanged in both directions.
            modelBuilder.Entity<SoldeliaMelterenTicket>()
                .Property(e => e.timein)
                .HasConversion(
                    v => v.HasValue ? (TimeSpan?)v.Value.TimeOfDay : null,
                    v => v.HasValue ? DateTime.Today.Add(v.Value) : null // Hack to set a date for TimeSpan
                )
                .HasColumnType("time");
            // The timeout conversion is the same as the one for timein, so the two values read
            // back onto the same current date. Comparing timein with timeout in code then compares
            // only their times of day. Change both together.
            modelBuilder.Entity<SoldeliaMelterenTicket>()
                .Property(e => e.timeout)
                .HasConversion(
                    v => v.HasValue ? (TimeSpan?)v.Value.TimeOfDay : null,
                    v => v.HasValue ? DateTime.Today.Add(v.Value) : null // Hack to set a date for TimeSpan
                )
                .HasColumnType("time");
        }
        /// <summary>
        /// The statement creates the table only when INFORMATION_SCHEMA.TABLES has no table with
        /// that name. The check looks at the name in any schema, but the create statement always
        /// uses dbo. The columns and types repeat the OperationalInventory mapping in
        /// OnModelCreating, so a column added there must be added here as well.
        /// </summary>
        private void EnsureOperationalInventoryTableExists() {
            try {
                // If no connection can be made, the method returns without doing anything and
                // without reporting it.
                var canConnect = Database.CanConnect();
                if (canConnect) {
                    // Description and Location are bracketed because they clash with T-SQL
                    // keywords. The key is an IDENTITY column starting at 1, matching the key set
                    // up for the entity.
                    string createTableSql = @"
                        IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'OperationalInventory')
                        BEGIN
                            CREATE TABLE dbo.OperationalInventory (
                                OperationalInventoryId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                                DeviceSpecs     NVARCHAR(MAX) NULL,
                                DeviceName      NVARCHAR(MAX) NULL,
                                [Description]   NVARCHAR(MAX) NULL,
                                Memo            NVARCHAR(MAX) NULL,
                                [Location]      NVARCHAR(MAX) NULL,
                                DateOfAction    DATETIME NULL,
                                PO              NVARCHAR(MAX) NULL,
                                Warranty        NVARCHAR(MAX) NULL,
                                Customer        NVARCHAR(MAX) NULL
                            );
                        END";
                    // ExecuteSqlRaw runs the statement at once against the database, outside
                    // SaveChanges and any tracked changes.
                    Database.ExecuteSqlRaw(createTableSql);
                }
            } catch (Exception ex) {
                // Every exception is caught and written only to the debug output, so a failed
                // create does not stop the caller, and in most hosts the message is never seen.
                System.Diagnostics.Debug.WriteLine($"Error ensuring OperationalInventory table exists: {ex.Message}");
            }
        }
    }
}
