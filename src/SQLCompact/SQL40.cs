/*
 * Registers an ADO.NET provider row in the process's loaded "system.data" configuration section,
 * first removing any existing row with the same invariant name, then logs whether this worked.
 * Callers learn the outcome only through the plugin log.
 */
using Resto.Front.Api;

using System;
using System.Configuration;
using System.Data;

namespace SQLCompact
{
    internal static class SQL40
    {
        public static void Initialize()
        {
            const string ProviderInvariantName = @"System.Data.SqlServerCe.3.5";
            const string ProviderFactoryType = @"System.Data.SqlServerCe.SqlCeProviderFactory, System.Data.SqlServerCe, " +
                                               "Version=4.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";

            try
            {
                const string ProviderName = @"Microsoft SQL Server Compact Data Provider 4.0";
                const string ProviderFriendlyName = @".NET Framework Data Provider for Microsoft SQL Server Compact";

                // Retrieve dataset that contains Installed Data Providers
                var dsDbProviders = ConfigurationManager.GetSection(@"system.data") as DataSet;
                // If the section is missing or is not a DataSet, no row is added, yet the success
                // message is still logged.
                if (dsDbProviders != null && dsDbProviders.Tables.Count > 0)
                {
                    var dtDbProviders = dsDbProviders.Tables[0];

                    foreach (DataRow item in dtDbProviders.Rows)
                    {
                        if (item[@"InvariantName"] as string == ProviderInvariantName)
                        {
                            dtDbProviders.Rows.Remove(item);
                            // Leaving the loop right after Remove avoids going on through the Rows
                            // collection after it has been changed.
                            break;
                        }
                    }
                    // The values are positional and go into the table's columns in order.
                    dtDbProviders.Rows.Add(
                        new object[]
                        {
                            ProviderName, ProviderFriendlyName, ProviderInvariantName, ProviderFactoryType
                        });
                }

                PluginContext.Log.Info("Microsoft SQL Server Compact Data Provider 4.0 connected");
            }
            catch (ConstraintException)
            {
                // A ConstraintException from Rows.Add is logged here; any other exception
                // propagates to the caller.
                PluginContext.Log.Info("Microsoft SQL Server Compact Data Provider 4.0 not connected");
            }
        }
    }
}
