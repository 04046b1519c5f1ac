/*
 * An Entity Framework 6 context over the data warehouse, run on SQLite through
 * SQLiteConfiguration. It holds cached site dates and account flags, one row per CRM record, keyed
 * by that record's Guid.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace Telrevel.Data.CrmDataWarehouse
{
    /// <summary>
    /// The CRM data warehouse: cached copies of CRM records. Its tables are made by App_Data/schema.sql.
    /// </summary>
    [DbConfigurationType(typeof(SQLiteConfiguration))]
    public class CRMDataWarehouseEntities : DbContext
    {
        static CRMDataWarehouseEntities()
        {
            // With a null initializer, EF never creates or migrates this database, so the tables
            // must already exist when it is first used.
            Database.SetInitializer<CRMDataWarehouseEntities>(null);
        }

        /// <summary>
        /// The name= form needs a connection string with exactly this name in the configuration
        /// file.
        /// </summary>
        public CRMDataWarehouseEntities() : base("name=CRMDataWarehouseEntities")
        {
        }

        public virtual DbSet<SiteDetailCache> SiteDetailCaches { get; set; }
        public virtual DbSet<AccountCache> AccountCaches { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Tables take the class names unchanged, for example SiteDetailCache rather than
            // SiteDetailCaches.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }
    }

    public class SiteDetailCache
    {
        /// <summary>
        /// Keyed by the CRM site Guid, so each site has at most one cache row. The date columns
        /// mirror those on New_SiteDetail.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public Guid New_SiteDetailId { get; set; }
        public DateTime? New_PrewireStartDate { get; set; }
        public DateTime? New_PrewireFinishDate { get; set; }
        public DateTime? New_PrelineInspectionDate { get; set; }
        public DateTime? New_PostlineInspectionDate { get; set; }
        public DateTime? New_FitoffStartDate { get; set; }
        public DateTime? New_CompletionDate { get; set; }
    }

    public class AccountCache
    {
        /// <summary>
        /// Keyed by the CRM account Guid, giving one row per account.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public Guid AccountId { get; set; }
        public bool? New_WorkOnHold { get; set; }
        public bool? New_PONumberRequired { get; set; }
    }
}
