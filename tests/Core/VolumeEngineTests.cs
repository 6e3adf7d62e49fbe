/*
 * Tests the core engine in-process, without the command-line program. Each test gets its own
 * temporary root and a runtime loaded after XDG_CONFIG_HOME points inside that root.
 * CreateVolumeWithStorage builds a volume cache, attaches a file-system adapter whose storage
 * folder is under the root, saves the config and connects the pool. Commit turns the commit
 * processor's event into a blocking call, and ExportProcessor.PrepareExport followed by
 * WaitForCompletion does the same for retrieval. The remaining tests cover SyncQueue, SQLiteBase,
 * VolumeUtil and HeliumFile directly. Dispose shuts down the runtime and deletes the root.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Nordelin.Core.Adapters.LocalStorage;
using Nordelin.Core.Config;
using Nordelin.Core.Config.Models;
using Nordelin.Core.Engine;
using Nordelin.Core.Engine.FileSystem.Models;
using Nordelin.Core.Engine.ObjectStore;
using Nordelin.Core.Engine.ObjectStore.Models;
using Nordelin.Core.Engine.Processors;
using Nordelin.Core.Engine.Processors.Models;
using Nordelin.Core.Runtime;
using Nordelin.Core.SQLite;
using Xunit;

namespace Nordelin.Tests.Core
{
    public class VolumeEngineTests : IDisposable
    {
        private readonly string _root;

        public VolumeEngineTests()
        {
            // A GUID in the folder name keeps tests that run at the same time from sharing a root.
            _root = Path.Combine(Path.GetTempPath(), "nordelin-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root);
            // Set before NordelinRuntime.Load so the runtime's settings go under this test's root,
            // not under the user's configuration.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
            NordelinRuntime.Load("NordelinTests");
        }

        public void Dispose()
        {
            NordelinRuntime.Instance.Shutdown();
            // Cleanup ignores IOException so that a file still held open does not turn a passing
            // test into a failure.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Creates the cache for the folder, loads it as a runtime and adds an "fs" adapter with
        /// priority argument 1 whose path is the shared "storage" folder under the root. The config
        /// is saved before ConnectAll, so the adapter is part of the saved volume when it connects.
        /// </summary>
        private VolumeRuntime CreateVolumeWithStorage(string volumeRoot)
        {
            Directory.CreateDirectory(volumeRoot);
            var config = VolumeUtil.CreateVolumeCacheFolder(volumeRoot, "test");
            var runtime = NordelinRuntime.Instance.LoadVolume(config.HeliumFilePath);
            var adapterConfig = new AdapterConfig("fs", typeof(FileSystemAdapter),
                new Dictionary<string, string> { { "path", Path.Combine(_root, "storage") } }, 1);
            var adapter = FileSystemAdapter.Create(runtime.StoragePool.AdapterConnectivityEvent, adapterConfig);
            runtime.StoragePool.AddAdapter(adapter);
            runtime.SaveConfig();
            runtime.StoragePool.ConnectAll();
            return runtime;
        }

        /// <summary>
        /// Subscribes to the commit event, starts the commit with the volume's current revision as
        /// parent and blocks until the event fires. The 60-second limit fails the test through
        /// Assert, so result is never null once the wait returns. The handler is removed so later
        /// commits do not set a disposed event.
        /// </summary>
        private static CommitProcessor.CommitStopEventArgs Commit(VolumeRuntime runtime, string description)
        {
            CommitProcessor.CommitStopEventArgs result = null;
            using (var done = new ManualResetEvent(false))
            {
                Action<EventArgs> handler = x => { result = (CommitProcessor.CommitStopEventArgs)x; done.Set(); };
                runtime.CommitProcessor.CommitEvent.Event += handler;
                runtime.CommitProcessor.Commit(runtime.FileSystemRootPath,
                    new CommitInfo(runtime.VolumeId, runtime.Config.VolumeName, runtime.Config.CurrentRevisionOID, description));
                Assert.True(done.WaitOne(60000));
                runtime.CommitProcessor.CommitEvent.Event -= handler;
            }
            // On success the volume is moved to the new commit, so the next Commit call passes it
            // as the current revision.
            if (result.Success) runtime.SetRevision(result.CommitOID);
            return result;
        }

        [Fact]
        public void CommitThenRetrieveRestoresFilesByteForByte()
        {
            var volumeRoot = Path.Combine(_root, "vol");
            var runtime = CreateVolumeWithStorage(volumeRoot);

            // Random data from a fixed seed, so the comparison after export is reproducible.
            var big = new byte[200000];
            new Random(7).NextBytes(big);
            Directory.CreateDirectory(Path.Combine(volumeRoot, "sub"));
            File.WriteAllBytes(Path.Combine(volumeRoot, "big.bin"), big);
            File.WriteAllText(Path.Combine(volumeRoot, "sub", "note.txt"), "hello volume");
            File.WriteAllBytes(Path.Combine(volumeRoot, "photo.jpg"), new byte[100000]);

            var result = Commit(runtime, "first");
            Assert.True(result.Success);
            // The count here covers the three files and the sub folder written above.
            Assert.Equal(5, result.Count);
            // A media file up to 4 MiB is one atom; directory times are UTC like the file times.
            Assert.Single(runtime.FileSystem.GetFileNodeInfoFromPath(volumeRoot, Path.Combine(volumeRoot, "photo.jpg")).FileNode.Catalog.Atoms);
            var rootDirOid = runtime.ObjectStore.LoadCommitNode(result.CommitOID).RootDirectoryOID;
            Assert.Equal(DateTimeKind.Utc, runtime.ObjectStore.LoadDirectoryNode(rootDirOid).LastWriteTime.Kind);

            var history = runtime.AtomRepository.GetRevisionHistory();
            Assert.Single(history);
            Assert.Equal(result.CommitOID, history[0].CommitOID);

            // Deleting the local copies means the export below can only succeed by reading the
            // atoms back from storage.
            File.Delete(Path.Combine(volumeRoot, "big.bin"));
            Directory.Delete(Path.Combine(volumeRoot, "sub"), true);

            // Exporting the root directory node to the volume folder restores the whole tree, and
            // WaitForCompletion blocks until the export queue has finished.
            runtime.ExportProcessor.PrepareExport(runtime.FileSystem.GetRootDirectoryNodeInfo(), volumeRoot);
            runtime.ExportProcessor.WaitForCompletion();

            Assert.Equal(big, File.ReadAllBytes(Path.Combine(volumeRoot, "big.bin")));
            Assert.Equal("hello volume", File.ReadAllText(Path.Combine(volumeRoot, "sub", "note.txt")));
            List<FileNodeInfo> files;
            List<DirectoryNodeInfo> dirs;
            runtime.FileSystem.FindFiles(runtime.FileSystem.GetRootDirectoryNodeInfo(), volumeRoot, true, out files, out dirs);
            // A rescan must see the restored file as unmodified, so the export leaves the index
            // matching the disk.
            Assert.Equal(FileNodeLocalState.Unmodified, files.Find(f => f.Name == "big.bin").LocalState);
        }

        [Fact]
        public void CorruptedAtomIsRefused()
        {
            var volumeRoot = Path.Combine(_root, "vol");
            var runtime = CreateVolumeWithStorage(volumeRoot);
            var path = Path.Combine(volumeRoot, "a.txt");
            File.WriteAllText(path, "original content");
            Assert.True(Commit(runtime, "first").Success);

            var info = runtime.FileSystem.GetFileNodeInfoFromPath(volumeRoot, path);
            var atomId = info.FileNode.Catalog.Atoms[0].AtomId;
            // Atoms are stored under the storage folder, then the volume id, then the atom id's
            // first two characters, then the full atom id.
            var atomFile = Path.Combine(_root, "storage", runtime.VolumeId, atomId.Substring(0, 2), atomId);
            var bytes = File.ReadAllBytes(atomFile);
            // Flipping every bit of the last byte damages the content while keeping its length.
            bytes[bytes.Length - 1] ^= 0xFF;
            File.WriteAllBytes(atomFile, bytes);
            File.Delete(path);

            // The export request is accepted, but the damaged atom must not be written out, so the
            // file stays absent.
            Assert.True(runtime.ExportProcessor.PrepareExport(info, path, true));
            runtime.ExportProcessor.WaitForCompletion();
            Assert.False(File.Exists(path));
        }

        /// <summary>
        /// A damaged tier 0 copy is read from storage instead; an atom missing from storage leaves
        /// the map, so the next commit writes it again; a node held in tier 0 alone exists.
        /// </summary>
        [Fact]
        public void CopiesAreReadElsewhereAndWrittenAgain()
        {
            var volumeRoot = Path.Combine(_root, "vol");
            var runtime = CreateVolumeWithStorage(volumeRoot);
            var path = Path.Combine(volumeRoot, "a.txt");
            File.WriteAllText(path, "kept twice");
            var commitOid = Commit(runtime, "first").CommitOID;

            using (var db = new SQLiteBase(VolumeUtil.GetVolumeCacheHeliumFile(volumeRoot)))
            {
                // Replaces the commit node's data in the volume's cache database with three junk
                // bytes. The history check below then passes only if the commit is read from
                // storage instead.
                var update = db.PrepareStatement("update atoms set data = ? where atom_id = ?");
                SQLiteBase.BindBlob(update, 1, new byte[] { 1, 2, 3 });
                SQLiteBase.BindText(update, 2, commitOid);
                db.ExecuteNonQueryPreparedStatement(update);
            }
            Assert.Single(runtime.AtomRepository.GetRevisionHistory());

            var info = runtime.FileSystem.GetFileNodeInfoFromPath(volumeRoot, path);
            var atomId = info.FileNode.Catalog.Atoms[0].AtomId;
            // Removing the atom from storage while the local file is also gone leaves no copy to
            // export from.
            File.Delete(Path.Combine(_root, "storage", runtime.VolumeId, atomId.Substring(0, 2), atomId));
            File.Delete(path);
            runtime.ExportProcessor.PrepareExport(info, path, true);
            runtime.ExportProcessor.WaitForCompletion();
            Assert.False(File.Exists(path));
            // Committing the same content again must store the atom again, and only then can the
            // export restore the file.
            File.WriteAllText(path, "kept twice");
            Assert.True(Commit(runtime, "second").Success);
            File.Delete(path);
            runtime.ExportProcessor.PrepareExport(runtime.FileSystem.GetFileNodeInfoFromPath(volumeRoot, path), path, true);
            runtime.ExportProcessor.WaitForCompletion();
            Assert.Equal("kept twice", File.ReadAllText(path));

            // The node is written with tier 0 as the target and must still count as existing in
            // the object store.
            var node = ObjectFactory.CreateDirectoryNode("local", new List<string>(), new List<string>(), DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow);
            runtime.AtomRepository.WriteNode(node, 0);
            Assert.True(runtime.ObjectStore.ObjectExists(node.ObjectId));
        }

        /// <summary>
        /// A revision that cannot be loaded fails with its own error and leaves the index readable
        /// from other threads.
        /// </summary>
        [Fact]
        public void FailedRevisionSyncReleasesTheIndex()
        {
            var volumeRoot = Path.Combine(_root, "vol");
            var runtime = CreateVolumeWithStorage(volumeRoot);
            File.WriteAllText(Path.Combine(volumeRoot, "a.txt"), "a");
            Assert.True(Commit(runtime, "first").Success);

            // Syncing to a revision id that was never committed must throw. The read below runs on
            // another thread, so it would block until the timeout if the failed sync had kept the
            // index.
            Assert.Throws<HeliumException>(() => runtime.FileSystem.SyncToRevision("commit-missing"));
            var read = Task.Run(() => runtime.FileSystem.GetRootDirectoryNodeInfo());
            Assert.True(read.Wait(10000));
            Assert.NotNull(read.Result);
        }

        /// <summary>
        /// A shutdown while a sync or a commit waits for its queued requests ends the wait.
        /// </summary>
        [Fact]
        public void ShutdownEndsAWaitingSyncAndCommit()
        {
            var volumeRoot = Path.Combine(_root, "vol");
            var runtime = CreateVolumeWithStorage(volumeRoot);
            File.WriteAllText(Path.Combine(volumeRoot, "a.txt"), "a");
            Assert.True(Commit(runtime, "first").Success);

            // Shuts down the sync processor once a sync has started, so SyncAllRevisions is
            // stopped while it waits and must return false within 20 seconds.
            Action<EventArgs> stopSync = x => { if (x is SyncStartEventArgs) runtime.SyncProcessor.Shutdown(); };
            runtime.SyncProcessor.SyncEvent.Event += stopSync;
            var sync = Task.Run(() => runtime.SyncProcessor.SyncAllRevisions(volumeRoot));
            Assert.True(sync.Wait(20000));
            Assert.False(sync.Result);

            File.WriteAllText(Path.Combine(volumeRoot, "b.txt"), "b");
            // The first node change of the second commit shuts the commit processor down, and the
            // commit must then report failure rather than hang.
            Action<EventArgs> stopCommit = x => runtime.CommitProcessor.Shutdown();
            runtime.FileSystem.NodeChangeEvents.Event += stopCommit;
            Assert.False(Commit(runtime, "second").Success);
        }

        [Fact]
        public void SyncQueueHoldsAnObjectOnce()
        {
            var queue = new SyncQueue();
            // Both requests carry the same object id "oid" under different first arguments, and
            // the queue must keep only one of them.
            queue.AddRequest(new SyncRequest("a", null, "oid", false, 0, 1, 1, 1, true, null));
            queue.AddRequest(new SyncRequest("b", null, "oid", false, 0, 1, 1, 1, true, null));
            Assert.Equal(1, queue.GetPendingRequestCount());
        }

        /// <summary>
        /// A NULL after a value in a column keeps the query working, and REAL values keep their
        /// double precision.
        /// </summary>
        [Fact]
        public void QueryReadsNullAfterValueAndFullDouble()
        {
            using (var db = new SQLiteBase(Path.Combine(_root, "values.db")))
            {
                db.ExecuteNonQuery("create table t (n INTEGER, r REAL)");
                var insert = db.PrepareStatement("insert into t values (?, ?)");
                // The first row holds a value in each column and the second row holds NULLs, so
                // the query meets a NULL after a value in the same column.
                SQLiteBase.BindLong(insert, 1, 1);
                SQLiteBase.BindDouble(insert, 2, 0.1);
                db.ExecuteNonQueryPreparedStatement(insert);
                insert = db.PrepareStatement("insert into t values (?, ?)");
                SQLiteBase.BindNull(insert, 1);
                SQLiteBase.BindNull(insert, 2);
                db.ExecuteNonQueryPreparedStatement(insert);

                var table = SQLiteBase.ExecuteQueryPreparedStatement(db.PrepareStatement("select * from t order by rowid"));
                // The stored 0.1 must come back as exactly the same double, and the NULL as
                // DBNull.Value.
                Assert.Equal(0.1, table.Rows[0]["r"]);
                Assert.Equal(DBNull.Value, table.Rows[1]["n"]);
            }
        }

        [Fact]
        public void VolumeRootIsFoundFromInsideOnly()
        {
            var volumeRoot = Path.Combine(_root, "vol");
            var runtime = CreateVolumeWithStorage(volumeRoot);
            var inner = Directory.CreateDirectory(Path.Combine(volumeRoot, "a", "b")).FullName;
            // The root is found from a folder two levels inside the volume but not from the
            // temporary root above it, and creating a cache for a folder that does not exist
            // throws ArgumentException.
            Assert.Equal(volumeRoot, VolumeUtil.FindVolumeRootPath(inner));
            Assert.Null(VolumeUtil.FindVolumeRootPath(_root));
            Assert.Throws<ArgumentException>(() => VolumeUtil.CreateVolumeCacheFolder(Path.Combine(_root, "missing"), "x"));
        }

        [Fact]
        public void CompressionStaysSetAfterReload()
        {
            var volumeRoot = Path.Combine(_root, "vol");
            var runtime = CreateVolumeWithStorage(volumeRoot);
            runtime.Config.CompressionEnabled = true;
            runtime.SaveConfig();
            // The config is loaded fresh from the saved file, so the check reads what SaveConfig
            // wrote, not the object still in memory.
            Assert.True(HeliumFile.LoadVolumeConfig(VolumeUtil.GetVolumeCacheHeliumFile(volumeRoot)).CompressionEnabled);
        }
    }
}
