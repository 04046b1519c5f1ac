/*
 * Code-based EF6 configuration that registers the System.Data.SQLite provider under the invariant
 * name System.Data.SQLite.EF6. It is applied to both the main context and the warehouse context
 * through their DbConfigurationType attributes.
 */
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace Telrevel.Data
{
    /// <summary>
    /// Registers SQLite with EF6 in code, so the contexts run on SQLite under Mono.
    /// </summary>
    public class SQLiteConfiguration : DbConfiguration
    {
        public SQLiteConfiguration()
        {
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            // The provider services come from a service lookup on the same factory instance that
            // was registered above.
            SetProviderServices("System.Data.SQLite.EF6", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactoryResolver(new ProviderFactoryResolver());
        }

        private class ProviderFactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                // A SQLite connection resolves directly to the SQLite factory. Any other
                // connection falls back to DbProviderFactories.GetFactory, which depends on the
                // providers registered in configuration.
                return connection is SQLiteConnection ? SQLiteProviderFactory.Instance : DbProviderFactories.GetFactory(connection);
            }
        }
    }
}
