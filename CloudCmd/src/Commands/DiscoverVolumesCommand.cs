/*
 * Scans a storage adapter for volumes and prints, for each volume, the revision that sorts last in
 * its history. The concrete leaves build an adapter configuration from their options and pass the
 * adapter to ScanAdapter, which connects and lists the volume ids. For each volume, commit atoms
 * are found by id prefix, read, unwrapped from their data envelope, loaded as CommitNode objects
 * and turned into RevisionDescription entries, which are then sorted. A connect or listing failure
 * ends the scan, while a failed volume description or atom read skips only that item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nordelin.Core.Adapters;
using Nordelin.Core.Adapters.LocalStorage;
using Nordelin.Core.Adapters.Models;
using Nordelin.Core.Config.Models;
using Nordelin.Core.Engine.AtomRepository.Models;
using Nordelin.Core.Engine.DataEnvelopes;
using Nordelin.Core.Engine.ObjectStore;
using Nordelin.Core.Engine.ObjectStore.Models;
using Nordelin.Core.Util;

namespace CloudCmd.Commands
{
    [Command("Discover", "Discover volumes on adapters", new[] { "discover" })]
    abstract class DiscoverVolumesCommand : CommandTreeNode
    {
        // Linear search over the pool. Returns the first adapter whose config Id equals id, or
        // null if none matches.
        protected INordelinAdapter FindAdapterById(int id)
        {
            INordelinAdapter adapter = null;
            foreach (var adapterCheck in VolumeRuntime.StoragePool.GetAdapters())
            {
                if (adapterCheck.GetConfig().Id == id)
                {
                    adapter = adapterCheck;
                    break;
                }
            }

            return adapter;
        }

        protected void ScanAdapter(INordelinAdapter adapter)
        {
            Console.WriteLine("Scanning adapter...");
            Console.WriteLine();

            string[] volumeIdList;
            // The adapter is connected before DescribeVolumes is called. Either call failing
            // prints a message and ends the whole scan.
            var status = adapter.Connect();

            if (status != AdapterStatus.Success)
            {
                Console.WriteLine("Unable to connect adapter.");
                return;
            }

            status = adapter.DescribeVolumes(out volumeIdList);

            if (status != AdapterStatus.Success)
            {
                Console.WriteLine("Failed to scan adapter.");
                return;
            }

            foreach (string volumeId in volumeIdList)
            {
                // Load atom commit information (history)

                List<RevisionDescription> revisions = LoadRevisionHistory(adapter, volumeId);

                // Check for bad head
                if (revisions.Count == 0)
                {
                    // An empty history also results when describing the volume failed or every
                    // commit atom failed to read.
                    Console.WriteLine(string.Format("No revision history found for volume: {0}", volumeId));
                    continue;
                }

                // Display revision info
                DescribeRevision(revisions[revisions.Count-1]);

                Console.WriteLine();
            }
        }

        private static void DescribeRevision(RevisionDescription revision)
        {
            Console.WriteLine(string.Format("Volume ID: {0}", revision.VolumeId));
            Console.WriteLine(string.Format("Volume Description: {0}", revision.VolumeName));
            Console.WriteLine(string.Format("CommitOID: {0}", revision.CommitOID));
            Console.WriteLine(string.Format("Created At: {0}", revision.CreatedAt));
            Console.WriteLine(string.Format("Description: {0}", revision.Description));
            Console.WriteLine();
        }

        // Keeps only atom ids that begin with "commit". This StartsWith overload compares using
        // the current culture.
        private static List<string> GetCommitOids(INordelinAdapter adapter, string volumeId)
        {
            AtomDescription[] atomDescriptions;
            var status = adapter.Describe(volumeId, out atomDescriptions);

            var oidList = new List<string>();

            // A volume that cannot be described has no commits to list; the scan goes on with the
            // next volume.
            if (status != AdapterStatus.Success)
            {
                Console.WriteLine(string.Format("Failed to scan adapter volume: {0}", volumeId));
                return oidList;
            }

            foreach (var desc in atomDescriptions)
            {
                if (desc.AtomId.StartsWith("commit"))
                    oidList.Add(desc.AtomId);
            }

            return oidList;
        }

        // Builds one RevisionDescription per readable commit atom, carrying the parent OID, commit
        // OID, description, commit time, volume id and volume name. Atoms that fail to read are
        // reported and skipped.
        private List<RevisionDescription> LoadRevisionHistory(INordelinAdapter adapter, string volumeId)
        {
            var revisions = new List<RevisionDescription>();

            var oids = GetCommitOids(adapter, volumeId);

            Console.WriteLine(string.Format("Loading commit info from volume: {0}", volumeId));
            
            foreach (var oid in oids)
            {
                byte[] buffer;
                // Each commit atom is read whole into buffer by volume id and atom id.
                var status = adapter.ReadAtom(volumeId, oid, out buffer);

                if (status != AdapterStatus.Success)
                {
                    Console.WriteLine(string.Format("Failed to read commit object: {0}", oid));
                    continue;
                }

                AtomInfo atomInfo;
                byte[] baseData;

                // The atom is wrapped in a data envelope. Only the inner base data goes to
                // CommitNode.Load, and the AtomInfo is not used here.
                ExtractAtomComponents(buffer, out atomInfo, out baseData);

                var commit = CommitNode.Load(oid, baseData);

                revisions.Add(new RevisionDescription(commit.Info.ParentCommitOID, commit.ObjectId, commit.Info.Description, commit.Info.CommitTime, commit.Info.VolumeId, commit.Info.VolumeName));
            }

            // Sort Revisions

            revisions.Sort();

            // The caller takes the last element after Sort, so the entry that
            // RevisionDescription's comparison ranks highest is the one described.
            return revisions;
        }

        // The factory picks a reader from the raw bytes, and that reader then consumes the same
        // bytes through the BinaryReader. Both streams are disposed once LoadAtom returns.
        private static void ExtractAtomComponents(byte[] atomData, out AtomInfo atomInfo, out byte[] buffer)
        {
            using (var ms = new MemoryStream(atomData))
            using (var br = new BinaryReader(ms))
            {
                var envelopeReader = DataEnvelopeReaderFactory.Create(atomData);

                envelopeReader.LoadAtom(br, out atomInfo, out buffer);
            }
        }
    }

    [Command("S3", "Scan an Amazon S3 adapter for volumes", new[] { "s3" })]
    class ScanS3AdapterCommand : DiscoverVolumesCommand
    {
        [CommandOption("AccessKey", "Amazon S3 Access Id", new[] { "access-id" }, Required = true)]
        public string AccessKey { get; set; }

        [CommandOption("SecretKey", "Amazon S3 Secret Key", new[] { "secret-key" }, Required = true)]
        public string SecretKey { get; set; }

        [CommandOption("Name", "Adapter name", new[] { "name" })]
        public string Name { get; set; }

        // The access id and secret go into the config dictionary under the S3 adapter's own keys,
        // with Tier2 and a default name when Name is empty. ScanAdapter does not use
        // VolumeRuntime, so this leaf works without a volume.
        protected override void Execute()
        {
            var adapterConfig = new AdapterConfig(string.IsNullOrEmpty(Name) ? "Amazon S3 Adapter" : Name, typeof(Amazon.S3.S3Adapter),
                                                  new Dictionary<string, string>()
                                                      {
                                                          {Amazon.S3.S3Adapter.KEY_ACCESS_ID, AccessKey},
                                                          {Amazon.S3.S3Adapter.KEY_ACCESS_SECRET, SecretKey}
                                                      }, StorageTier.Tier2);

            var adapter = Amazon.S3.S3Adapter.Create(new AsyncEvent(), adapterConfig);

            ScanAdapter(adapter);
        }
    }

    [Command("File System", "Scan a file sysetm adapter to the global storage pool", new[] { "fs" }, VolumeRequired = true)]
    class ScanFileSystemAdapterCommand : DiscoverVolumesCommand
    {
        [CommandOption("Path", "Path to storage root directory", new[] { "path" }, Required = true)]
        public string TargetPath { get; set; }

        [CommandOption("Name", "Adapter name", new[] { "name" })]
        public string Name { get; set; }

        // Same flow as the S3 leaf, but the storage root path goes under the file-system adapter's
        // key and the adapter is Tier1.
        protected override void Execute()
        {
            var adapterConfig = new AdapterConfig(string.IsNullOrEmpty(Name) ? "File System Adapter" : Name, typeof(Nordelin.Core.Adapters.LocalStorage.FileSystemAdapter),
                                                  new Dictionary<string, string>()
                                                      {
                                                          {FileSystemAdapter.KEY_PATH, TargetPath}
                                                      }, StorageTier.Tier1);

            var adapter = Nordelin.Core.Adapters.LocalStorage.FileSystemAdapter.Create(new AsyncEvent(), adapterConfig);

            ScanAdapter(adapter);
        }
    }
}
