/*
 * Defines the "pool" command subtree and the top-level health command. StoragePoolCommand is the
 * abstract "pool" branch that holds the adapter lookup and printing helpers.
 * AddAdapterConfigCommand is the abstract "add" branch beneath it. Each concrete leaf under "add"
 * builds an AdapterConfig from its options, creates an adapter wired to the pool's
 * AdapterConnectivityEvent, and passes it to AddAdapter. The remove, list and describe leaves sit
 * directly under "pool" and work through FindAdapterById and DescribeAdapter. Every leaf here is
 * marked VolumeRequired, so VolumeRuntime is loaded and the pool connected before any Execute
 * runs, and pool changes are persisted through SaveConfig.
 */
using System;
using System.Collections.Generic;
using NormeTix.Adapter;
using NordelinServer.Adapter;
using Nordelin.Core.Adapters.LocalStorage;
using Nordelin.Core.Adapters;
using Nordelin.Core.Config.Models;

namespace CloudCmd.Commands
{
    /// <summary>
    /// Abstract, so the tree builder skips it as a leaf; it becomes the "pool" branch node only
    /// through the subclasses that inherit this attribute.
    /// </summary>
    [Command("Pool", "Adapter management for the global storage pool", new[] { "pool" })]
    abstract class StoragePoolCommand : CommandTreeNode
    {
        // Returns the first adapter with a matching config Id, or null when none matches.
        protected INordelinAdapter FindAdapterById(int id)
        {
            INordelinAdapter foundAdapter = null;
            foreach (var adapter in VolumeRuntime.StoragePool.GetAdapters())
            {
                if (adapter.GetConfig().Id == id)
                {
                    foundAdapter = adapter;
                    break;
                }
            }
            // Callers test for null and print a not-found message, so an unknown Id or an empty
            // pool is reported instead of thrown.
            return foundAdapter;
        }

        // Fixed 12-character label column; adapter-specific properties follow, indented by a tab.
        protected static void DescribeAdapter(INordelinAdapter adapter)
        {
            var config = adapter.GetConfig();
            // With the -12 alignment a label is left-justified and space-padded, so Id 3 prints as
            // "Id" plus ten spaces and then "3".
            Console.WriteLine(String.Format("{0,-12}{1}", "Id", config.Id)); 
            Console.WriteLine(String.Format("{0,-12}{1}", "Name", config.Name)); 
            Console.WriteLine(String.Format("{0,-12}{1}", "Type", config.TypeId));
            Console.WriteLine(String.Format("{0,-12}{1}", "Tier", config.Tier));
            // "Properties:" is 11 characters and the value is empty, so this line is only a header
            // with one trailing space.
            Console.WriteLine(String.Format("{0,-12}{1}", "Properties:", ""));
            var properties = adapter.DescribeAdapter();
            foreach (var pair in properties)
            {
                // Each key/value pair from the adapter's own description uses the same 12-wide
                // left-aligned column, shifted right by the tab.
                Console.WriteLine(String.Format("\t{0, -12}{1}", pair.Key, pair.Value));
            }
            // The trailing blank line separates entries; ListAdapterConfigsCommand prints another
            // one, so listed adapters end up two blank lines apart.
            Console.WriteLine();
        }

        
    }

    /// <summary>
    /// Abstract branch, so "pool add" only groups the concrete adapter commands and is never run
    /// itself.
    /// </summary>
    [Command("Add", "Add an adapter to the global storage pool", new[] { "add" })]
    abstract class AddAdapterConfigCommand : StoragePoolCommand
    {
        // Connect, then Describe against this volume; either failure aborts before the pool or
        // config is touched. On success the adapter is added, the config saved, and its atom
        // descriptions are loaded into the repository under its config Id and tier.
        protected void AddAdapter(INordelinAdapter adapter)
        {
            Console.Write("Connecting adapter...");
            // Console.Write above leaves the cursor on the same line, so "Success" or the abort
            // message completes "Connecting adapter...". Any status other than Success returns
            // before Describe runs.
            var status = adapter.Connect();
            if (status != Nordelin.Core.Adapters.Models.AdapterStatus.Success)
            {
                Console.WriteLine("Cannot connect adapter.  Aborting.");
                return;
            }
            Console.WriteLine("Success");

            Console.Write("Initializing adapter...");
            // Left unassigned here; it is filled through the out argument and is read only after
            // Describe has reported Success.
            Nordelin.Core.Adapters.Models.AtomDescription[] atomDescriptions;
            // The atom descriptions returned here are the ones handed to the repository at the end
            // of this method.
            status = adapter.Describe(VolumeRuntime.VolumeId, out atomDescriptions);
            if (status != Nordelin.Core.Adapters.Models.AdapterStatus.Success)
            {
                Console.WriteLine("Credentials are invalid.  Aborting.");
                return;
            }
            Console.WriteLine("Success");

            Console.WriteLine("Adding adapter:");
            DescribeAdapter(adapter);
            // Order matters: the adapter is in the pool before SaveConfig, so the saved config
            // includes it. The repository reload comes last and reads the Id and tier from the
            // adapter itself.
            VolumeRuntime.StoragePool.AddAdapter(adapter);
            VolumeRuntime.SaveConfig();
            VolumeRuntime.AtomRepository.ReloadAdapterAtomDescriptions(adapter.GetConfig().Id, adapter.GetTier(), atomDescriptions);
        }
    }
    /// <summary>
    /// Reached as "pool add s3". Both keys are required, so a run without --access-id or
    /// --secret-key fails in the required-option check before the volume is loaded; --name is
    /// optional.
    /// </summary>
    [Command("S3", "Add an Amazon S3 adapter to the global storage pool", new[] { "s3" }, VolumeRequired = true)]
    class AddS3AdapterCommand : AddAdapterConfigCommand
    {
        [CommandOption("AccessKey", "Amazon S3 Access Id", new[] { "access-id" }, Required=true)]
        public String AccessKey { get; set; }
        [CommandOption("SecretKey", "Amazon S3 Secret Key", new[] { "secret-key" }, Required = true)]
        public String SecretKey { get; set; }
        [CommandOption("Name", "Adapter name", new[] { "name" })]
        public String Name { get; set; }

        protected override void Execute()
        {
            // Final argument is the tier: the S3 and Nebula adapters use 2, the file system
            // adapter uses 1. A missing or empty name falls back to a default label.
            AdapterConfig config = new AdapterConfig(String.IsNullOrEmpty(Name) ? "Amazon AWS Adapter" : Name, typeof(Amazon.S3.S3Adapter), new Dictionary<string, string>{
                {Amazon.S3.S3Adapter.KEY_ACCESS_ID,  AccessKey},
                {Amazon.S3.S3Adapter.KEY_ACCESS_SECRET, SecretKey}
                }, StorageTier.Tier2);
            // The adapter shares the pool's connectivity event from creation, but it joins the
            // pool only inside AddAdapter, after connecting and describing successfully.
            var adapter = Amazon.S3.S3Adapter.Create(VolumeRuntime.StoragePool.AdapterConnectivityEvent, config);
            this.AddAdapter(adapter);
        }
    }
    /// <summary>
    /// "--server-url" and "--url" map to one ParamInfo, so either spelling satisfies the required
    /// option.
    /// </summary>
    [Command("Nebula", "Add a Nebula adapter to the global storage pool", new[] { "nebula" }, VolumeRequired = true)]
    class AddNebulaAdapterCommand : AddAdapterConfigCommand
    {
        [CommandOption("ServerUrl", "Server URL", new[] { "server-url", "url" }, Required = true)]
        public String ServerUrl { get; set; }

        [CommandOption("Name", "Adapter name", new[] { "name" })]
        public String Name { get; set; }

        protected override void Execute()
        {
            AdapterConfig config = new AdapterConfig(String.IsNullOrEmpty(Name) ? "Nebula Adapter" : Name, typeof(NebulaAdapter), new Dictionary<string, string>{
                {NebulaAdapter.KEY_SERVER_URL,  ServerUrl},
                }, StorageTier.Tier2);
            var adapter = NebulaAdapter.Create(VolumeRuntime.StoragePool.AdapterConnectivityEvent, config);
            this.AddAdapter(adapter);
        }
    }
    /// <summary>
    /// Invoked as "pool add fs" with a required --path; unlike the S3, Nebula and Nordelin
    /// adapters, its config uses tier 1.
    /// </summary>
    [Command("File System", "Add a file sysetm adapter to the global storage pool", new[] { "fs" }, VolumeRequired = true)]
    class AddFileSystemAdapterCommand : AddAdapterConfigCommand
    {
        [CommandOption("Path", "Path to storage root directory", new[] { "path" }, Required = true)]
        public String TargetPath { get; set; }

        [CommandOption("Name", "Adapter name", new[] { "name" })]
        public String Name { get; set; }

        protected override void Execute()
        {
            AdapterConfig config = new AdapterConfig(String.IsNullOrEmpty(Name) ? "File System Adapter" : Name, typeof(Nordelin.Core.Adapters.LocalStorage.FileSystemAdapter), new Dictionary<string, string>{
                {FileSystemAdapter.KEY_PATH,  TargetPath},
                }, StorageTier.Tier1);
            var adapter = Nordelin.Core.Adapters.LocalStorage.FileSystemAdapter.Create(VolumeRuntime.StoragePool.AdapterConnectivityEvent, config);
            this.AddAdapter(adapter);
        }
    }

    /// <summary>
    /// Needs both --access-id and --access-secret; the values are stored under the adapter's own
    /// KEY_ACCESS_ID and KEY_ACCESS_SECRET entries.
    /// </summary>
    [Command("Nordelin", "Add a Nordelin storage service adapter to the global storage pool", new[] { "nordelin" }, VolumeRequired = true)]
    class AddNordelinServerAdapterCommand : AddAdapterConfigCommand
    {
        [CommandOption("AccessId", "Nordelin storage service access id", new[] { "access-id" }, Required = true)]
        public String AccessId { get; set; }
        [CommandOption("AccessSecret", "Nordelin storage service access secret", new[] { "access-secret" }, Required = true)]
        public String AccessSecret { get; set; }
        [CommandOption("Name", "Adapter name", new[] { "name" })]
        public String Name { get; set; }

        protected override void Execute()
        {
            AdapterConfig config = new AdapterConfig(String.IsNullOrEmpty(Name) ? "Nordelin Storage Adapter" : Name, typeof(NordelinServerAdapter), new Dictionary<string, string>{
                {NordelinServerAdapter.KEY_ACCESS_ID, AccessId},
                {NordelinServerAdapter.KEY_ACCESS_SECRET, AccessSecret}
                }, StorageTier.Tier2);
            var adapter = NordelinServerAdapter.Create(VolumeRuntime.StoragePool.AdapterConnectivityEvent, config);
            this.AddAdapter(adapter);
        }
    }
    /// <summary>
    /// Same shape as the file system command: a required --path, stored under
    /// SQLiteAdapter.KEY_PATH, and tier 1.
    /// </summary>
    [Command("SQLite", "Add a SQLite database adapter to the global storage pool", new[] { "sqlite" }, VolumeRequired = true)]
    class AddSQLiteAdapterCommand : AddAdapterConfigCommand
    {
        [CommandOption("Path", "Path to the database file", new[] { "path" }, Required = true)]
        public String TargetPath { get; set; }

        [CommandOption("Name", "Adapter name", new[] { "name" })]
        public String Name { get; set; }

        protected override void Execute()
        {
            AdapterConfig config = new AdapterConfig(String.IsNullOrEmpty(Name) ? "SQLite Adapter" : Name, typeof(SQLiteAdapter), new Dictionary<string, string>{
                {SQLiteAdapter.KEY_PATH, TargetPath},
                }, StorageTier.Tier1);
            var adapter = SQLiteAdapter.Create(VolumeRuntime.StoragePool.AdapterConnectivityEvent, config);
            this.AddAdapter(adapter);
        }
    }

    /// <summary>
    /// Run as "pool remove --id 3"; the value is parsed as an int before Execute, so Id holds 3
    /// here.
    /// </summary>
    [Command("Remove", "Remove adapter from the global storage pool", new[] { "remove" }, VolumeRequired = true)]
    class RemoveAdapterConfigCommand : StoragePoolCommand
    {
        // An int option, so a non-numeric value fails parsing with MalformedIntegerParamException.
        [CommandOption("Id", "Adapter Id to be removed", new[] { "id" }, Required = true)]
        public int Id { get; set; }

        protected override void Execute()
        {
            INordelinAdapter foundAdapter = FindAdapterById(Id);

            // Only a found adapter is printed, removed and saved; otherwise the pool and the
            // config stay unchanged.
            if (foundAdapter != null)
            {
                Console.WriteLine("Removing adapter:");
                DescribeAdapter(foundAdapter);
                // Saved right after removal so the stored config matches the pool.
                VolumeRuntime.StoragePool.RemoveAdapter(foundAdapter);
                VolumeRuntime.SaveConfig();
            }
            else
            {
                Console.WriteLine(String.Format("Adapter with id = {0} was not found.", this.Id));
            }
        }
    }

    /// <summary>
    /// Takes no options; an empty pool prints only the header and one blank line.
    /// </summary>
    [Command("List", "List adapters in global storage pool", new[] { "list" }, VolumeRequired = true)]
    class ListAdapterConfigsCommand : StoragePoolCommand
    {
        protected override void Execute()
        {
            Console.WriteLine("Storage adapters:"); 
            Console.WriteLine(); 
            foreach (var adapter in VolumeRuntime.StoragePool.GetAdapters())
            {
                Console.WriteLine("Adapter:"); 
                DescribeAdapter(adapter); 
                Console.WriteLine();
            }
        }
    }

    /// <summary>
    /// Uses the same lookup as remove but only prints, so the pool and the saved config stay
    /// unchanged.
    /// </summary>
    [Command("Describe", "Describe adapter", new[] { "describe" }, VolumeRequired = true)]
    class DescribeAdaptersCommand : StoragePoolCommand
    {
        [CommandOption("Id", "Adapter Id to be described", new[] { "id" }, Required = true)]
        public int Id { get; set; }
        protected override void Execute()
        {
            Console.WriteLine("Storage adapter:");
            Console.WriteLine();
            INordelinAdapter foundAdapter = FindAdapterById(Id);
            if (foundAdapter != null)
            {
                DescribeAdapter(foundAdapter);
            }
            else
            {
                Console.WriteLine(String.Format("Adapter with id = {0} was not found.", this.Id));
            }
            Console.WriteLine();
        }
    }

    /// <summary>
    /// Declared without a base attribute, so it sits at the top level next to "pool", not under it.
    /// </summary>
    [Command("Health", "Scan the online adapters and determine the volume health", new[] { "health", "scan" }, VolumeRequired = true)]
    class HealthCommand : CommandTreeNode
    {
        protected override void Execute()
        {
            Console.WriteLine("Scanning the online adapters and determine the volume health...");
            // The atom map is rebuilt first so the health counts reflect the adapters' current
            // contents.
            VolumeRuntime.AtomRepository.RebuildAtomMap();
            var volHealthComplete = true;
            bool allVersionsScanned;
            // A false allVersionsScanned only adds a warning; the per-adapter results are still
            // printed from whatever was scanned.
            var volHealth = VolumeRuntime.AtomRepository.DetermineVolumeHealth(out allVersionsScanned);
            if (!allVersionsScanned)
            {
                Console.WriteLine("Not able to scan all versions.  Results are not conclusive.");
            }
            foreach (var kv in volHealth.AdapterHealth)
            {
                // Each key is printed through its default string form, and the verdict follows on
                // the same line.
                Console.Write(String.Format("Adapter: {0} ", kv.Key));
                var value = kv.Value;
                // Complete only when counts match and nothing is missing or surplus; any other
                // outcome marks the whole volume incomplete.
                if (value.ExpectedCount == value.PresentCount && value.Missing.Count == 0 && value.Surplus.Count == 0)
                {
                    Console.WriteLine("is complete");
                }
                else
                {
                    // A single incomplete adapter is enough to make the final summary ask for
                    // syncing.
                    volHealthComplete = false;
                    // When both surplus and missing atoms exist, only the surplus is reported.
                    if (value.Surplus.Count > 0)
                    {
                        Console.WriteLine(String.Format("has {0} atoms more than expected.", value.Surplus.Count)); 
                        // Individual atoms are listed only when fewer than 10, to keep output
                        // short.
                        if (value.Surplus.Count < 10)
                        {
                            foreach (var surp in value.Surplus)
                            {
                                Console.WriteLine("Extra: {0}", surp); 
                            }
                        }
                    }
                    else
                    {
                        // This branch also runs when only the counts differ: with ExpectedCount 5,
                        // PresentCount 4 and empty Missing and Surplus, it prints "has 0 missing
                        // atoms."
                        Console.WriteLine(String.Format("has {0} missing atoms.", value.Missing.Count));
                        // The cutoff is strict: 9 missing atoms are printed one by one, while 10
                        // or more give only the count.
                        if (value.Missing.Count < 10)
                        {
                            foreach (var miss in value.Missing)
                            {
                                Console.WriteLine("Missing: {0}", miss); 
                            }
                        }
                    }
                }
            }
            // The flag starts true, so with no entries in AdapterHealth the volume is reported as
            // fully synced.
            if (volHealthComplete)
            {
                Console.WriteLine("All online adapters are fully synced.");
            }
            else
            {
                Console.WriteLine("The volume requires syncing..."); 
                Console.WriteLine();
            }
            
        }
    }
}
