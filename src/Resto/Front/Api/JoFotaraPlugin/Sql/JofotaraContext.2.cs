using System;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.JoFotaraPlugin.Sql
{
    /// <summary>
    /// One context per process. The first connection string wins and later calls reuse that
    /// instance.
    /// </summary>
    public class JofotaraContext : DataContext
    {
        //Singleton!!!

        private static volatile JofotaraContext _instance;
        private static readonly object _lock = new object();

        private static readonly string dbName = "jofotara_001.sdf";

        private object lockShiftControlDBContext = new object();
        private object lockShiftControlDBContext1 = new object();

        private static MappingSource mappingSource = new AttributeMappingSource();
        private const long mBytes = 100L;
        private const long maxSizeInBytes = 104927600L;
        private static bool debug;

        /// <summary>
        /// A missing or unreadable file counts as length 0, so it never triggers archiving.
        /// </summary>
        private static bool DbSizeIsCritical(string fname)
        {
            var rv = false;
            long length = 0;
            try
            {
                length = new System.IO.FileInfo(fname)?.Length ?? 0;
            }
            catch
            {
            }

            if (length > maxSizeInBytes)
            {
                rv = true;
            }

            return rv;
        }

        public static void CheckDbSize(string fname)
        {
            if (DbSizeIsCritical(fname))
            {
                PluginContext.Operations.AddWarningMessage("Размер базы данных плагина превышает допустимый размер . Для создания архива необходимо закрыть смены на ФР, перезапустить фронт.", PluginHelpers.FrontName, TimeSpan.FromMinutes(3));
            }
        }

        /// <summary>
        /// If the file is over the size limit, it is archived and deleted before connecting, but
        /// only when all cafe sessions are closed. Otherwise the oversized file stays in use and a
        /// warning is shown.
        /// </summary>
        public static void CreateDB(Guid? Id, bool _debug, ref JofotaraContext instance)
        {
            debug = _debug;
            var dir = Id == null
                ? PluginContext.Integration.GetDataStorageDirectoryPath()
                : Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), $"{Id}");

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var fname = Path.Combine(dir, dbName);
            if (DbSizeIsCritical(fname))
            {
                if (PluginContext.Operations.IsAllCafeSessionsClosed())
                {
                    try
                    {
                        // The timestamp down to the second keeps each archive name distinct.
                        var backupfile = Path.Combine(dir, $"{dbName}.{DateTime.Now:yy.MM.dd.HH.mm.ss}.zip");
                        using (var zip = ZipFile.Open(backupfile, ZipArchiveMode.Create))
                        {
                            zip.CreateEntryFromFile(fname, dbName);
                        }

                        // The delete follows the zip inside the same try, so a failed archive
                        // leaves the database in place.
                        System.IO.File.Delete(fname);
                        PluginContext.Log.Info("CreateDB :: old db has been archived to " + backupfile);
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error("CreateDB :: Error on create archive.", e);
                    }

                    PluginContext.Operations.AddNotificationMessage("DB backup completed .", PluginHelpers.FrontName, TimeSpan.FromSeconds(30));
                }
                else
                {
                    PluginContext.Operations.AddWarningMessage("DB backup failed. Shift is open. Close all shifts and send all unsending data!", PluginHelpers.FrontName, TimeSpan.FromMinutes(3));
                }
            }

            PluginContext.Log.Info("CreateDB :: Database path : " + dir);
            var conn = $"Persist Security Info = False; Data Source = \"{fname}\"; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1";
            // If an instance already exists, this connection string is ignored.
            instance = GetInstance(conn);

            try
            {
                if (!_instance.DatabaseExists())
                {
                    _instance.CreateDatabase();
                    _instance.SubmitChanges();
                    PluginContext.Log.Info("Database " + dbName + $" v.{PluginHelpers.VersionDB} not found and created successful.");
                }

                PluginContext.Log.Info("Database found. Connection successful.");
            }
            catch (Exception e)
            {
                // Any failure to open or create the database surfaces as
                // CannotCreateEntityException with the original message.
                throw new CannotCreateEntityException(e.Message);
            }
        }

        public static JofotaraContext GetInstance(string connection)
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new JofotaraContext(connection);
                    }
                }
            }

            return _instance;
        }

        public JofotaraContext(string connection) : base(connection, mappingSource)
        {
        }

        public JofotaraContext(IDbConnection connection) : base(connection, mappingSource)
        {
        }

        public JofotaraContext(string connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }

        public JofotaraContext(IDbConnection connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }

        public Table<Orders> Orders => GetTable<Orders>();

        /// <summary>
        /// Records the cheque as pending, with both completion flags false, before it is sent.
        /// </summary>
        internal void AddRequestBeforeSend(ChequeTask chequeTask)
        {
            ExecuteDatabaseOperation(() =>
            {
                _instance.Orders.InsertOnSubmit(new Orders {
                    OrderId = chequeTask.OrderId,
                    IsRefund = chequeTask.IsRefund || chequeTask.IsCancellation,
                    ChequeTask = chequeTask.ToJsonBinary(),
                    Completed1 = false,
                    Completed2 = false
                });
                _instance.SubmitChanges();
            });
        }

        internal void UpdateRequest(ChequeTask chequeTask)
        {
            ExecuteDatabaseOperation(() =>
            {
                // Matches only a not-yet-completed row with the same order and the same direction,
                // sale or return. With no match, nothing changes.
                var order = _instance.Orders.FirstOrDefault(x => (x.IsRefund == (chequeTask.IsRefund || chequeTask.IsCancellation)) && (x.OrderId == chequeTask.OrderId) && !x.Completed1);
                if (order == null)
                {
                    return;
                }

                order.DateTime = DateTime.Now;
                order.Completed1 = true;
                order.Completed2 = true;
                _instance.SubmitChanges();
            });
        }

        public System.Collections.Generic.List<Orders> GetNotFinishedOrders()
        {
            // An order stays pending while either completion flag is false.
            return ExecuteDatabaseOperation(() => _instance.Orders.Where(o => (!o.Completed1 || !o.Completed2))?.ToList() ?? new System.Collections.Generic.List<Orders>());
        }


        // сократим запись
        private T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            // Frame 1 is the method that called this helper, so the log names the public
            // operation.
            var caller = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name;

            T result;
            try
            {
                lock (lockShiftControlDBContext)
                {
                    Log.Info($"Sql.{caller} :: started.");
                    result = func();
                    Log.Info($"Sql.{caller} :: finished.");
                }
            }
            catch (Exception e)
            {
                Log.Error($"Sql.{caller} :: Database operation failed: " + ExceptionMessages(e));
                // Callers get only a generic message. The full exception chain is logged.
                throw new Exception("Database Error.");
            }

            return result;
        }

        private void ExecuteDatabaseOperation(Action action)
        {
            var caller = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name;

            try
            {
                lock (lockShiftControlDBContext1)
                {
                    Log.Info($"Sql.{caller}  :: started.");
                    action();
                    Log.Info($"Sql.{caller}  :: finished.");
                }
            }
            catch (Exception e)
            {
                Log.Error($"Sql.{caller} :: Database operation failed: " + ExceptionMessages(e));
                throw new Exception("Database Error.");
            }
        }

        /// <summary>
        /// Appends every inner exception recursively, so the whole chain reaches the log.
        /// </summary>
        private static string ExceptionMessages(Exception ex)
        {
            if (ex.InnerException == null)
                return ex.ToString();

            return ex.ToString() + "  " + ExceptionMessages(ex.InnerException);
        }

        private static ILog Log => PluginContext.Log;
    }
}
