/*
 * Core part of the partial context. It fixes the connection-string name, turns off database
 * initialisation and keeps table names unpluralised. The other files add their DbSets and methods
 * to this same class.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace Telrevel.Data
{
    /// <summary>
    /// The main database. Its tables are made by App_Data/schema.sql.
    /// </summary>
    [DbConfigurationType(typeof(SQLiteConfiguration))]
    public partial class TelrevelDataContext : DbContext
    {
        static TelrevelDataContext()
        {
            // With a null initializer, EF neither creates nor checks the schema, so the tables
            // must already exist.
            Database.SetInitializer<TelrevelDataContext>(null);
        }

        public TelrevelDataContext() : base("name=TelrevelDataContext")
        {
        }

        public virtual DbSet<User> Users { get; set; }
        public virtual DbSet<MobileToken> MobileTokens { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Tables match the class names, for example User rather than Users.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }
    }
}
