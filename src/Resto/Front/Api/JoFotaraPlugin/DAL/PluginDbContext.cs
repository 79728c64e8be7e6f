/*
 * Opens an Entity Framework context on a SQL Server Compact file and creates the file if it is
 * missing. The file path is built from three parts: the directory returned by
 * PluginContext.Integration.GetDataStorageDirectoryPath, a subfolder named after this assembly,
 * and a file named after the executing assembly with an .sdf extension. The folder path is cached
 * in a static field after the first read. DBContextConfig supplies the provider that this
 * connection string needs.
 */
using System.Data.Entity;
using System.IO;
using System.Reflection;
using Resto.Front.Api.JoFotaraPlugin.DAL.Entities;

namespace Resto.Front.Api.JoFotaraPlugin.DAL
{

    [DbConfigurationType(typeof(DBContextConfig))]
    internal class PluginDbContext : DbContext
    {
        /// <summary>
        /// The placeholder takes the full database file path, and the lock timeout of 300000 is in
        /// milliseconds.
        /// </summary>
        private const string ConnectionStringFormat =
            "Persist Security Info = False; " +
            "Data Source = {0}; " +
            "File Mode = 'Read Write'; " +
            "Max Database Size = 2048; " +
            "SSCE:Default Lock Timeout=300000; " +
            "Flush interval = 1";

        private static string _storageFolderPath;

        private static string ConnectionString => string.Format(ConnectionStringFormat, DatabaseFileFullPath);

        private static string DatabaseFileFullPath => Path.Combine(StorageFolderPath, DbFileName);

        private static string StorageFolderPath
        {
            get
            {
                // The cache is filled only while it is null or empty, so the storage directory is
                // asked for once per process.
                if (string.IsNullOrEmpty(_storageFolderPath))
                    _storageFolderPath = Path.Combine(RootFolderName, SubFolderName);

                // CreateDirectory runs on every read, even with a cached path, so a folder deleted
                // while the process runs is made again before the file is opened.
                Directory.CreateDirectory(_storageFolderPath);
                return _storageFolderPath;
            }
        }

        private static string SubFolderName => typeof(PluginDbContext).Assembly.GetName().Name;

        private static string DbFileName => Assembly.GetExecutingAssembly().GetName().Name + ".sdf";

        private static string RootFolderName => PluginContext.Integration.GetDataStorageDirectoryPath();

        #region Constructors

        /// <summary>
        /// Each new context checks whether the database exists and builds it from the model if the
        /// file is absent.
        /// </summary>
        public PluginDbContext() : base(ConnectionString) => Database.CreateIfNotExists();

        #endregion
    }
}
