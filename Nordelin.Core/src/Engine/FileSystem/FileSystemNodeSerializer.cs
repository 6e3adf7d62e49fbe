using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Nordelin.Core.SQLite;
using Nordelin.Core.Engine.FileSystem.Models;
using Nordelin.Core.Engine.ObjectStore;

namespace Nordelin.Core.Engine.FileSystem
{
    /// <summary>
    /// Reads and writes the fs_cache table of one SQLite file, either directly through pooled
    /// connections or, between BeginBatchTransaction and End/RollbackBatchTransaction, through a
    /// private in-memory copy.
    /// </summary>
    public class FileSystemNodeSerializer
    {
        #region Static members

        //this is a local lock for synchronization/multithreaded usage of the database
        //this object is just to sync access in process (incase model graph and fileSystem Graph are both accessing the undo db file at the same time
        //and so in essense is actually separate from a process level lock. There probably won't be an issue with the FileSystem Graph model in this regard
        static readonly ReaderWriterLock _rwl = new ReaderWriterLock(); 

        #endregion

        /// <summary>
        /// Both lookups filter on node_type, so a file and a directory row with the same id or name
        /// never match each other's query.
        /// </summary>
        private const string _query_by_object_id = "select * from fs_cache where object_id = ? AND node_type = ?";
        private const string _query_by_parent_id_and_name = "select * from fs_cache where parent_id = ? AND name = ? AND node_type = ?";
        /// <summary>
        /// Positional insert with seven values; the bind order in the upsert methods must match the
        /// fs_cache column order exactly.
        /// </summary>
        private const string _node_insert = "insert into fs_cache values (?,?,?,?,?,?,?)";
        private string _databaseName { get; set; }
        private readonly IObjectStore _objectStore = null;

        //database variables for batch process (i.e. load graph)
        private SQLiteBase _batchDb = null;

        public FileSystemNodeSerializer(string databaseName, IObjectStore objectStore)
        {
            _databaseName = databaseName;
            _objectStore = objectStore;
        }

        #region Enum Helpers

        private static FileNodeLocalState GetNodeLocalState(DataRow row)
        {
            // SQLite returns integers as Int64, so the boxed value must be unboxed as Int64 before
            // narrowing to int and the enum.
            return (FileNodeLocalState)(int)(Int64)row["local_state"];
        }

        private static FileNodeCloudHealth GetNodeCloudHealth(DataRow row)
        {
            return (FileNodeCloudHealth)(int)(Int64)row["cloud_health"];
        }

        private static GraphNodeTypes GetNodeType(DataRow row)
        {
            return (GraphNodeTypes)(int)(Int64)row["node_type"];
        }
        #endregion


        #region Property access helpers
        private static string GetObjectId(DataRow row)
        {
            // A NULL object id reads as null.
            return row["object_id"] as string;
        }

        private static string GetParentId(DataRow row)
        {
            return (string)row["parent_id"];
        }

        private static string GetName(DataRow row)
        {
            return (string)row["name"];
        }

        private static DateTime GetLastWriteTime(DataRow row)
        {
                // Stored as DateTime.ToBinary, which keeps the Kind along with the ticks;
                // FromBinary restores both.
                return DateTime.FromBinary((Int64)row["last_write_time"]);
        }
        #endregion


        #region Batch DB Access

        //public mechanism for loading file node info from the db
        public void BeginBatchTransaction()
        {
            // The writer lock is held for the whole batch, from here until End or
            // RollbackBatchTransaction, blocking every other reader and writer in this process.
            _rwl.AcquireWriterLock(Timeout.Infinite);

            try
            {
                //create a temporary in-memory datbase
                _batchDb = new SQLiteBase(":memory:");

                //attach the loadfrom file db to memory db instance
                var attachHandle = _batchDb.PrepareStatement("ATTACH DATABASE ? as loadfrom");
                // The file path is bound as a parameter, so paths containing quotes need no escaping.
                SQLiteBase.BindText(attachHandle, 1, _databaseName);
                _batchDb.ExecuteNonQueryPreparedStatement(attachHandle);

                //load existing data into memory db
                _batchDb.ExecuteNonQuery("CREATE TABLE fs_cache as SELECT * from loadfrom.fs_cache");
            }
            catch (Exception)
            {
                // A batch that cannot start closes its copy and releases the writer lock.
                if (_batchDb != null) _batchDb.Dispose();
                _batchDb = null;
                _rwl.ReleaseWriterLock();
                throw;
            }
        }

        /// <summary>
        /// Replaces the whole file table with the in-memory copy; both statements run on the
        /// attached file, so only changes made through the batch survive.
        /// </summary>
        public void EndBatchTransaction()
        {
            //clear loadFrom database
            _batchDb.ExecuteNonQuery("delete from loadfrom.fs_cache");

            //insert new data into the loadFrom database
            _batchDb.ExecuteNonQuery("insert into loadfrom.fs_cache select * from fs_cache ORDER BY parent_id");
            
            //dispose the in-memory database
            _batchDb.Dispose();
            _batchDb = null;

            // Released only after the copy back and dispose; an exception in the steps above
            // leaves the writer lock held.
            _rwl.ReleaseWriterLock();
       
        }

        /// <summary>
        /// Discards the in-memory copy without touching the attached file, then releases the writer
        /// lock taken in BeginBatchTransaction.
        /// </summary>
        public void RollbackBatchTransaction()
        {
            // Each write of the batch ends its own transaction, so usually none is open here, and
            // a ROLLBACK without one fails.
            if (_batchDb.RefCount > 0) _batchDb.RollbackTransaction();
            _batchDb.Dispose();
            _batchDb = null;
            _rwl.ReleaseWriterLock();
        }

        #endregion

        private SQLiteBase GetReadOnlyDb()
        {
            // Every reader lock taken here must be paired with one EndReadonlyAccess call, which
            // the callers do in a finally block.
            _rwl.AcquireReaderLock(Timeout.Infinite);

            // During a batch only its own thread gets here (it holds the writer lock), and it reads
            // the batch copy with its changes.
            if (_batchDb != null) return _batchDb;

            //note: the connection pool returns an item in a non read-only mode so that writes by this process are immediately visible to 
            // subsequent reads from this connection
            return DatabaseConnectionPool.GetConnection(_databaseName, true);
        }
        
        //releases the reader lock taken in GetReadOnlyDb
        static void EndReadonlyAccess(SQLiteBase db)
        {
            _rwl.ReleaseReaderLock();
        }


        #region Transaction Helpers

        /// <summary>
        /// The reader lock is taken first, so another thread waits while a batch holds the writer
        /// lock; the batch's own thread gets it at once. Outside a batch a reader lock is enough
        /// because the lock only separates batch work from everything else.
        /// </summary>
        private SQLiteBase BeginTransaction()
        {
            // Released in EndTransaction or RollbackTransaction.
            _rwl.AcquireReaderLock(Timeout.Infinite);

            //if not batch transaction then get the database from the pool
            if (_batchDb != null)
            {
                _batchDb.BeginTransaction();
                return _batchDb;
            }

            //regular transacation, make sure read/write is set, e.g. returned when read-only request is false
            var db = DatabaseConnectionPool.GetConnection(_databaseName);
  
            db.BeginTransaction();

            return db;
        }


        private void EndTransaction(SQLiteBase db)
        {
            // In batch mode only the inner transaction ends; the writer lock stays held until the
            // batch ends.
            if(_batchDb != null)
            {
                 _batchDb.EndTransaction();
                _rwl.ReleaseReaderLock();
                return;
           }

            db.EndTransaction();

            // Released after the commit so a batch cannot start while this transaction is still
            // open.
            _rwl.ReleaseReaderLock();
        }

        private void RollbackTransaction(SQLiteBase db)
        {
            if(_batchDb != null)
            {
                _batchDb.RollbackTransaction();
                _rwl.ReleaseReaderLock();
                return;
            }

            db.RollbackTransaction();

            // Same lock pairing as EndTransaction; the rollback happens first.
            _rwl.ReleaseReaderLock();
        }
        #endregion

        ///<summary>
        ///   This is called on first-time setup. This clears the fs_cache table.
        /// </summary>
        public void Initialize()
        {
            var db = BeginTransaction();

            try
            {
                db.ExecuteNonQuery("delete from fs_cache");
                EndTransaction(db);
            }
            catch (Exception)
            {
                RollbackTransaction(db);
                throw;
            }
        }

        /// <summary>
        /// Get single file node. If node is not a File, function returns null. 
        /// </summary>
        public FileNodeInfo GetFileNodeInfo(string parentId, string fileName)
        {
            FileNodeInfo info = null;

            var db = GetReadOnlyDb();

            try
            {
                var handle = db.PrepareStatement(_query_by_parent_id_and_name);
                SQLiteBase.BindText(handle, 1, parentId);
                SQLiteBase.BindText(handle, 2, fileName);
                SQLiteBase.BindInteger(handle, 3, (int)GraphNodeTypes.FileNode);
                
                var dataTable = SQLiteBase.ExecuteQueryPreparedStatement(handle);
                // A non-null table is assumed to hold at least one row; only the first row is used
                // if several match.
                if (dataTable != null)
                {
                    // Can throw if the row's object id has no stored file node.
                    info = CreateFileNodeInfo(dataTable.Rows[0]);
                }
            }

            finally
            {
                EndReadonlyAccess(db);
            }

            
            return info;
        }

        /// <summary>
        /// Get single file node. If node is not a File, function returns null. 
        /// </summary>
        public FileNodeInfo GetFileNodeInfo(string objectId)
        {
            FileNodeInfo info = null;

            var db = GetReadOnlyDb();

            try
            {
                var handle = db.PrepareStatement(_query_by_object_id);
                SQLiteBase.BindText(handle, 1, objectId);
                SQLiteBase.BindInteger(handle, 2, (int)GraphNodeTypes.FileNode);
                
                var dataTable = SQLiteBase.ExecuteQueryPreparedStatement(handle);
                if (dataTable != null)
                {
                    info = CreateFileNodeInfo(dataTable.Rows[0]);
                }
            }

            finally
            {
                EndReadonlyAccess(db);
            }

            
            return info;
        }

        /// <summary>
        /// Get single directory node. If node is not a Directory, function returns null. 
        /// </summary>
        public DirectoryNodeInfo GetDirectoryNodeInfo(string parentId, string dirName)
        {
            DirectoryNodeInfo info = null;

            var db = GetReadOnlyDb();

            try
            {
                var handle = db.PrepareStatement(_query_by_parent_id_and_name);
                SQLiteBase.BindText(handle, 1, parentId);
                SQLiteBase.BindText(handle, 2, dirName);
                SQLiteBase.BindInteger(handle, 3, (int)GraphNodeTypes.DirectoryNode);
                
                var dataTable = SQLiteBase.ExecuteQueryPreparedStatement(handle);
                if (dataTable != null)
                {
                    info = CreateDirectoryNodeInfo(dataTable.Rows[0]);
                }
            }

            finally
            {
                EndReadonlyAccess(db);
            }

            
            return info;
        }


        /// <summary>
        /// Get single directory node. If node is not a Directory, function returns null. 
        /// </summary>
        public DirectoryNodeInfo GetDirectoryNodeInfo(string objectId)
        {
            DirectoryNodeInfo info = null;

            var db = GetReadOnlyDb();

            try
            {
                var handle = db.PrepareStatement(_query_by_object_id);
                SQLiteBase.BindText(handle, 1, objectId);
                SQLiteBase.BindInteger(handle, 2, (int)GraphNodeTypes.DirectoryNode);
                
                var dataTable = SQLiteBase.ExecuteQueryPreparedStatement(handle);
                if (dataTable != null)
                {
                    info = CreateDirectoryNodeInfo(dataTable.Rows[0]);
                }
            }
            finally
            {   
                EndReadonlyAccess(db);
            }

            return info;
        }

        public void GetDirectoryNodeChildren(string parentId, bool ignoreDeleted,
                                             out List<FileNodeInfo> fileList,
                                             out Dictionary<string, FileNodeInfo> fileHash,
                                             out List<DirectoryNodeInfo> subDirList, 
                                             out Dictionary<string, DirectoryNodeInfo> subDirHash)
        {
            // Rows are read while the lock is held, but converted after its release, so
            // CreateFileNodeInfo's object store loads happen outside the lock.
            DataTable dataTable = null;
            
            var db = GetReadOnlyDb();
            
            try
            {
                // No node_type filter here; the switch below sorts rows, and rows of any other
                // type are skipped.
                var statement = db.PrepareStatement("select * from fs_cache where parent_id = ?");
                SQLiteBase.BindText(statement, 1, parentId);
                
                dataTable = SQLiteBase.ExecuteQueryPreparedStatement(statement);
            }
            finally
            {
                EndReadonlyAccess(db);
            }

            fileList = new List<FileNodeInfo>();
            fileHash = new Dictionary<string, FileNodeInfo>();
            subDirList = new List<DirectoryNodeInfo>();
            subDirHash = new Dictionary<string, DirectoryNodeInfo>();


            if (dataTable != null)
            {
                FileNodeInfo fileInfo;
                DirectoryNodeInfo subDirInfo;
                
                foreach (DataRow row in dataTable.Rows)
                {
                    switch (GetNodeType(row))
                    {
                        case GraphNodeTypes.FileNode:
                            fileInfo = CreateFileNodeInfo(row);

                            //this is a local check for IsDeleted. It will already be added/updated to the graph, we're just filtering it out locally
                            if (!ignoreDeleted || (fileInfo.IsDeleted == false))
                            {
                                fileList.Add(fileInfo);
                                // Keyed by name; if two children share a name, the hash keeps the
                                // last one but the list keeps both.
                                fileHash[fileInfo.Name] = fileInfo;
                            }

                            break;
                        case GraphNodeTypes.DirectoryNode:
                            subDirInfo = CreateDirectoryNodeInfo(row);

                            //this is a local check for IsDeleted. It will already be added/updated to the graph, we're just filtering it out locally
                            if (!ignoreDeleted || (subDirInfo.IsDeleted == false))
                            {                                
                                subDirList.Add(subDirInfo);
                                subDirHash[subDirInfo.Name] = subDirInfo;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Rows with a null or empty object id get no FileNode; any other id must resolve in the
        /// object store or this throws.
        /// </summary>
        private FileNodeInfo CreateFileNodeInfo(DataRow row)
        {

            var fileInfo = new FileNodeInfo
            {
                ParentId = GetParentId(row),
                ObjectId = GetObjectId(row),
                Name = GetName(row),
                LocalState = GetNodeLocalState(row),
                CloudHealth = GetNodeCloudHealth(row),
                LastWriteTime = GetLastWriteTime(row)
            };

            if(!string.IsNullOrEmpty(fileInfo.ObjectId))
            {
                fileInfo.FileNode = _objectStore.LoadFileNode(fileInfo.ObjectId);

                if(fileInfo.FileNode == null)
                {
                    throw new HeliumException(string.Format("file node object not found: {0}", fileInfo.ObjectId));
                }
            }

            return fileInfo;
        }


        private static DirectoryNodeInfo CreateDirectoryNodeInfo(DataRow row)
        {

            return new DirectoryNodeInfo
            {
                ParentId = GetParentId(row),
                ObjectId = GetObjectId(row),
                Name = GetName(row),
                LocalState = GetNodeLocalState(row),
                CloudHealth = GetNodeCloudHealth(row),
                LastWriteTime = GetLastWriteTime(row)
            };
        }

        /// <summary>
        /// Remove the file/directory from the fs_cache
        /// </summary>
        /// <param name="objectId"></param>
        public void DeleteNode(string objectId)
        {
            var db = BeginTransaction();

            try
            {
                //remove from db
                var removeContentHandle = db.PrepareStatement("delete from fs_cache where object_id = ?");
                SQLiteBase.BindText(removeContentHandle, 1, objectId);
                db.ExecuteNonQueryPreparedStatement(removeContentHandle);

                EndTransaction(db);
            }
            catch (Exception)
            {
                RollbackTransaction(db);
                throw;
            }
        }

        /// <summary>
        /// Moves only direct children; deeper descendants keep their parent links, which already
        /// point into the moved subtree.
        /// </summary>
        public void MoveChildren(string prevParentId, string newParentId)
        {
            var db = BeginTransaction();

            try
            {
                //reassign children to the new parent in db
                var moveChildrenHandle = db.PrepareStatement("update fs_cache set parent_id = ? where parent_id = ?");
                SQLiteBase.BindText(moveChildrenHandle, 1, newParentId);
                SQLiteBase.BindText(moveChildrenHandle, 2, prevParentId);
                db.ExecuteNonQueryPreparedStatement(moveChildrenHandle);

                EndTransaction(db);
            }
            catch (Exception)
            {
                RollbackTransaction(db);
                throw;
            }
        }

        #region Node Update

        /// <summary>
        /// Types other than file or directory are ignored silently.
        /// </summary>
        public void UpdateNode(FileSystemNodeInfoBase info)
        {
            if (info is FileNodeInfo)
            {
                UpdateFileNode(info as FileNodeInfo);
                return;
            }

            if (info is DirectoryNodeInfo)
            {
                UpdateDirectoryNode(info as DirectoryNodeInfo);
            }
        }

        public void UpdateFileNode(FileNodeInfo fileNodeInfo)
        {
            var db = BeginTransaction();

            try
            {
                UpsertFileNode(db, fileNodeInfo);
                EndTransaction(db);
            }
            catch (Exception)
            {
                RollbackTransaction(db);
                throw;
            }
        }

        public void UpdateDirectoryNode(DirectoryNodeInfo directoryNodeInfo)
        {
            var db = BeginTransaction();

            try
            {
                UpsertDirectoryNode(db, directoryNodeInfo);
                EndTransaction(db);
            }
            catch (Exception)
            {
                RollbackTransaction(db);
                throw;
            }
        }

        #endregion


        #region Node Insert

        /// <summary>
        /// Despite the name, this is a plain insert, so whether an existing row is replaced depends
        /// on the fs_cache table's constraints.
        /// </summary>
        private static void UpsertFileNode(SQLiteBase db, FileNodeInfo fileNodeInfo)
        {
            var statement = db.PrepareStatement(_node_insert);
            SQLiteBase.BindText(statement, 1, fileNodeInfo.ParentId);
            
            // Files may not have an object id yet; an empty id is stored as NULL, not as an empty
            // string.
            if (string.IsNullOrEmpty(fileNodeInfo.ObjectId))
            {
                SQLiteBase.BindNull(statement, 2);
            }
            else
            {
                SQLiteBase.BindText(statement, 2, fileNodeInfo.ObjectId);    
            }
            
            SQLiteBase.BindText(statement, 3, fileNodeInfo.Name);
            SQLiteBase.BindInteger(statement, 4, (int)GraphNodeTypes.FileNode);
            SQLiteBase.BindInteger(statement, 5, (int)fileNodeInfo.LocalState);
            SQLiteBase.BindInteger(statement, 6, (int)fileNodeInfo.CloudHealth);
            SQLiteBase.BindLong(statement, 7, fileNodeInfo.LastWriteTime.ToBinary());
            
            db.ExecuteNonQueryPreparedStatement(statement);
        }

        private static void UpsertDirectoryNode(SQLiteBase db, DirectoryNodeInfo dirNodeInfo)
        {
            var statement = db.PrepareStatement(_node_insert);
            SQLiteBase.BindText(statement, 1, dirNodeInfo.ParentId);
            // Directories always bind their id as text, with no NULL handling.
            SQLiteBase.BindText(statement, 2, dirNodeInfo.ObjectId);
            SQLiteBase.BindText(statement, 3, dirNodeInfo.Name);
            SQLiteBase.BindInteger(statement, 4, (int)GraphNodeTypes.DirectoryNode);
            SQLiteBase.BindInteger(statement, 5, (int)dirNodeInfo.LocalState);
            SQLiteBase.BindInteger(statement, 6, (int)dirNodeInfo.CloudHealth);
            SQLiteBase.BindLong(statement, 7, dirNodeInfo.LastWriteTime.ToBinary());
            
            db.ExecuteNonQueryPreparedStatement(statement);
        }

        #endregion
    }
}
