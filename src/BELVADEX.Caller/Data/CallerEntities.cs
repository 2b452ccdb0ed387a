/*
 * Sets up Entity Framework 6 over SQLite. SQLiteConfiguration hands EF the SQLite provider, and
 * CallerEntities maps the domain aggregates to tables. The repositories, the unit of work and the
 * queries read and write through the CallerEntities instance their UnitOfWork owns. The rules in
 * OnModelCreating decide which nested types share their owner's table and how Region is keyed.
 */
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using DomainModel.Aggregate;
using DomainModel.Aggregate.ActivityAggregate;
using DomainModel.Aggregate.AuditAggregate;
using DomainModel.Aggregate.MessageAggregate;
using DomainModel.Aggregate.OperatingRecordAggregate;
using DomainModel.Aggregate.OrderAggregate;
using DomainModel.Aggregate.PaymentsAggregate;
using DomainModel.Aggregate.Taolife;

namespace BELVADEX.Caller.Data
{
    /// <summary>
    /// Registers the SQLite provider in code, so no machine-wide provider registration is needed.
    /// </summary>
    public class SQLiteConfiguration : DbConfiguration
    {
        public SQLiteConfiguration()
        {
            // Both invariant names point at the same factory and provider services, so a
            // connection string may name either one as its provider.
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            var services = (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));
            SetProviderServices("System.Data.SQLite", services);
            SetProviderServices("System.Data.SQLite.EF6", services);
        }
    }

    /// <summary>
    /// The back end's database; the tables are created by db/schema.sql.
    /// </summary>
    [DbConfigurationType(typeof(SQLiteConfiguration))]
    public class CallerEntities : DbContext
    {
        static CallerEntities()
        {
            // A null initializer stops EF from creating, checking or migrating the database; if
            // the schema and this model disagree, the error only shows when a query or SaveChanges
            // runs.
            Database.SetInitializer<CallerEntities>(null);
        }

        /// <summary>
        /// The name= form makes EF require a connection string called CallerEntities in the
        /// configuration file, and EF throws if it is absent.
        /// </summary>
        public CallerEntities() : base("name=CallerEntities")
        {
            // With lazy loading and proxies off, a navigation such as ServiceOrder.Client stays
            // null unless the query Includes it or the related entity is already tracked; entities
            // are plain instances whose changes are found by snapshot.
            Configuration.LazyLoadingEnabled = false;
            Configuration.ProxyCreationEnabled = false;
        }

        public DbSet<Client> Clients { get; set; }
        public DbSet<Logon> Logons { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<Agent> Agents { get; set; }
        public DbSet<Region> Regions { get; set; }
        public DbSet<RegionLatLng> RegionLatLngs { get; set; }
        public DbSet<ServiceType> ServiceTypes { get; set; }
        public DbSet<ServiceConfiguration> ServiceConfigurations { get; set; }
        public DbSet<ServiceOrder> ServiceOrders { get; set; }
        public DbSet<ScrambleOrder> ScrambleOrders { get; set; }
        public DbSet<Payment> Payments { get; set; }
        public DbSet<PaymentRecord> PaymentRecords { get; set; }
        public DbSet<OrderActivityNg> OrderActivityNgs { get; set; }
        public DbSet<OrderRefundApplilcationForm> OrderRefundApplilcationForms { get; set; }
        public DbSet<OperatingRecord> OperatingRecords { get; set; }
        public DbSet<MessageNotifiy> MessageNotifiys { get; set; }
        public DbSet<TaolifeOrder> TaolifeOrders { get; set; }
        public DbSet<TaolifeSubOrder> TaolifeSubOrders { get; set; }
        public DbSet<TaolifeExceptionLog> TaolifeExceptionLogs { get; set; }
        public DbSet<TaolifeRefundOrder> TaolifeRefundOrders { get; set; }
        public DbSet<TaoLifeQuote> TaoLifeQuotes { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // CreateOrderParams is stored in the columns of its owner's table; its two array
            // members are left out of the mapping, so they are never saved or loaded with the
            // order.
            modelBuilder.ComplexType<CreateOrderParams>().Ignore(p => p.items).Ignore(p => p.createOrderItemParamList);
            modelBuilder.ComplexType<TaolifeRefundRemindTimeout>();
            // Region has no Id property, so its key is named explicitly;
            // DatabaseGeneratedOption.None makes the caller supply Code rather than EF treating
            // the int key as an identity column.
            modelBuilder.Entity<Region>().HasKey(r => r.Code)
                .Property(r => r.Code).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
        }
    }
}
