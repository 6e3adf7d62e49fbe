using System;
using System.IO;
using System.Threading;
using System.Data;
using System.Collections.Generic;
using Nordelin.Core.Adapters; 
using Nordelin.Core.Adapters.Models; 
using Nordelin.Core.Engine.ObjectStore.Models;
using Nordelin.Core.Engine.DataEnvelopes;
using Nordelin.Core.Engine.DataEnvelopes.Models;
using Nordelin.Core.Engine.AtomRepository.Models;
using Nordelin.Core.Engine.ObjectStore;
using Nordelin.Core.EventLog;
using Nordelin.Core.Config.Models;
using Nordelin.Core.Engine.Storage;
using Nordelin.Core.SQLite; 
using Nordelin.Core.Util;

namespace Nordelin.Core.Engine.AtomRepository {

    /// <summary>
    /// Stores the objects in the object store to multiple adapters and can return and object's data from the adapters
    /// given the object's object ID. This class is mostly thread-safe. Please only call the DistributeAtom and RetrieveAtom
    /// methods asynchronously.
    /// </summary>
    public class AtomRepositoryController:IObjectStore
    {

		/// <summary>
		/// Atom ID that stands for zero length content; it is removed from the expected set because
		/// such content is never stored.
		/// </summary>
		public const string ZERO_LENGTH_ATOM_ID = "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855"; 
        
		public int MaxConnectedTier
        {
            get { return this._storagePool.MaxConnectedTier; }
        }
	    public bool CompressionEnabled
        {
            get { return _volumeConfig.CompressionEnabled; }
        }

		private readonly DataEnvelopeType _dataEnvelopeType;
        // List of all storage adapters that can store object data.
        private readonly StoragePool _storagePool;

        // The volume config this AtomRepository is associated with.
        private readonly VolumeConfig _volumeConfig;

        // database name
        private string _databaseName { get; set; }
        // If set to true we are in the process of a shutdown.
        private volatile bool _isShutdown;


        #region Construction.
       
        /// <summary>
	    /// Initializes a new instance of the <see cref="AtomRepositoryController"/> class.
        /// </summary>
        /// <param name="volumeConfig"> VolumeConfig.</param>
        public AtomRepositoryController(VolumeConfig volumeConfig, StoragePool storagePool, string databaseName, DataEnvelopeType dataEnvelopeType)
        {
            this._volumeConfig = volumeConfig;
            this._storagePool = storagePool;
            this._databaseName = databaseName;
			this._dataEnvelopeType = dataEnvelopeType;
        }

        // Performs a health check on the final storage medium.
        public VolumeHealth DetermineVolumeHealth(out bool isHistoryComplete)
        {
            // Obtain the atoms available on each storage adapter.
            Dictionary<int, HashSet<string>> adapterInventories = GetAdapterInventories ();

            // Obtain the complete revision history, and the atoms referenced within.
            HashSet<string> expectedAtomSet = GetCompleteAtomInventory (out isHistoryComplete);
            // The health report is still built when history is incomplete, so Missing may be short
            // of the real set.
            if (!isHistoryComplete)
                HeliumEventLog.Instance.Warning("Not able to scan all versions.");
            // Initialize volume health.
            VolumeHealth vh = new VolumeHealth ();
            // A copy, so callers changing ExpectedSet do not change the sets used in the loop
            // below.
            vh.ExpectedSet = new HashSet<string> (expectedAtomSet);
            
            // Compile atom group health.
            foreach (KeyValuePair<int, HashSet<string>> kvp in adapterInventories) {
                HeliumEventLog.Instance.Trace(string.Format("Analyzing Adapter: {0} ", kvp.Key));
                AdapterHealth ah = new AdapterHealth ();
                ah.ExpectedCount = expectedAtomSet.Count;
                ah.PresentCount = kvp.Value.Count;
                // Surplus is what the adapter holds that no revision refers to; Missing is what
                // revisions refer to that the adapter lacks.
                ah.Surplus = new HashSet<string> (kvp.Value);
                ah.Surplus.ExceptWith (expectedAtomSet);
                ah.Missing = new HashSet<string> (expectedAtomSet);
                ah.Missing.ExceptWith (kvp.Value);
                vh.AdapterHealth.Add (kvp.Key, ah);
            }


            return  vh;
        }

        /// <summary>
        /// Gets the complete atom inventory.
        /// </summary>
        /// <returns>The complete atom inventory.</returns>
        /// <param name="isComplete">Set to <c>false</c> if any revision or node could not be loaded.</param>
        private HashSet<string> GetCompleteAtomInventory(out bool isComplete)
        {
           
            // Each revision is loaded here and again below, so every commit is read twice.
            List<RevisionDescription> revisions = GetRevisionHistory();
            HashSet<string> atomSet = new HashSet<string> ();      
            bool missingData = false;
            // The callback always returns true, so the tree walk visits every node.
            EnumerationCallback callback = delegate(string parentOID, string objectId, string path, GraphNode node)
            {
                // A null node means the walk found an ID it could not load; the inventory is then
                // marked incomplete.
                if (node == null)
                {
                    HeliumEventLog.Instance.Warning(string.Format("Missing node: {0}", objectId));
                    missingData = true;
                }
                else
                {
                    try
                    {
                        atomSet.Add(node.ObjectId);
                        
                        // File nodes add their content atom IDs as well as their own ID, so data
                        // blocks count as expected.
                        if (node is FileNode)
                        {
                            FileNode fn = LoadFileNode(node.ObjectId);
                            foreach (AtomInfo ai in fn.Catalog.Atoms)
                            {
                                atomSet.Add(ai.AtomId);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // The node's content atoms are unknown, so the inventory is incomplete.
                        HeliumEventLog.Instance.Warning(string.Format("Failed to load file node: {0}", node.ObjectId));
                        missingData = true;
                    }
                }
                return true;
            };

            
            foreach (RevisionDescription revDesc in revisions)
            {
                CommitNode commitNode = null;
                try
                {
                    commitNode = LoadCommitNode(revDesc.CommitOID);
                }
                catch (HeliumException)
                {
                    HeliumEventLog.Instance.Warning(string.Format("Failed to load commit: {0}", revDesc.CommitOID));
                }

                if (commitNode == null)
                {
                    missingData = true;
                    continue;
                }

                atomSet.Add(commitNode.ObjectId);

                EnumerateObjectTree(commitNode.RootDirectoryOID, callback);
            }

            isComplete = !missingData;
            // Zero sized entries are not actually stored.
            atomSet.Remove (ZERO_LENGTH_ATOM_ID);
            return atomSet;
        }

        #endregion
        #region Version history.

        /// <summary>
        /// Gets the most recent revision.
        /// </summary>
        /// <returns>The most recent revision.</returns>
        public RevisionDescription GetMostRecentRevision()
        {
            List<RevisionDescription> rdl = GetRevisionHistory ();
            if (rdl.Count == 0)
                return null;
            return rdl [rdl.Count - 1];
        }

        /// <summary>
        /// Returns a list of version descriptions, in chronological order. For performance improvements, this method will only load
        /// uncorrupted version information. One version being encrypted with a different passphrase will not corrupt the rest of
        /// the repository. 
        /// 
        /// </summary>
        /// <returns>The version history.</returns>
        public List<RevisionDescription> GetRevisionHistory()
        {
            
            List<RevisionDescription> versions = new List<RevisionDescription>();
            // Get all commit node OIDs.
            HashSet<string> commitOIDs = GetCommitOids();
            // Commits that cannot be loaded are skipped without a note, so the list may be shorter
            // than the set of commit IDs.
            foreach (string commitOID in commitOIDs) {
                // A shutdown returns the revisions gathered so far.
                if (this._isShutdown)
                    break;
                AtomInfo atomInfo;
                byte[] data;
                byte[] atomData;
                bool loaded = LoadAtom(commitOID, out atomInfo, out data, out atomData);
                if (loaded) {
                    CommitNode cn = LoadCommitNode(commitOID, data);
                    versions.Add(new RevisionDescription(cn.Info.ParentCommitOID,cn.ObjectId, cn.Info.Description, cn.Info.CommitTime, cn.Info.VolumeId,
                                    cn.Info.VolumeName));
                }
            }
            // Sorting relies on how RevisionDescription compares; GetMostRecentRevision takes the
            // last element as the newest.
            versions.Sort();
            return versions;
        }
        #endregion
        #region Atom Writers

        /// <summary>
        /// Writes the graph node to the final storage medium.
        /// </summary>
        /// <returns><c>true</c>, if object writing succeeded, <c>false</c> otherwise.</returns>
        /// <param name="node">Object.</param>
        public bool WriteNode(GraphNode node, int maxTier)
        {
			if (node == null)
				throw new ArgumentNullException ("node");			
            IDataEnvelopeWriter writer = DataEnvelopeWriterFactory.Create(this._dataEnvelopeType);
            string objectID = node.ObjectId;
			HeliumEventLog.Instance.Trace ("Atomizing Graph Node: " + objectID);
			byte[] originalData = node.ControlBlock;
			AtomInfo atomInfo = new AtomInfo(objectID, originalData.Length, GetNodeType(node));
            byte[] wrappedData;
            // The node's control block is wrapped with the configured envelope type before
            // distribution; the false argument is passed to the writer as given.
            writer.WriteAtom(originalData, atomInfo, false, out wrappedData);
            return DistributeAtom(atomInfo, wrappedData, StorageTier.Tier0, maxTier);    
        }
  
  		/// <summary>
		/// Retrieves the specified commit node from the final storage medium. 
		/// </summary>
		/// <returns>The commit node.</returns>
		/// <param name="objectId">Object identifier.</param>   
		public CommitNode LoadCommitNode(string objectId)
		{
            if (string.IsNullOrEmpty(objectId))
                throw new ArgumentNullException("objectId");
            byte[] data = GetObject(objectId);
            if (data == null)
                throw new HeliumException("Object does not exist: " + objectId);
            else {
                return LoadCommitNode(objectId, data);
            }
        }
		
		/// <summary>
		/// Retrieves the specified direcotry node from the final storage medium
		/// </summary>
		/// <returns>The directory node.</returns>
		/// <param name="objectId">Object identifier.</param>
		public DirectoryNode LoadDirectoryNode(string objectId)
		{
            if (string.IsNullOrEmpty(objectId))
                throw new ArgumentNullException("objectId");
            byte[] data = GetObject(objectId);
            if (data == null)
                throw new HeliumException("Object does not exist: " + objectId);
            else {
                return LoadDirectoryNode(objectId, data);
            }
        }
		/// <summary>
		/// Retrieves the specified file node from the final storage medium
		/// </summary>
		/// <returns>The file node.</returns>
		/// <param name="objectId">Object identifier.</param>
		public FileNode LoadFileNode(string objectId)
		{
            if (string.IsNullOrEmpty(objectId))
                throw new ArgumentNullException("objectId");
            byte[] data = GetObject(objectId);
            if (data == null)
                throw new HeliumException("Object does not exist: " + objectId);
            else {
                return LoadFileNode(objectId, data);
            }
			
		}
		/// <summary>
		/// Determines whether  an object with the specified objectId exists in the final storage medium.
		/// </summary>
		/// <returns><c>true</c> if this instance has object the specified objectId; otherwise, <c>false</c>.</returns>
		/// <param name="objectId">Object identifier.</param>
		public bool ObjectExists(string objectId)
		{
            if (string.IsNullOrEmpty(objectId))
                throw new ArgumentNullException("objectId");
            return this.HaveAtom(objectId);
        }

        public void EnumerateObjectTree(string rootDirectoryOID, EnumerationCallback callback)
        {
            if (string.IsNullOrEmpty(rootDirectoryOID))
                throw new ArgumentNullException("rootDirectoryOID");
            if (callback == null)
                throw new ArgumentNullException("callback");

            // A missing root is reported once through the callback with a null node and the root
            // path, and nothing more is walked.
            if (!ObjectExists(rootDirectoryOID))
            {
                callback(null, rootDirectoryOID, Path.DirectorySeparatorChar.ToString(), null);
                return;
            }

            Stack<ObjectStackItem> stk = new Stack<ObjectStackItem>();
            DirectoryNode rootDirNode = LoadDirectoryNode(rootDirectoryOID);
            // The root path is the separator joined with the root directory's name.
            ObjectStackItem item = new ObjectStackItem(Path.Combine(Path.DirectorySeparatorChar.ToString(), rootDirNode.Name), rootDirNode);
            stk.Push(item);

            // Depth-first walk using an explicit stack, so deep trees do not grow the call stack.
            while (stk.Count > 0)
            {
                if (this._isShutdown)
                    return;
                item = stk.Pop();
                List<string> subDirList = item.DirNode.SubDirOIDList;
                for (int x = 0; x < subDirList.Count; x++ )
                {
                    if (this._isShutdown)
                        break;
                    // Missing subdirectories are reported with a null path and node and are not
                    // descended into.
                    if (!ObjectExists(subDirList[x]))
                    {
                        if (!callback(item.DirNode.ObjectId, subDirList[x], null, null))
                            return;
                    }
                    else
                    { 
                        DirectoryNode childDirNode = LoadDirectoryNode(subDirList[x]);
                        ObjectStackItem childItem = new ObjectStackItem(
                            Path.Combine (item.Path, childDirNode.Name), item, childDirNode);
                        // A child is pushed before its parent is reported, but it is popped and
                        // reported only after the parent's files and the parent itself.
                        stk.Push(childItem);
                    }
                }


                List<string> fileList = item.DirNode.FileOIDList;
                for (int x = 0; x < fileList.Count; x++)
                {
                    if (this._isShutdown)
                        break;
                    string filePath = null;
                    // A missing file is still reported, with a null path and node, so callers can
                    // count it.
                    FileNode fileNode = ObjectExists(fileList[x]) ? LoadFileNode(fileList[x]) : null;
                    if (fileNode != null)
                        filePath = Path.Combine (item.Path, fileNode.FileName);
                    // A false return from the callback stops the whole walk at once.
                    if (!callback(item.DirNode.ObjectId, fileList[x], filePath, fileNode))
                        return;
                }

                // The directory is reported after its children were queued and its files reported.
                // The root uses an empty GUID string as its parent ID.
                if (!callback(item.Parent == null ? Guid.Empty.ToString() : item.Parent.DirNode.ObjectId, item.DirNode.ObjectId, item.Path, item.DirNode))
                    return;
            }

        }

        #region Load/Save DirNodes, FileNodes and Commit Nodes

        /// <summary>
        /// Loads the commit node from the specified data.
        /// </summary>
        /// <returns>The commit node.</returns>
        /// <param name="objectId">Object identifier.</param>
        /// <param name="data">Data.</param>
        public CommitNode LoadCommitNode(string objectId, byte[] data)
        {
		
			if (string.IsNullOrEmpty(objectId))
				throw new ArgumentNullException("objectId");
			return CommitNode.Load(objectId, data);
        }
		
		/// <summary>
		/// Loads the directory node from the specified data.
		/// </summary>
		/// <returns>The directory node.</returns>
		/// <param name="objectId">Object identifier.</param>
		/// <param name="data">Data.</param>
		public DirectoryNode LoadDirectoryNode(string objectId, byte[] data)
		{
			if (string.IsNullOrEmpty(objectId))
				throw new ArgumentNullException("objectId");
			return DirectoryNode.Load(objectId, data);
            
        }
		/// <summary>
		/// Loads the file node from the specified data.
		/// </summary>
		/// <returns>The file node.</returns>
		/// <param name="objectId">Object identifier.</param>
		/// <param name="data">Data.</param>
		public FileNode LoadFileNode(string objectId, byte[] data)
		{
			if (string.IsNullOrEmpty(objectId))
				throw new ArgumentNullException("objectId");
			return FileNode.Load(objectId, data);
        }
        #endregion        
        #endregion

        #region Database interface for Tier0

        /// <summary>
        /// Gets the read only tier0 db connection.
        /// </summary>
        /// <returns>The read only tier0 db.</returns>
        private SQLiteBase GetReadOnlyDb()
		{
            return DatabaseConnectionPool.GetConnection(_databaseName, true);
          
		}
        /// <summary>
        /// Begins the transaction.
        /// </summary>
        /// <returns>The transaction.</returns>
        private SQLiteBase BeginTransaction()
        {
            // The connection is opened as writable, unlike the read-only ones used for queries.
            SQLiteBase db = DatabaseConnectionPool.GetConnection(this._databaseName, false);
            db.BeginTransaction();
            return db;
        }

        /// <summary>
        /// Ends the transaction.
        /// </summary>
        /// <param name="db">Db.</param>
        private static void EndTransaction(SQLiteBase db)
        {
            db.EndTransaction();
        }

        /// <summary>
        /// Rollbacks the transaction.
        /// </summary>
        /// <param name="db">Db.</param>
        private static void RollbackTransaction(SQLiteBase db)
        {
            db.RollbackTransaction();
        }
        private static int GetAdapterId(DataRow row)
        {
            // SQLite returns integers as Int64, so the value is unboxed as long before narrowing
            // to int.
            return (int)(Int64)row["adapter_id"];
        }
        private static int GetTier(DataRow row)
        {
            return (int)(Int64)row["tier"];
        }
        private static string GetAtomId(DataRow row)
        {
            return (string)row["atom_id"];
        }
        private static byte[] GetAtomData(DataRow row)
        {
            return (byte[])row["data"];
        }
        #endregion
        #region Atom queries
        /// <summary>
        /// Shutdown this instance.
        /// </summary>
        public void Shutdown()
        {
            this._isShutdown = true;
        }
        private HashSet<string> GetCommitOids() 
		{     
			
			HashSet<string> hashSet = new HashSet<string>();
            SQLiteBase db = GetReadOnlyDb();
            // Commit atoms are found by the "commit" prefix of their ID, in both the adapter map
            // and the local table, and the UNION drops duplicates.
            IntPtr prepStmt = db.PrepareStatement("select DISTINCT atom_id from atom_map where atom_id like 'commit%' UNION select DISTINCT atom_id from atoms where atom_id like 'commit%'");
            DataTable dt = SQLiteBase.ExecuteQueryPreparedStatement(prepStmt);
            if (dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    hashSet.Add(GetAtomId(row));
                }
            }
            return hashSet;

		}
		/// <summary>
		/// Determines whether atom is in tier0 (local database). Not thread-safe!
		/// </summary>
		/// <returns><c>true</c> if this instance is atom in tier0 the specified atomId; otherwise, <c>false</c>.</returns>
		/// <param name="atomId">Atom identifier.</param>
        public bool IsAtomInTier0(string atomId)
		{

			if (string.IsNullOrEmpty(atomId))
				throw new ArgumentNullException("atomId");

			SQLiteBase db = GetReadOnlyDb ();
			IntPtr prepStmt = db.PrepareStatement ("select 1 from atoms where atom_id = ?");
			SQLiteBase.BindText (prepStmt, 1, atomId);
			DataTable dt = SQLiteBase.ExecuteQueryPreparedStatement (prepStmt);
			// As the query helper gives null for no rows, a non-null table means at least one row
			// matched.
			return dt != null;

        }
		/// <summary>
		/// Determines whether atom exists in the repository at any storage level e.g: tier0 or clouds. Not thread-safe!
		/// </summary>
		/// <returns>Does exist?</returns>
		/// <param name="atomId">Atom identifier.</param>
        public bool HaveAtom(string atomId)
		{

			if (string.IsNullOrEmpty(atomId))
				throw new ArgumentNullException ("atomId");

			SQLiteBase db = GetReadOnlyDb ();
			IntPtr prepStmt = db.PrepareStatement("select 1 from atom_map where atom_id = ?");
			SQLiteBase.BindText (prepStmt, 1, atomId);
			DataTable dt = SQLiteBase.ExecuteQueryPreparedStatement (prepStmt);
			// The adapter map lists the copies in tiers 1 and up; the local atoms table is tier 0.
			return dt != null || IsAtomInTier0(atomId);

        }
		/// <summary>
		/// Gets the atom inventory for an atom in all storage levels.
		/// </summary>
		/// <param name="atomId">Atom identifier.</param>
		/// <param name="minTier">Minimum tier.</param>
		/// <param name="maxTier">Maximum tier.</param>
		/// <param name="expected">Expected.</param>
		/// <param name="present">Present.</param>
		public void GetAtomInventory(string atomId, int minTier, int maxTier, out int expected, out int present)
		{

			if (string.IsNullOrEmpty(atomId))
				throw new ArgumentNullException("atomId");

			// Expected is the number of connected adapters, whatever the tier range; present
			// counts distinct adapters in the range.
			expected = this._storagePool.ConnectedAdapterMap.Count;
			present = 0; 
			SQLiteBase db = GetReadOnlyDb ();
			IntPtr prepStmt = db.PrepareStatement("select DISTINCT adapter_id from atom_map where atom_id = ? AND tier >= ? AND tier <= ?");
			SQLiteBase.BindText (prepStmt, 1, atomId);
			SQLiteBase.BindInteger (prepStmt, 2, minTier);
			SQLiteBase.BindInteger (prepStmt, 3, maxTier);
			DataTable dt = SQLiteBase.ExecuteQueryPreparedStatement (prepStmt);
			if (dt != null)
				present = dt.Rows.Count;

        }
		/// <summary>
		/// Gets the atom cloud inventory. 
		/// </summary>
		/// <param name="atomId">Atom identifier.</param>
		/// <param name="tier1">Tier1.</param>
		/// <param name="tier2">Tier2.</param>
		public void GetAtomCloudInventory(string atomId, out int tier1, out int tier2)
		{

			if (string.IsNullOrEmpty(atomId))
				throw new ArgumentNullException("atomId");

			tier1 = 0;
			tier2 = 0;

			SQLiteBase db = GetReadOnlyDb ();
			string sql = String.Format("select tier from atom_map where adapter_id in ({0}) AND atom_id = ?", this._storagePool.ConnectedAdapterQuerySet);
			IntPtr prepStmt = db.PrepareStatement(sql);
			SQLiteBase.BindText (prepStmt, 1, atomId);
			DataTable dt = SQLiteBase.ExecuteQueryPreparedStatement (prepStmt);
			if (dt != null)
			{
				foreach (DataRow dr in dt.Rows)
				{
					// Any tier other than 1, tier 0 included, is counted as tier2.
					int tier = GetTier (dr);
					if (tier == StorageTier.Tier1)
						tier1++;
					else
						tier2++;
				}
			}
        
        }
        #endregion
        #region Atom storage and retrieval
        // Extracts the various components of an atom. 
        private static void ExtractAtomComponents(byte[] atomData, out AtomInfo atomInfo, out byte[] buffer)
        {
            using (MemoryStream atomStream = new MemoryStream(atomData)) {
                using (BinaryReader br = new BinaryReader(atomStream)) {
                    // The reader is chosen from the atom bytes, so atoms written with different
                    // envelope types can be read.
                    IDataEnvelopeReader reader = DataEnvelopeReaderFactory.Create(atomData);
                    reader.LoadAtom(br, out atomInfo, out buffer);
                        
                }
            }
        }
		/// <summary>
		/// Deletes all atoms from the atoms table.
		/// </summary>
		public void DestroyTier0()
		{
			// Errors are rolled back and rethrown, so the caller knows tier 0 was not cleared.
			SQLiteBase db = BeginTransaction ();
			try
			{
				db.ExecuteNonQuery ("delete from atoms");
                EndTransaction(db);
			}
			catch (Exception)
			{

                RollbackTransaction(db);
                throw;
			}
		}
		/// <summary>
		/// Loads an atom from tier0 or tiers 1+ 
		/// </summary>
		/// <returns><c>true</c>, if atom was loaded, <c>false</c> otherwise.</returns>
		/// <param name="atomId">Atom identifier.</param>
		/// <param name="atomInfo">Atom info.</param>
		/// <param name="data">Atom data, unpacked.</param>
		/// <param name="atomData">Atom data.</param>
		public bool LoadAtom(string atomId, out AtomInfo atomInfo, out byte[] data, out byte[] atomData)
		{
			if (string.IsNullOrEmpty(atomId))
				throw new ArgumentNullException ("atomId");
			
            SQLiteBase db = GetReadOnlyDb();
			IntPtr prepStmt = db.PrepareStatement ("select data from atoms where atom_id = ?"); 
			SQLiteBase.BindText (prepStmt, 1, atomId);
			DataTable dt = SQLiteBase.ExecuteQueryPreparedStatement (prepStmt);
			// The query helper returns null when there are no rows, so null here means the atom is
			// not in the local tier 0 table.
			if (dt == null) {
				// If tier 0 doesn't have the atom try to retrieve it the hard way.
				bool retrieved = RetrieveAtom(atomId, out atomInfo, out data, out atomData);
				if (!retrieved)
					HeliumEventLog.Instance.Trace (string.Format("Failed to retrieve atom ID: {0}", atomId));
			} 
			else {
				// atom_id is treated as unique in the atoms table, so only the first row is used.
				atomData = GetAtomData(dt.Rows[0]);
				try {
					ExtractAtomComponents(atomData, out atomInfo, out data);
				}
				catch {
					atomInfo = null;
					data = null;
					atomData = null;
					// A tier 0 copy that cannot be unpacked falls back to the adapters' copies.
					HeliumEventLog.Instance.Warning(string.Format("Exception while processing tier 0 atom: {0}", atomId));
					RetrieveAtom(atomId, out atomInfo, out data, out atomData);
				}
			}
			// Success depends on atomData alone; every failure path leaves it null.
			return atomData != null;
        }
        
        /// <summary>
        /// Writes an atom to the local atom storage.
        /// </summary>
        /// <returns><c>true</c>, if atom was written to tier 0, <c>false</c> otherwise.</returns>
        /// <param name="atomId">Atom identifier.</param>
        /// <param name="data">Data.</param>
        public bool WriteAtomToTier0(string atomId, byte[] data)
		{
			if (string.IsNullOrEmpty(atomId))
				throw new ArgumentNullException("atomId");
			if (data == null)
				throw new ArgumentNullException("data");

			bool result = false;
			SQLiteBase db = BeginTransaction();
			try
			{
				// A failed insert, such as an atom already present, rolls back and returns false.
				IntPtr prepStmt = db.PrepareStatement ("insert into atoms values (?,?)");
				SQLiteBase.BindText (prepStmt, 1, atomId);
				SQLiteBase.BindBlob (prepStmt, 2, data);
				db.ExecuteNonQueryPreparedStatement (prepStmt);

                EndTransaction(db);				
                result = true;
			}
			catch (Exception)
			{
                RollbackTransaction(db);
			}
			return result;
		}

        private byte[] GetObject(string objectId)
        {
            AtomInfo ai;
            byte[] data;
            byte[] atomData;
            LoadAtom(objectId, out ai, out data, out atomData);
            // The unpacked payload is returned, not the raw stored atom. A missing atom gives
            // null, which the Load*Node callers turn into a HeliumException.
            return data;
        }

        /// <summary>
        /// The numbers are the node type codes stored in AtomInfo: commit 0, directory 1, file 2.
        /// FileNode is tested first.
        /// </summary>
        private static int GetNodeType(GraphNode node)
        {
            if (node is FileNode)
                return NodeType.FileNode;
            if (node is DirectoryNode)
                return NodeType.DirectoryNode;
            if (node is CommitNode)
		        return NodeType.CommitNode;
			// Any other node type cannot be written.
			throw new HeliumException("unknown graph node type!");
        }
        #endregion
        #region Adapter Map Ops
        /// <summary>
        /// Rebuilds the atom map.
        /// </summary>
        public void RebuildAtomMap()
        {
            RebuildAtomMap(this._storagePool.ConnectedAdapters);
        }
        /// <summary>
        /// Rebuilds the atom store. This can be CPU intensive. 
        /// </summary>
        public void RebuildAtomMap(List<INordelinAdapter> adapters)
        {
			
			long expected = 0;
			long asyncDone = 0;
            // Runs on a worker thread for each adapter. A failed Describe leaves that adapter's
            // map rows as they are.
            Action<INordelinAdapter> actionFunc = delegate(INordelinAdapter adapter) { 
                AtomDescription[] descriptions;
                AdapterStatus status = adapter.Describe(this._volumeConfig.VolumeId, out descriptions);
   				if (status == AdapterStatus.Success)
				{
					if (this._isShutdown)
						return;
					ReloadAdapterAtomDescriptions(adapter.GetConfig().Id, adapter.GetTier(), descriptions);
				}						
            };

            // Called once per adapter call when the asynchronous call finishes, which the wait
            // loop below counts on.
            Action doneFunc = delegate() { 
                Interlocked.Increment(ref asyncDone);
            };

			foreach (INordelinAdapter adapter in adapters)
			{
				if (this._isShutdown)
					break;

				// The expected count grows before each call starts, so the wait loop never sees a
				// finished count above it.
				Interlocked.Increment(ref expected);
                AsyncUtil.CallAsync<INordelinAdapter>(actionFunc, adapter, doneFunc);

			}

			// Wait for  atoms to load.
			while (Interlocked.Read(ref asyncDone) != expected)
			{
				Thread.Sleep(100);
			}
			
		}
        /// <summary>
        /// Clears the atom map.
        /// </summary>
        public bool ClearAtomMap()
        {
            bool result = false;
			SQLiteBase db = BeginTransaction();
			try
			{
				db.ExecuteNonQuery ("delete from atom_map");
                EndTransaction(db);
				result = true;
			}
			catch (Exception)
			{
                RollbackTransaction(db);
			}
			return result;
        }
        /// <summary>
        /// Reloads the adapter atom descriptions.
        /// </summary>
        /// <returns><c>true</c>, if adapter atom descriptions was reloaded, <c>false</c> otherwise.</returns>
        /// <param name="adapterId">Adapter identifier.</param>
        /// <param name="descriptions">Descriptions.</param>
        public bool ReloadAdapterAtomDescriptions(int adapterId, int tier, AtomDescription[] descriptions)
		{
			
            bool result = false;
            SQLiteBase db = BeginTransaction();
            try
            {
                // The adapter's old rows are deleted and the new list inserted in one transaction,
                // so a failure rolls back to the old map.
                IntPtr prepStmt = db.PrepareStatement ("delete from atom_map where adapter_id = ?");
                SQLiteBase.BindInteger(prepStmt, 1, adapterId);				
                db.ExecuteNonQueryPreparedStatement (prepStmt);


                prepStmt = db.PrepareStatement ("insert into atom_map values (?,?,?)");
                foreach (AtomDescription ad in descriptions)
                {
                    SQLiteBase.BindInteger (prepStmt, 1, adapterId);
                    SQLiteBase.BindText (prepStmt, 2, ad.AtomId);	
                    SQLiteBase.BindInteger (prepStmt, 3, tier);

                    db.ExecuteNonQueryPreparedStatement (prepStmt);
                    // Reset so the same prepared insert can be bound again for the next
                    // description.
                    SQLiteBase.ResetPreparedStatement(prepStmt);
                }
                EndTransaction (db);				
                result = true;
            }
            catch (Exception)
            {
                RollbackTransaction(db);
            }
            return result;
		}
        /// <summary>
        /// Performs an inventory of each adapter and returns an object containing the results.
        /// </summary>
        /// <returns>The adapter inventories.</returns>
        public Dictionary<int, HashSet<string>> GetAdapterInventories()
        {
        
			Dictionary<int, HashSet<string>> result = new Dictionary<int,HashSet<string>>();
			List<INordelinAdapter> adapters = _storagePool.ConnectedAdapters;
			SQLiteBase db = GetReadOnlyDb();

			foreach (INordelinAdapter adapter in adapters)
			{
				int adId = adapter.GetConfig().Id;
				result[adId] = new HashSet<string>();
				string s = "select atom_id from atom_map where adapter_id = ?";
				IntPtr prepStmt = db.PrepareStatement(s);
				SQLiteBase.BindInteger(prepStmt, 1, adapter.GetConfig().Id);
				DataTable dt = SQLiteBase.ExecuteQueryPreparedStatement(prepStmt);
                // The statement is reset after the query; the result table is already filled.
                SQLiteBase.ResetPreparedStatement(prepStmt);
				if (dt != null)
				{
					foreach (DataRow dr in dt.Rows)
					{
						result[adId].Add(GetAtomId(dr)); 
					}	
				}

			}
			return result;
        
        }
        #endregion
        #region Atom Helpers (Load/Distribute)
        // Contacts the adapters tier by tier for a given atom and returns the first copy that can be read.
        private bool RetrieveAtom(string atomId, out AtomInfo atomInfo, out byte[] data, out byte[] atomData)
		{
			
			bool found = false;
			atomInfo = null;
			data = null;
			atomData = null;

			SQLiteBase db = GetReadOnlyDb();
			int tierMax = this._storagePool.MaxConnectedTier;

			// ORDER BY random() spreads reads across the adapters that share a tier instead of
			// always using the same one.
			string sql = String.Format("select adapter_id from atom_map where adapter_id in ({0}) AND atom_id = ? AND tier = ? ORDER BY random()", this._storagePool.ConnectedAdapterQuerySet);
			IntPtr prepStmt = db.PrepareStatement(sql);
			// Tiers are tried from 1 upward and the loop stops at the first tier that gives a
			// readable copy, so lower tiers are preferred. Tier 0 is not read here; LoadAtom
			// checks it first.
			for (int tier = StorageTier.Tier1; tier <= tierMax; tier++)
			{
				SQLiteBase.BindText (prepStmt, 1, atomId);
				SQLiteBase.BindInteger (prepStmt, 2, tier);
				DataTable dt = SQLiteBase.ExecuteQueryPreparedStatement (prepStmt);
				if (dt == null)
				{
                    // The prepared statement is reset before it is bound again for the next tier.
                    SQLiteBase.ResetPreparedStatement(prepStmt);
					continue;
				}
				found = RetrieveAtomFromTier (dt, atomId, out atomInfo, out data, out atomData);
				if (found)
					break;
                SQLiteBase.ResetPreparedStatement(prepStmt);
			}
			// The out values are cleared so a failed attempt on one adapter does not leak partial
			// data to the caller.
			if (!found)
			{
				atomInfo = null;
				data = null;
				atomData = null;
			}
			return found; 
			
		}

        private bool RetrieveAtomFromTier(DataTable dataTable, string atomId, out AtomInfo atomInfo, out byte[] data, out byte[] atomData)
		{
			
			bool found = false;
			atomInfo = null;
			data = null;
			atomData = null;
			foreach (DataRow dr in dataTable.Rows)
			{
				if (this._isShutdown)
					break;
				// Find an adapter that has this atom and read it.
				int adapterId = GetAdapterId(dr);
				if (!this._storagePool.ConnectedAdapterMap.ContainsKey(adapterId))
				{
					HeliumEventLog.Instance.Warning(string.Format("Could not get adapter {0}", GetAdapterId(dr)));
					continue;
				}
				INordelinAdapter adapter = this._storagePool.ConnectedAdapterMap[adapterId];
				AdapterStatus status = adapter.ReadAtom(this._volumeConfig.VolumeId, atomId, out atomData);
				if (status != AdapterStatus.Success)
				{
					HeliumEventLog.Instance.Warning(string.Format("Failed to read from adapter: {0}", adapter.GetConfig().Id));

					// A NotFound answer means the map lists a copy the adapter no longer has, so
					// the adapter is asked to drop the atom.
					if (status == AdapterStatus.NotFound)
					{
						HeliumEventLog.Instance.Warning(string.Format("Atom {0} not found on {1}", atomId, adapter.GetConfig().Id));
						// remove atom from atom map.
						adapter.RemoveAtom(this._volumeConfig.VolumeId, atomId);
						RemoveAtomMapEntry(adapterId, atomId);
					}
					else if (status == AdapterStatus.Disconnected)
					{
						HeliumEventLog.Instance.Warning(string.Format("Adapter went offline {0}", adapter.GetConfig().Id));
					}
					continue; 
				}
				try
				{
					ExtractAtomComponents(atomData, out atomInfo, out data);
				}
				catch
				{
                    HeliumEventLog.Instance.Warning(string.Format("Exception while processing retrieved atom: {0}", atomId));
                    // A copy that cannot be unpacked is removed from that adapter and its map, and
                    // the next adapter in the same tier is tried.
                    adapter.RemoveAtom(this._volumeConfig.VolumeId, atomId);
                    RemoveAtomMapEntry(adapterId, atomId);
					continue;
				}

				// The first adapter whose copy reads and unpacks wins; the other rows are not
				// contacted.
				found = true;
				break;
			}
			return found;
		}
        /// <summary>
        /// Drops the map row of an atom that the adapter no longer holds, so a later distribution
        /// writes it there again.
        /// </summary>
        private void RemoveAtomMapEntry(int adapterId, string atomId)
        {
            SQLiteBase db = BeginTransaction();
            try
            {
                IntPtr prepStmt = db.PrepareStatement("delete from atom_map where adapter_id = ? AND atom_id = ?");
                SQLiteBase.BindInteger(prepStmt, 1, adapterId);
                SQLiteBase.BindText(prepStmt, 2, atomId);
                db.ExecuteNonQueryPreparedStatement(prepStmt);
                EndTransaction(db);
            }
            catch (Exception)
            {
                RollbackTransaction(db);
            }
        }
        /// <summary>
        /// Distributes an atom to all (or those specified) storage adapters.
        /// </summary>
        /// <param name="atomInfo">Atom info.</param>
        /// <param name="atomData">Atom data.</param>
        /// <param name="minTier">Minimum tier.</param>
        /// <param name="maxTier">Maximum tier.</param>
        public bool DistributeAtom(AtomInfo atomInfo, byte[] atomData, int minTier, int maxTier)
		{
		
			if (atomInfo == null)
				throw new ArgumentNullException ("atomInfo");
			if (atomData == null)
				throw new ArgumentNullException ("atomData");
			HeliumEventLog.Instance.Trace(string.Format("Distribute Atom: {0} {1} {2}", atomInfo.AtomId, minTier, maxTier));

            if (this._isShutdown)
					return false;		
		
			int expected = 0;
			int actual = 0;
			try
			{
                // Tier 0 is the local atoms table, and it only takes part when minTier is zero or
                // below. WriteNode passes 0, so graph nodes are always cached locally.
                if (StorageTier.Tier0 >= minTier)
				{
					bool existsInTier0 = IsAtomInTier0(atomInfo.AtomId);
					if (existsInTier0)
					{
						expected++;
						actual++;
					}
					else
					{
						// This counter is not shared between threads here; the increment has the
						// same effect as expected++.
						Interlocked.Increment(ref expected);
						existsInTier0 = WriteAtomToTier0 (atomInfo.AtomId, atomData);
						if (existsInTier0)
							actual++;
					}
				}

                SQLiteBase db = GetReadOnlyDb();
				string s1 = String.Format("select adapter_id from adapters where adapter_id in ({0}) AND adapter_tier >= ? AND adapter_tier <= ?", this._storagePool.ConnectedAdapterQuerySet);
				string s2 = String.Format("select adapter_id from atom_map where adapter_id in ({0}) AND atom_id = ? AND tier >= ? AND tier <= ?", this._storagePool.ConnectedAdapterQuerySet);

				// The EXCEPT leaves only connected adapters in the tier range whose map has no row
				// for this atom in that range, so adapters that already hold the atom are not
				// written again.
				string s = String.Format("{0} except {1}", s1, s2);
				IntPtr prepStmt = db.PrepareStatement (s);
				// The parameters are numbered across both halves of the combined query: 1 and 2
				// bound the adapter tiers in the first select, 3 to 5 are the atom ID and tier
				// range in the second.
				SQLiteBase.BindInteger (prepStmt, 1, minTier);
				SQLiteBase.BindInteger (prepStmt, 2, maxTier);
				SQLiteBase.BindText (prepStmt, 3, atomInfo.AtomId);
				SQLiteBase.BindInteger (prepStmt, 4, minTier);
				SQLiteBase.BindInteger (prepStmt, 5, maxTier);
				DataTable dt = SQLiteBase.ExecuteQueryPreparedStatement (prepStmt);
				// An empty result means every adapter in range already holds the atom, so only the
				// tier 0 outcome decides the return value.
				if (dt == null)
					return actual == expected;
				
                db = BeginTransaction ();
				try
				{
                    int adapterId;
                    INordelinAdapter adapter;
                    AdapterStatus status;
					prepStmt = db.PrepareStatement ("insert into atom_map values (?,?,?)");
					foreach (DataRow dr in dt.Rows)
					{
						adapterId = GetAdapterId (dr);	
						if (!this._storagePool.ConnectedAdapterMap.ContainsKey(adapterId))
						{
							HeliumEventLog.Instance.Warning(string.Format("Could not get adapter {0}", GetAdapterId(dr)));
							continue;
						}
						expected++;
						adapter = this._storagePool.ConnectedAdapterMap[adapterId];
						status = adapter.WriteAtom(this._volumeConfig.VolumeId, atomInfo.AtomId, atomData);
						if (status != AdapterStatus.Success)
						{
							HeliumEventLog.Instance.Warning(string.Format("Failed to write to adapter: {0}", adapter.GetConfig().Id));
							continue;
						}
						// The map row is inserted only after the adapter reports success, so the
						// map lists only copies that were written.
						SQLiteBase.BindInteger (prepStmt, 1, adapterId );
						SQLiteBase.BindText (prepStmt, 2, atomInfo.AtomId);
						// The tier stored is the adapter's own tier, not minTier or maxTier.
						SQLiteBase.BindInteger (prepStmt, 3, adapter.GetTier());
						db.ExecuteNonQueryPreparedStatement (prepStmt);
                        SQLiteBase.ResetPreparedStatement(prepStmt);
						actual++;
					}
                
                    db.EndTransaction();
				}
				catch 
				{
                    db.RollbackTransaction();
                    // Rethrown so the outer handler logs it; the method then returns whether
                    // actual equals expected, which is false if any expected write had not
                    // completed.
                    throw;

				}
			}
            catch (Exception x)
            {
                HeliumEventLog.Instance.Warning(string.Format("Failed due to exception: to write to adapter: {0}", x));
            }
			// True only when every expected copy exists. For example, tier 0 holds the atom and
			// two of three missing adapters accept the write: expected 4, actual 3, so false.
			return actual == expected;
		}
        #endregion


        /// <summary>
        /// Stack entry for the tree walk: the directory node, its full path and the entry of its
        /// parent directory.
        /// </summary>
        private class ObjectStackItem
        {
            public readonly string Path;

            /// <summary>
            /// Null only for the root; used to report the parent ID of each directory.
            /// </summary>
            public readonly ObjectStackItem Parent;

            public readonly DirectoryNode DirNode;

            public ObjectStackItem(string path, DirectoryNode dirNode)
            {
                this.Path = path;
                this.Parent = null;
                this.DirNode = dirNode;
            }

            public ObjectStackItem(string path, ObjectStackItem parent, DirectoryNode dirNode)
            {
                this.Path = path;
                this.Parent = parent;
                this.DirNode = dirNode;
            }
        }
	}
}
