/*
 * Stores atoms (an id with a byte array) in one SQLite database file and records in a link table
 * which volume each atom belongs to, serving write, read, list, move and delete calls for
 * INordelinAdapter. Create or Initialize must run first to set the tier and the file path. Connect
 * then creates the file if it is absent and sets the connected flag, which every data operation
 * checks before it touches the database. Writes use a pooled writable connection inside an
 * immediate transaction that is either committed or rolled back, and reads use a read-only pooled
 * connection. Every setting of the connected state raises the shared connectivity event.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Nordelin.Core.EventLog;
using Nordelin.Core.Adapters.Models;
using Nordelin.Core.Config;
using Nordelin.Core.Config.Models;
using Nordelin.Core.Engine.Storage;
using Nordelin.Core.SQLite;
using Nordelin.Core.Util;

namespace Nordelin.Core.Adapters.LocalStorage
{
    /// <summary>
    /// Holds no open handle of its own: each operation fetches a connection from
    /// DatabaseConnectionPool by file path, so the path and the connected flag are the only
    /// per-instance state the operations use.
    /// </summary>
    public class SQLiteAdapter : INordelinAdapter
    {
        // Adapter config keys
        /// <summary>
        /// The path that this SQLite adapter represents.
        /// </summary>
        public const string KEY_PATH = "path";

        #region Fields
        /// <summary>
        /// Database file location, taken from the device settings under KEY_PATH; Connect creates
        /// it and every pooled connection is requested by it.
        /// </summary>
        private string _heliumFilePath;
        /// <summary>
        /// Volatile so that a thread calling IsConnected or a data operation reads the latest value
        /// written by Connect or Disconnect on another thread.
        /// </summary>
        private volatile bool _isConnected;
        /// <summary>
        /// Raised by SetConnectedState on every connect or disconnect, with this adapter as the
        /// event argument.
        /// </summary>
        private AsyncEvent _adapterConnectivityEvent;
        private AdapterConfig _adapterConfig;
        #endregion   
             
        /// <summary>
        /// The tier is checked before any field is set, but the path check comes after the event
        /// and config are stored, so a missing path throws on an instance whose config is already
        /// set; Create catches either throw and returns null instead.
        /// </summary>
        public void Initialize(AsyncEvent connectivityEvent, AdapterConfig adapterConfig)
        {
            if (adapterConfig.Tier < StorageTier.Tier1)
            {
                throw new ArgumentException("tier cannot be less than 1");
            }

            _adapterConnectivityEvent = connectivityEvent;
            _adapterConfig = adapterConfig;

            if (!adapterConfig.DeviceSettings.ContainsKey(KEY_PATH))
            {
                throw new ArgumentException("missing KEY_PATH in device settings");
            }

            SetHeliumFilePath(adapterConfig.DeviceSettings[KEY_PATH]);
        }

        public int GetTier()
        {
            return _adapterConfig.Tier;
        }

        public bool IsConnected()
        {
            return _isConnected;
        }

        /// <summary>
        /// If the file cannot be created, the second existence check returns false, the flag
        /// becomes false and the caller gets Disconnected rather than an exception.
        /// </summary>
        public AdapterStatus Connect()
        {
            if (!System.IO.File.Exists(_heliumFilePath))
            {
                HeliumFile.Create(_heliumFilePath);
            }

            // Uses the file's existence after the create attempt, so an already present file
            // connects with no other validation.
            SetConnectedState(System.IO.File.Exists(_heliumFilePath));

            return (IsConnected()) ? 
                AdapterStatus.Success : AdapterStatus.Disconnected;
        }

        /// <summary>
        /// Always reports Success and still raises the connectivity event, even if the adapter was
        /// never connected.
        /// </summary>
        public AdapterStatus Disconnect()
        {
            SetConnectedState(false);
            return AdapterStatus.Success;
        }

        /// <summary>
        /// Deletes only the volume-to-atom link row; the data row in the atoms table is left in
        /// place, so ReadAtom through this volume then returns NotFound.
        /// </summary>
        public AdapterStatus RemoveAtom(string volumeId, string atomId)
        {
            if (!_isConnected)
            {
                return AdapterStatus.Disconnected;
            }

            AdapterStatus result;
            var db = BeginTransaction();

            try
            {
                IntPtr stmt;

                stmt = db.PrepareStatement("delete from volumes_atoms where volume_id = ? and atom_id = ?");
                SQLiteBase.BindText(stmt, 1, volumeId);
                SQLiteBase.BindText(stmt, 2, atomId);
                db.ExecuteNonQueryPreparedStatement(stmt);

                // Commit comes only after the delete succeeds; any throw before it goes to the
                // catch, which rolls back so the write connection is not left mid-transaction.
                EndTransaction(db);

                result = AdapterStatus.Success;
            }
            catch (Exception ex)
            {
                RollbackTransaction(db);
                HeliumEventLog.Instance.Error(ex.ToString());
                result = AdapterStatus.OperationFailed;
            }

            return result;
        }

        public Dictionary<string, string> DescribeAdapter()
        {
            Dictionary<string, string> description = new Dictionary<string, string>();

            description["Db path"] = _adapterConfig.DeviceSettings[KEY_PATH];

            return description;
        }

        public AdapterConfig GetConfig()
        {
            return _adapterConfig;
        }

        /// <summary>
        /// Removes every link row for the volume in one statement; deleting zero rows for an
        /// unknown volume still returns Success.
        /// </summary>
        public AdapterStatus DestroyVolume(string volumeId)
        {
            if (!_isConnected)
            {
                return AdapterStatus.Disconnected;
            }

            AdapterStatus result;
            var db = BeginTransaction();

            try
            {
                var stmt = db.PrepareStatement("delete from volumes_atoms where volume_id = ?");
                SQLiteBase.BindText(stmt, 1, volumeId);
                db.ExecuteNonQueryPreparedStatement(stmt);

                EndTransaction(db);

                result = AdapterStatus.Success;
            }
            catch (Exception ex)
            {
                RollbackTransaction(db);
                HeliumEventLog.Instance.Error(ex.ToString());
                result = AdapterStatus.OperationFailed;
            }

            return result;
        }

        public AdapterStatus DescribeVolumes(out string[] volumeIds)
        {
            if (!_isConnected)
            {
                volumeIds = new string[0];
                return AdapterStatus.Disconnected;
            }

            DataTable table;
            var db = GetReadOnlyDb();

            try
            {
                // DISTINCT makes each volume id appear once, however many atoms link to it.
                var stmt = db.PrepareStatement("select DISTINCT volume_id from volumes_atoms");
                table = SQLiteBase.ExecuteQueryPreparedStatement(stmt);
            } catch(Exception ex)
            {
                HeliumEventLog.Instance.Error(ex.ToString());
                // A query failure yields a null array, whereas a disconnected adapter yields an
                // empty one, so callers should check the status first.
                volumeIds = null;
                return AdapterStatus.OperationFailed;
            }

            if (table == null)
            {
                volumeIds = new string[0];
            }
            else
            {
                volumeIds = new string[table.Rows.Count];
                for (int i = 0; i < volumeIds.Length; ++i)
                {
                    volumeIds[i] = (string)table.Rows[i]["volume_id"];
                }
            }

            return AdapterStatus.Success;
        }

        /// <summary>
        /// Describe all of the atoms in the given volume.
        /// </summary>
        /// <param name="volumeId">which volume to describe</param>
        /// <param name="descriptions">out the descriptions</param>
        /// <returns>success state of the operation</returns>
        public AdapterStatus Describe(string volumeId, out AtomDescription[] descriptions)
        {
            // Each atom id linked to the volume becomes one AtomDescription built from the id
            // alone; an unknown volume gives an empty array with Success.
            if (!_isConnected)
            {
                descriptions = new AtomDescription[0];
                return AdapterStatus.Disconnected;
            }

            AdapterStatus result;
            var db = GetReadOnlyDb();

            try
            {
                var stmt = db.PrepareStatement("select atom_id from volumes_atoms where volume_id = ?");
                SQLiteBase.BindText(stmt, 1, volumeId);

                DataTable table = SQLiteBase.ExecuteQueryPreparedStatement(stmt);

                if (table == null)
                {
                    descriptions = new AtomDescription[0];
                }
                else
                {
                    descriptions = new AtomDescription[table.Rows.Count];
                    for (int i = 0; i < descriptions.Length; ++i)
                    {
                        descriptions[i] = new AtomDescription(GetAtomId(table.Rows[i]));
                    }
                }

                result = AdapterStatus.Success;
            } catch(Exception ex)
            {
                HeliumEventLog.Instance.Error(ex.ToString());
                result = AdapterStatus.OperationFailed;
                descriptions = new AtomDescription[0];
            }

            return result;
        }

        public AdapterStatus ReadAtom(string volumeId, string atomId, out byte[] atomData)
        {
            if(!_isConnected)
            {
                atomData = null;
                return AdapterStatus.Disconnected;
            }

            AdapterStatus result;
            var db = GetReadOnlyDb();

            try
            {
                // The subquery limits the lookup to atoms linked to this volume, so an atom stored
                // under volume "a" is not found when read through volume "b".
                var stmt = db.PrepareStatement("select * from atoms where atom_id in (select atom_id from volumes_atoms where volume_id = ? and atom_id = ?)");
                SQLiteBase.BindText(stmt, 1, volumeId);
                SQLiteBase.BindText(stmt, 2, atomId);

                DataTable table = SQLiteBase.ExecuteQueryPreparedStatement(stmt);
                // A null table means no row matched and yields NotFound; a table with rows is
                // read from its first row only.
                atomData = (table == null) ? null : GetData(table.Rows[0]);
                result = (atomData == null) ? AdapterStatus.NotFound : AdapterStatus.Success;
            }
            catch (Exception ex)
            {
                HeliumEventLog.Instance.Error(ex.ToString());
                result = AdapterStatus.OperationFailed;
                atomData = null;
            }

            return result;
        }

        /// <summary>
        /// Inserts the data row and then the link row in one transaction; if either insert throws,
        /// the rollback undoes both, so no atom is left without a link or a link without data.
        /// </summary>
        public AdapterStatus WriteAtom(string volumeId, string atomId, byte[] atomData)
        {
            if (!_isConnected)
            {
                return AdapterStatus.Disconnected;
            }

            AdapterStatus result;
            var db = BeginTransaction();

            try
            {
                var stmt = db.PrepareStatement("insert into atoms values (?,?)");
                SQLiteBase.BindText(stmt, 1, atomId);
                SQLiteBase.BindBlob(stmt, 2, atomData);
                db.ExecuteNonQueryPreparedStatement(stmt);
                SQLiteBase.ResetPreparedStatement(stmt);

                stmt = db.PrepareStatement("insert into volumes_atoms values (?,?)");
                SQLiteBase.BindText(stmt, 1, volumeId);
                SQLiteBase.BindText(stmt, 2, atomId);
                db.ExecuteNonQueryPreparedStatement(stmt);
                SQLiteBase.ResetPreparedStatement(stmt);

                EndTransaction(db);

                result = AdapterStatus.Success;
            }
            catch (Exception)
            {
                RollbackTransaction(db);
                result = AdapterStatus.OperationFailed;
            }

            return result;
        }

        /// <summary>
        /// Relinks every atom of the source volume to the destination and renames the volume row;
        /// both updates share one transaction, so a failure in the second rolls back the first.
        /// </summary>
        public AdapterStatus MoveAtoms(string srcVolumeId, string destVolumeId)
        {
            if(!_isConnected)
            {
                return AdapterStatus.Disconnected;
            }

            AdapterStatus result;
            var db = BeginTransaction();

            try
            {
                var stmt = db.PrepareStatement("update volumes_atoms set volume_id = ? where volume_id = ?");
                SQLiteBase.BindText(stmt, 1, destVolumeId);
                SQLiteBase.BindText(stmt, 2, srcVolumeId);
                db.ExecuteNonQueryPreparedStatement(stmt);

                // Example: moving "a" to "b" first turns every link row with volume_id "a" into
                // "b", then renames the volumes row "a" to "b".
                stmt = db.PrepareStatement("update volumes set id = ? where id = ?");
                SQLiteBase.BindText(stmt, 1, destVolumeId);
                SQLiteBase.BindText(stmt, 2, srcVolumeId);
                db.ExecuteNonQueryPreparedStatement(stmt);

                EndTransaction(db);

                result = AdapterStatus.Success;
            }
            catch (Exception)
            {
                RollbackTransaction(db);
                result = AdapterStatus.OperationFailed;
            }

            return result;
        }


        #region Private



        private void SetHeliumFilePath(string path)
        {
            this._heliumFilePath = path;
        }

        /// <summary>
        /// The flag is written before the event fires, so a handler that calls IsConnected on this
        /// adapter sees the new state.
        /// </summary>
        private void SetConnectedState(bool isConnected)
        {
            _isConnected = isConnected;

            _adapterConnectivityEvent.OnEvent(new StoragePool.AdapterConnectivityEventArgs(this));
        }

        /// <summary>
        /// Factory that turns an Initialize failure into a logged error and a null result, so
        /// callers test for null rather than catch.
        /// </summary>
        public static SQLiteAdapter Create(AsyncEvent connectivityEvent, AdapterConfig adapterConfig)
        {
            SQLiteAdapter adapter;

            try
            {
                adapter = new SQLiteAdapter();
                adapter.Initialize(connectivityEvent, adapterConfig);
            } catch (Exception ex)
            {
                HeliumEventLog.Instance.Error(ex.ToString());
                adapter = null;
            }

            return adapter;
        }

        #region SQLite



        /// <summary>
        /// Get a read only DB instance
        /// </summary>
        /// <returns></returns>
        private SQLiteBase GetReadOnlyDb()
        {
            // The second argument asks the pool for a read-only connection; no transaction is
            // begun for reads.
            return DatabaseConnectionPool.GetConnection(_heliumFilePath, true);
        }

        /// <summary>
        /// Get a writable DB instance and start a transaction
        /// </summary>
        /// <returns></returns>
        private SQLiteBase BeginTransaction()
        {
            SQLiteBase db = DatabaseConnectionPool.GetConnection(_heliumFilePath);
            // An immediate transaction takes the write lock at once, so concurrent writers wait
            // here rather than fail partway through the statements.
            db.BeginTransactionImmediate();
            return db;
        }

        /// <summary>
        /// End a transaction and return the DB to the connection pool.
        /// </summary>
        /// <param name="db"></param>
        private static void EndTransaction(SQLiteBase db)
        {
            db.EndTransaction();
        }

        /// <summary>
        /// Rollback a transaction and return the DB to the connection pool
        /// </summary>
        /// <param name="db"></param>
        private static void RollbackTransaction(SQLiteBase db)
        {
            db.RollbackTransaction();
        }



        #endregion
      


        #region Columns

        /// <summary>
        /// Both casts throw if the column is missing or holds another type, and the calling
        /// operation's catch turns that into OperationFailed.
        /// </summary>
        private static string     GetAtomId(DataRow row)      { return (string)row["atom_id"]; }
        private static byte[]     GetData(DataRow row)        { return (byte[])row["data"]; }

        #endregion

        #endregion
    }
}
