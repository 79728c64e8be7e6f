/*
 * Registers the SQL Server Compact provider with Entity Framework, so any context that names this
 * configuration can open a compact database file.
 */
using System.Data.Entity;
using System.Data.Entity.SqlServerCompact;

namespace Resto.Front.Api.JoFotaraPlugin.DAL
{
    internal class DBContextConfig : DbConfiguration
    {
        public DBContextConfig()
        {
            SetProviderServices(
                SqlCeProviderServices.ProviderInvariantName,
                SqlCeProviderServices.Instance
            );
        }
    }
}
