/*
 * Keeps a local SQL Server Compact database of invoice submissions per order through one LINQ to
 * SQL context shared by the whole process. CreateDB must run first. It picks the folder, archives
 * and deletes an oversized file when all cafe sessions are closed, then opens the singleton and
 * creates the schema if it is absent. The insert, update and query methods go through
 * ExecuteDatabaseOperation, which serializes them under one lock and logs start and finish with
 * the caller's name. It also turns any failure into a generic "Database Error." exception after
 * logging the full chain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.JoFotaraPlugin.Extensions;

// ReSharper disable once CheckNamespace



namespace Resto.Front.Api.JoFotaraPlugin.Sql
{
	public class JofotaraContext : DataContext
	{

		private const long mBytes = 100L;
		private const long maxSizeInBytes = 104927600L;

		private static volatile JofotaraContext _instance;
		private static readonly object _lock = new object();

		private static bool debug;

		/// <summary>
		/// A missing or unreadable file counts as length 0 and is never critical. Only a length
		/// strictly above maxSizeInBytes is critical, so a file of exactly that size passes.
		/// </summary>
		private static bool DbSizeIsCritical(string fname)
		{
			var ret = false;
			var length = 0L;
			try
			{
				length = new FileInfo(fname).Length;
			}
			catch
			{
				// ignored
			}

			if (length > maxSizeInBytes)
			{
				ret = true;
			}

			return ret;
		}

		/// <summary>
		/// Only shows a warning; the archiving itself happens in CreateDB at startup.
		/// </summary>
		public static void CheckDbSize(string fname)
		{
			if (DbSizeIsCritical(fname))
			{
				PluginContext.Operations.AddWarningMessage("Размер базы данных плагина превышает допустимый размер . Для создания архива необходимо закрыть смены на ФР, перезапустить фронт.", PluginHelpers.FrontName, TimeSpan.FromMinutes(3));
			}
		}

		/// <summary>
		/// The file name includes VersionDB, so a new schema version opens a fresh file beside the
		/// old one.
		/// </summary>
		private static readonly string dbName = $"jofotara_{PluginHelpers.VersionDB}.sdf";
		private static MappingSource mappingSource = new AttributeMappingSource();

		public static void CreateDB(Guid? Id, bool _debug, out JofotaraContext instance)
		{
			debug = _debug;
			// With an Id, each Id gets its own subfolder under the plugin data directory; without
			// one, the directory itself is used.
			string folderPath = Id.HasValue ? Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), $"{Id}") : PluginContext.Integration.GetDataStorageDirectoryPath();

			if (!Directory.Exists(folderPath))
				Directory.CreateDirectory(folderPath);
			var fullPath = Path.Combine(folderPath, dbName);
			var need_backup = DbSizeIsCritical(fullPath);
			
			if (need_backup)
			{
				// Archives only when every cafe session is closed; otherwise it warns and carries
				// on with the oversized file.
				if (PluginContext.Operations.IsAllCafeSessionsClosed())
				{
					try
					{
						var zipPath = Path.Combine(folderPath, $"{dbName}.{DateTime.Now:yy.MM.dd.HH.mm.ss}.zip");
						// The zip name carries a timestamp to the second, so repeated archives
						// don't collide. The file is deleted only after the zip is written, and a
						// failure in either step is logged without stopping startup.
						using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create)) archive.CreateEntryFromFile(fullPath, dbName);
						File.Delete(fullPath);
						PluginContext.Log.Info("CreateDB :: old db has been archived to " + zipPath);
						PluginContext.Operations.AddNotificationMessage("DB backup completed .", PluginHelpers.FrontName, TimeSpan.FromSeconds(30));
					}
					catch (Exception ex)
					{
						PluginContext.Log.Error("CreateDB :: Error on create archive.", ex);
					}
				}
				else
				{
					PluginContext.Operations.AddWarningMessage("DB backup failed. Shift is open. Close all shifts and send all unsending data!", PluginHelpers.FrontName, TimeSpan.FromMinutes(3));
				}
			}

			PluginContext.Log.Info("CreateDB :: Database path : " + folderPath);

			// Opens the file read-write, caps it at 2048 (megabytes in SQL Server Compact terms),
			// sets a long default lock timeout and flushes every second.
			var connection = "Persist Security Info = False; Data Source = \"" +
							 fullPath +
							 "\"; File Mode = 'Read Write'; Max Database Size = " +
							 "2048" +
							 "; SSCE:Default Lock Timeout=300000; Flush interval = 1";

			// Once the singleton exists, later calls get it back and the new connection string is
			// ignored, so a second CreateDB with another Id still uses the first database.
			instance = GetInstance(connection);

			try
			{
				// The schema is created from the Orders mapping only when the file is absent, for
				// example after archiving. Any failure surfaces as CannotCreateEntityException
				// carrying only the message.
				if (!_instance.DatabaseExists())
				{
					_instance.CreateDatabase();
					_instance.SubmitChanges();

					PluginContext.Log.Info("Database " + dbName + " v." + PluginHelpers.VersionDB + " not found and created successful.");
				}

				PluginContext.Log.Info("Database found. Connection successful.");
			}
			catch (Exception ex)
			{
				throw new CannotCreateEntityException(ex.Message);
			}
		}

		/// <summary>
		/// Double-checked locking on a volatile field means concurrent first callers construct only
		/// one context.
		/// </summary>
		public static JofotaraContext GetInstance(string connection)
		{
			if (_instance == null)
			{
				lock (_lock)
				{
					if (_instance == null)
						_instance = new JofotaraContext(connection);
				}
			}

			return _instance;
		}

		private object lockShiftControlDBContext = new object();

		public JofotaraContext(string connection) : base(connection, mappingSource) { }
		public JofotaraContext(IDbConnection connection) : base(connection, mappingSource) { }
		public JofotaraContext(string connection, MappingSource mappingSource) : base(connection, mappingSource) { }
		public JofotaraContext(IDbConnection connection, MappingSource mappingSource) : base(connection, mappingSource) { }

		public Table<Orders> Orders => GetTable<Orders>();

		internal void AddRequestBeforeSend(ChequeTask chequeTask)
		{
			ExecuteDatabaseOperation(() =>
			{
				// IsRefund folds cancellations in, so UpdateRequest finds a refund and a
				// cancellation of the same order by the same key. Both flags start false, which
				// makes the row show up in GetNotFinishedOrders.
				_instance.Orders.InsertOnSubmit(new Orders
				{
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
				// Matches the first row with the same OrderId and refund flag whose Completed1 is
				// still false. Finding none changes nothing; a match gets both flags and the
				// current time set together.
				var _request = _instance.Orders
					.FirstOrDefault(x => x.IsRefund == (chequeTask.IsRefund || chequeTask.IsCancellation) && x.OrderId == chequeTask.OrderId && !x.Completed1);

				if (_request == null)
					return;

				_request.DateTime = DateTime.Now;
				_request.Completed1 = true;
				_request.Completed2 = true;

				_instance.SubmitChanges();
			});
		}

		public List<Orders> GetNotFinishedOrders()
		{
			return ExecuteDatabaseOperation(() =>
			{
				// A row counts as unfinished while either flag is false; the rows this class
				// writes always have both flags equal.
				return _instance.Orders
					.Where(o => !o.Completed1 || !o.Completed2).ToList();
			});
		}

		private T ExecuteDatabaseOperation<T>(Func<T> func)
		{
			// Frame 1 is the calling method, for example UpdateRequest, and is used only to label
			// the log lines.
			var currentStackFrame = new StackTrace().GetFrame(1);
			var currentMethodName = currentStackFrame.GetMethod().Name;
			try
			{
				// One lock per context instance serializes access, since a LINQ to SQL DataContext
				// is not safe for concurrent use.
				lock (lockShiftControlDBContext)
				{
					Log.Info($"Sql.{currentMethodName} :: started.");
					var result = func.Invoke();
					Log.Info($"Sql.{currentMethodName} :: finished.");

					return result;
				}
			}
			catch (Exception ex)
			{
				Log.Error($"Sql.{currentMethodName} :: Database operation failed: " + ExceptionMessages(ex));
				// The original exception is not attached here; its details exist only in the log
				// line above.
				throw new Exception("Database Error.");
			}
		}

		private void ExecuteDatabaseOperation(Action action)
		{
			var currentStackFrame = new StackTrace().GetFrame(1);
			var currentMethodName = currentStackFrame.GetMethod().Name;
			try
			{
				lock (lockShiftControlDBContext)
				{
					Log.Info($"Sql.{currentMethodName}  :: started.");
					action.Invoke();
					Log.Info($"Sql.{currentMethodName}  :: finished.");
				}
			}
			catch (Exception ex)
			{
				Log.Error($"Sql.{currentMethodName} :: Database operation failed: " + ExceptionMessages(ex));
				throw new Exception("Database Error.");
			}
		}

		/// <summary>
		/// Recurses down the InnerException chain, appending each inner exception's ToString after
		/// the outer one.
		/// </summary>
		private static string ExceptionMessages(Exception ex)
		{
			return ex.InnerException == null
				? ex.ToString()
				: $"{ex}  {ExceptionMessages(ex.InnerException)}";
		}

		private static ILog Log => PluginContext.Log;
	}

	
	/// <summary>
	/// LINQ to SQL entity for the table. Id is an identity column whose generated value is read
	/// back after insert.
	/// </summary>
	[global::System.Data.Linq.Mapping.TableAttribute()]
	public class Orders : INotifyPropertyChanging, INotifyPropertyChanged
	{

		/// <summary>
		/// One shared args instance with an empty property name, raised before every change.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private int _Id;

		private System.Nullable<DateTime> _DateTime;

		private Guid _OrderId;

		private bool _IsRefund;

		private Binary _Data;

		private Binary _ChequeTask;

		private bool _Completed1;

		private bool _Completed2;

		public Orders()
		{
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Id", AutoSync = global::System.Data.Linq.Mapping.AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
		public int Id
		{
			get
			{
				return this._Id;
			}
			set
			{
				// Setters raise events only when the value actually differs, which lets the
				// DataContext record the row as modified; every property follows this pattern.
				if ((this._Id != value))
				{
					this.SendPropertyChanging();
					this._Id = value;
					this.SendPropertyChanged("Id");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_DateTime", DbType = "DateTime")]
		public System.Nullable<DateTime> DateTime
		{
			get
			{
				return this._DateTime;
			}
			set
			{
				if ((this._DateTime != value))
				{
					this.SendPropertyChanging();
					this._DateTime = value;
					this.SendPropertyChanged("DateTime");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_OrderId", DbType = "UniqueIdentifier NOT NULL")]
		public Guid OrderId
		{
			get
			{
				return this._OrderId;
			}
			set
			{
				if ((this._OrderId != value))
				{
					this.SendPropertyChanging();
					this._OrderId = value;
					this.SendPropertyChanged("OrderId");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_IsRefund", DbType = "Bit NOT NULL")]
		public bool IsRefund
		{
			get
			{
				return this._IsRefund;
			}
			set
			{
				if ((this._IsRefund != value))
				{
					this.SendPropertyChanging();
					this._IsRefund = value;
					this.SendPropertyChanged("IsRefund");
				}
			}
		}
		

		/// <summary>
		/// Image columns marked UpdateCheck.Never are left out of the optimistic concurrency check
		/// when updates are submitted.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Data", DbType = "Image", CanBeNull = true, UpdateCheck = global::System.Data.Linq.Mapping.UpdateCheck.Never)]
		public Binary Data
		{
			get
			{
				return this._Data;
			}
			set
			{
				if ((this._Data != value))
				{
					this.SendPropertyChanging();
					this._Data = value;
					this.SendPropertyChanged("Data");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_ChequeTask", DbType = "Image", CanBeNull = true, UpdateCheck = global::System.Data.Linq.Mapping.UpdateCheck.Never)]
		public Binary ChequeTask
		{
			get
			{
				return this._ChequeTask;
			}
			set
			{
				if ((this._ChequeTask != value))
				{
					this.SendPropertyChanging();
					this._ChequeTask = value;
					this.SendPropertyChanged("ChequeTask");
				}
			}
		}


		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Completed1", DbType = "Bit NOT NULL")]
		public bool Completed1
		{
			get
			{
				return this._Completed1;
			}
			set
			{
				if ((this._Completed1 != value))
				{
					this.SendPropertyChanging();
					this._Completed1 = value;
					this.SendPropertyChanged("Completed1");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Completed2", DbType = "Bit NOT NULL")]
		public bool Completed2
		{
			get
			{
				return this._Completed2;
			}
			set
			{
				if ((this._Completed2 != value))
				{
					this.SendPropertyChanging();
					this._Completed2 = value;
					this.SendPropertyChanged("Completed2");
				}
			}
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Does nothing when there are no subscribers; the DataContext subscribes to these events
		/// to track changes to attached rows.
		/// </summary>
		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}

		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
