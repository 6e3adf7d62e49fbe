using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using Nordelin.Core.Adapters.LocalStorage;
using Nordelin.Core.Config;
using Nordelin.Core.Config.Models;
using Nordelin.Core.Engine.FileSystem.Models;
using Nordelin.Core.Engine.ObjectStore.Models;
using Nordelin.Core.Engine.Processors;
using Nordelin.Core.Runtime;
using Xunit;

namespace Nordelin.Tests.Core
{
    public class VolumeEngineTests : IDisposable
    {
        private readonly string _root;

        public VolumeEngineTests()
        {
            _root = Path.Combine(Path.GetTempPath(), "nordelin-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
            NordelinRuntime.Load("NordelinTests");
        }

        public void Dispose()
        {
            NordelinRuntime.Instance.Shutdown();
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private VolumeRuntime CreateVolumeWithStorage(string volumeRoot)
        {
            Directory.CreateDirectory(volumeRoot);
            var config = VolumeUtil.CreateVolumeCacheFolder(volumeRoot, "test");
            var runtime = NordelinRuntime.Instance.LoadVolume(config.HeliumFilePath);
            var adapterConfig = new AdapterConfig("fs", typeof(FileSystemAdapter),
                new Dictionary<string, string> { { "path", Path.Combine(_root, "storage") } }, 1);
            var adapter = FileSystemAdapter.Create(runtime.StoragePool.AdapterConnectivtyEvent, adapterConfig);
            runtime.StoragePool.AddAdapter(adapter);
            runtime.SaveConfig();
            runtime.StoragePool.ConnectAll();
            return runtime;
        }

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
            if (result.Success) runtime.SetRevision(result.CommmitOID);
            return result;
        }

        [Fact]
        public void CommitThenRetrieveRestoresFilesByteForByte()
        {
            var volumeRoot = Path.Combine(_root, "vol");
            var runtime = CreateVolumeWithStorage(volumeRoot);

            var big = new byte[200000];
            new Random(7).NextBytes(big);
            Directory.CreateDirectory(Path.Combine(volumeRoot, "sub"));
            File.WriteAllBytes(Path.Combine(volumeRoot, "big.bin"), big);
            File.WriteAllText(Path.Combine(volumeRoot, "sub", "note.txt"), "hello volume");

            var result = Commit(runtime, "first");
            Assert.True(result.Success);
            Assert.Equal(4, result.Count);

            var history = runtime.AtomRepository.GetRevisionHistory();
            Assert.Single(history);
            Assert.Equal(result.CommmitOID, history[0].CommitOID);

            File.Delete(Path.Combine(volumeRoot, "big.bin"));
            Directory.Delete(Path.Combine(volumeRoot, "sub"), true);

            runtime.ExportProcessor.PrepareExport(runtime.FileSystem.GetRootDirectoryNodeInfo(), volumeRoot);
            runtime.ExportProcessor.WaitForCompletion();

            Assert.Equal(big, File.ReadAllBytes(Path.Combine(volumeRoot, "big.bin")));
            Assert.Equal("hello volume", File.ReadAllText(Path.Combine(volumeRoot, "sub", "note.txt")));
            List<FileNodeInfo> files;
            List<DirectoryNodeInfo> dirs;
            runtime.FileSystem.FindFiles(runtime.FileSystem.GetRootDirectoryNodeInfo(), volumeRoot, true, out files, out dirs);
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
            var atomFile = Path.Combine(_root, "storage", runtime.VolumeId, atomId.Substring(0, 2), atomId);
            var bytes = File.ReadAllBytes(atomFile);
            bytes[bytes.Length - 1] ^= 0xFF;
            File.WriteAllBytes(atomFile, bytes);
            File.Delete(path);

            Assert.True(runtime.ExportProcessor.PrepareExport(info, path, true));
            runtime.ExportProcessor.WaitForCompletion();
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void VolumeRootIsFoundFromInsideOnly()
        {
            var volumeRoot = Path.Combine(_root, "vol");
            var runtime = CreateVolumeWithStorage(volumeRoot);
            var inner = Directory.CreateDirectory(Path.Combine(volumeRoot, "a", "b")).FullName;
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
            Assert.True(HeliumFile.LoadVolumeConfig(VolumeUtil.GetVolumeCacheHeliumFile(volumeRoot)).CompressionEnabled);
        }
    }
}
